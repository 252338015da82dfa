namespace Stimmig;

sealed record staff_head(int position, int alter);

/// <summary>One beat or rest as the staff prints it, in score time: start and end in beats.</summary>
sealed class written_note(int part, int measure, int index, double start, double end,
    List<int> pitches, bool fresh)
{
    public readonly int part = part;
    public readonly int measure = measure;
    public readonly int index = index;
    public readonly double start = start;
    public readonly double end = end;
    /// <summary>
    /// Readonly here fixes only the reference. The list itself can still be changed.
    /// </summary>
    public readonly List<int> pitches = pitches;
    public readonly bool fresh = fresh;
    public staff_clef clef = new("G", 2, 0);
    public string type = "quarter";
    public int dots = 0;
    public string text = "";
    public List<staff_head> heads = new();

    /// <summary>
    /// This note a given number of beats later, its pitches up by any number of
    /// semitones.
    /// </summary>
    public written_note moved(double by, int semitones = 0)
    {
        // This builds a new pitch list, so the original note's pitches are never touched.
        var pitches = this.pitches.Select(pitch => pitch + semitones).ToList();

        // Start and end shift by the same amount, so the note keeps its length.
        return new written_note(part, measure, index, by + start, by + end, pitches, fresh)
        {
            clef = clef,
            type = type,
            dots = dots,
            text = text,
            heads = semitones == 0 ? heads : pitches.Select(pitch => written_notes.head(pitch, clef)).ToList(),
        };
    }
}
