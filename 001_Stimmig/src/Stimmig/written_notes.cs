using System.Collections.Generic;
using System.Linq;
using JavaScript;

namespace Stimmig
{
    static class written_notes
    {
        // ==================================================================
        // Note positions on a staff.
        //
        // A written note only knows its pitch as MIDI. Where it goes on the
        // page depends on the clef it sits under, and its head adds or
        // leaves an accidental.
        // ==================================================================

        // The pitch classes of the seven natural notes in one octave,
        // counted in semitones from C.
        static readonly List<int> natural_semitones = new List<int>(7) { 0, 2, 4, 5, 7, 9, 11 };

        // The diatonic step of the bottom staff line under a clef, moved
        // by the line the clef sits on and by its octave.
        public static int bottom_line(staff_clef clef)
        {
            return (clef.sign == "F" ? 24 : clef.sign == "C" ? 28 : 32) - 2 * (clef.line - 1) + 7 * clef.octave;
        }

        // Where a pitch sits on a clef's staff, and the accidental it needs.
        public static staff_head head(int midi, staff_clef clef, int? step = null)
        {
            int diatonic_step;
            if (step.HasValue)
            {
                diatonic_step = step.Value;
            }
            else
            {
                var written_octave = (int)System.Math.Floor(midi / 12d) - 1;
                var pitch_class = (midi % 12 + 12) % 12;
                // Black keys take the natural below, so they read as sharps: 61 gives step 28 with
                // accidental +1.
                diatonic_step = written_octave * 7 + natural_semitones.FindLastIndex((int semitone) => semitone <= pitch_class);
            }
            var octave = (int)System.Math.Floor(diatonic_step / 7d) + 1;
            // The MIDI of the natural at that step. A given step spells the accidental against it,
            // so 61 at step 29 gives -1.
            var semitone = 12 * octave + natural_semitones[(diatonic_step % 7 + 7) % 7];
            return new staff_head(diatonic_step - bottom_line(clef), midi - semitone);
        }

        // The notes of one part, each placed in clock seconds along the
        // path. A bar spans its own length if it has one, else the time up
        // to the next bar, else half its measure's duration; rests are left
        // out.
        public static List<written_note> along(music_score score, int part_index, List<path_bar> path, int verse = 0)
        {
            var written = new List<written_note>();
            if (part_index < 0 || part_index >= score.parts.Count) return written;
            var part = score.parts[part_index];
            for (var p = 0; p < path.Count; p++)
            {
                var bar = path[p];
                // Bars past the end of this part's measures are skipped.
                if (bar.measure >= part.measures.Count) continue;
                var measure = score.measures[bar.measure];
                var span = bar.length ?? (p + 1 < path.Count ? path[p + 1].seconds - bar.seconds : measure.duration * 0.5);
                var clef = part.measures[bar.measure].clef;
                var events = part.measures[bar.measure].events;
                for (var e = 0; e < events.Count; e++)
                {
                    var note = events[e];
                    if (note.rest) continue;
                    // Beats scale into the bar's span: a note at 1 in a measure of duration 4 with
                    // a 2-second span starts 0.5 s in. The flag is false only when every head
                    // closes a tie.
                    written.Add(new written_note(part_index, bar.measure, e, bar.seconds + note.at / measure.duration * span,
                        bar.seconds + (note.at + note.duration) / measure.duration * span,
                        note.heads.Select((note_head notehead) => notehead.midi).ToList(),
                        !note.heads.All((note_head notehead) => notehead.tie_stop))
                    {
                        clef = clef,
                        type = note.type,
                        dots = note.dots,
                        text = note.lyrics.Find((lyric_syllable syllable) => syllable.verse == verse)?.text ?? "",
                        heads = note.heads.Select((note_head notehead) => head(notehead.midi, clef, notehead.step)).ToList()
                    });
                }
            }
            return written;
        }

        // How far one heard reading sits off the nearest of the given
        // notes, in cents and octaves both: whole octaves are folded out,
        // so a voice an octave off scores as the note it sang.
        public static pitch_offset deviation(double sung, List<int> pitches)
        {
            pitch_offset best = null;
            foreach (var midi in pitches)
            {
                // JsMath rounding sends halves upward: 6 semitones above counts as one octave up
                // at -600 cents.
                var octaves = (int)JsMath.round((sung - midi) / 12);
                var cents = (sung - midi - 12 * octaves) * 100;
                // Strict less-than keeps the earlier pitch on a tie.
                if (best == null || System.Math.Abs(cents) < System.Math.Abs(best.cents))
                    best = new pitch_offset(cents, octaves);
            }
            // An empty pitch list reads as no deviation.
            return best ?? new pitch_offset(0, 0);
        }
    }
}
