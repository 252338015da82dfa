namespace Stimmig;

using System.Collections.Generic;

/// <summary>
/// The pitch score of a live session with accompaniment.
///
/// Each written note of the song is one target the voice is judged against:
/// hold the voice within the tolerance and every frame counts, so sustains
/// score like notes. Points grow with the streak, and a miss breaks it.
/// </summary>
sealed class live_score
{
    /// <summary>
    /// The tolerance a voice is held to, in cents. Closely enough matched
    /// means any octave of the note.
    /// </summary>
    public const double in_tune = 60;

    /// <summary>
    /// The points so far.
    /// </summary>
    public int points;

    /// <summary>
    /// The notes in tune in a row just now, which the point rate grows with.
    /// </summary>
    public int streak;

    /// <summary>
    /// The longest run of notes in a row, which the result reports.
    /// </summary>
    public int best;

    /// <summary>
    /// How many written notes were taken with a voice on them.
    /// </summary>
    public int sung;

    /// <summary>
    /// How many of those were in tune.
    /// </summary>
    public int hits;

    /// <summary>
    /// What the singer is doing now: whether a voice is heard at all next to
    /// the written note at the song's clock, and whether it is the note.
    /// </summary>
    /// <param name="time">The clock of the song, in seconds.</param>
    /// <param name="midi">The voice as a note number, zero for no voice.</param>
    /// <param name="notes">The song's written notes.</param>
    public live_heard heard(double time, double midi, List<written_note> notes)
    {
        // Notes cover half-open spans, so at a shared boundary the later note wins. Between notes
        // and past the end there is no note, and written is null.
        written_note written = notes.Find(
            written => time >= written.start && time < written.end
        );
        bool matches = false;

        // Silence, or a voice with no note under it, changes no count and keeps the streak.
        if (written != null && midi != 0)
        {
            pitch_offset off_by = written_notes.deviation(
                midi, written.pitches
            );

            matches = System.Math.Abs(off_by.cents) <= in_tune;
            // The voice moves by the reported octaves, so the note number returned sits in the
            // written note's octave.
            midi -= 12 * off_by.octave;
            sung++;

            if (matches)
            {
                hits++;
                // Every in-tune call adds one, so a held note lengthens the streak frame by frame.
                // The rate is 10 below a streak of 25, 20 from 25, 30 from 50, and 40 from 75 on.
                streak++;
                best = System.Math.Max(best, streak);

                // More while the run lasts, up to forty a note.
                points += 10 * System.Math.Min(4, 1 + streak / 25);
            }
            else
            {
                // Only the current run ends; best keeps the longest.
                streak = 0;
            }
        }

        return new live_heard(
            midi != 0,
            matches,
            streak,
            written != null ? time - written.start : 0,
            midi,
            written
        );
    }

    /// <summary>
    /// What the session made of itself: the points, the longest run of notes
    /// in a row, and the share of the sung notes hit.
    /// </summary>
    public live_result result()
    {
        // With nothing sung the rate is 0, not a division by zero. For example, 2 hits of 3 sung
        // is 66.67, shown as 67.
        return new live_result(points, best,
            sung > 0
                ? (int)JavaScript.JsMath.round((double)hits / sung * 100)
                : 0
        );
    }
}
