/*
 * Records describe the marks placed on a staff, such as ties, signs, hairpins, tuplet groups and
 * lyric hyphens; staff_layout gathers one part's measures, notes and marks into lists and tracks
 * the vertical span they need.
 */
namespace Stimmig;

internal sealed record tie_arc (double from_x, double to_x, double y, int direction, tapped_mark mark);

internal sealed record staff_sign (double x, string value, int measure, double at, xml_element element);

internal sealed record hairpin (
    double from_x, double to_x, double point, double opening, double y, double open, tapped_mark mark);

internal sealed record sequenced (note_event sung, double x, placed_note note);

/// <summary>
/// Groups sequenced items under one tuplet number.
/// </summary>
internal sealed record open_tuplet (int number, List<sequenced> items);

internal sealed record lyric_hyphen (double x, int verse);

internal sealed class staff_layout
{
    public readonly score_part part;
    public readonly List<staff_measure> measures = [];
    public readonly List<placed_note> notes = [];
    public readonly List<slur_arc> slurs = [];
    public readonly List<tie_arc> ties = [];
    public readonly List<staff_sign> dynamics = [];
    public readonly List<staff_sign> words = [];
    public readonly List<staff_sign> entries = [];
    public readonly List<hairpin> hairpins = [];
    public readonly List<lyric_hyphen> hyphens = [];

    public double top, bottom;
    public int lyric_lines;

    public double dynamics_y, lyric_y, entry_y, entry_height;
    public int entry_pixels;

    /// <summary>What this staff takes above and below its own lines.</summary>
    public double above, below;
    public double y;

    public staff_layout( score_part part )
        { this.part = part; }

    /// <summary>
    /// Widens the span to include y; both fields start at zero, so top stays at or below zero and
    /// bottom at or above it, e.g. reach(-12) then reach(30) gives -12 and 30.
    /// </summary>
    public void reach( double y )
        { top = Math.Min( top, y ); bottom = Math.Max( bottom, y ); }
}
