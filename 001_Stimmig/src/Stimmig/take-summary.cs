namespace Stimmig
{
    // ==================================================================
    // The reading of a recorded take: the verdict on each written note,
    // the counts for the whole take and the reading of each bar.
    // ==================================================================

    internal sealed record note_verdict(written_note note, double voiced,
        double? sung, double? cents, int octave,
        double? late, note_rating rating);

    internal sealed record take_summary(int notes, int good, int ok,
        int off, int miss, int score,
        int cents, int spread, int late, int octave);

    /// <summary>
    /// The reading of one bar, named by its measure index. Unlike the take totals, its figures stay
    /// fractional.
    /// </summary>
    internal sealed record bar_verdict(int measure, int notes,
        double ratio, double missed, double cents,
        double late);
}
