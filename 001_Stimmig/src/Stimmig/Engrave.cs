/*
 * Measures text and derives the sizes and frame that engraving a score works from. Widths come
 * from a recorded table or a per-letter estimate, both behind text_measurer. staff_scale turns one
 * staff space into all derived sizes, and engraving_frame.of joins score, options and measurer. It
 * checks that the score can be drawn, then fills in label width, clef changes, bar range and rest
 * runs, throwing not_drawable if it cannot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Stimmig;

sealed class recorded_widths : text_measurer
{
    json_value table;

    public recorded_widths(json_value table) { this.table = table; }

    public double width(string text, int pixels, bool bold)
    {
        // Keyed first by weight and size, e.g. bold at 12 pixels looks under "700 12", then by the
        // exact text; a missing entry throws.
        string font = $"{(bold ? 700 : 400)} {pixels}";
        json_value recorded = table.member(font)?.member(text);
        if (recorded == null) throw new KeyNotFoundException($"no width is recorded for the text '{text}' in the font '{font}px'");
        return recorded.number;
    }
}

sealed class estimated_widths : text_measurer
{
    public double width(string text, int pixels, bool bold)
    {
        double total = 0;
        // Narrow letters and space add 0.3 of the pixel size, m and w 0.85, other capitals 0.65,
        // the rest 0.52; e.g. "Hi" at 10 pixels is 9.5, or 10.07 bold.
        foreach (char letter in text) total += "iljtfI.,;:!|' ".Contains(letter) ? 0.3 : "mwMW".Contains(letter) ? 0.85 : letter >= 'A' && letter <= 'Z' ? 0.65 : 0.52;
        return total * pixels * (bold ? 1.06 : 1);
    }
}

sealed record measure_range(int first, int last) { };

sealed record staff_place(int part, int measure, double at) { };

sealed class engrave_options
{
    public int mine;
    public measure_range loop;
    public bool loop_marks;
    public measure_range range;
    public double? staff_space;
    public double bar_width;
    public bool no_label;
    public bool fold_rests;
    public xml_element marked_element;
    public string marked_key;
    public staff_place cursor;
    public bool line_tools;
    public bool part_tools;
    public List<int> visible = new List<int>();
    public HashSet<int> silent = new HashSet<int>();
    public double zoom = 1;
    public HashSet<int> no_lyrics = new HashSet<int>();
    public double max_stretch = 1.3;
    public List<double> staff_gap = new List<double>();
    public List<double> system_gap = new List<double>();

    public static engrave_options all_of(music_score score) { return new engrave_options { visible = score.parts.Select(part => part.index).ToList() }; }
}

static class staff_sizes
{
    /// <summary>
    /// Widths under 560 start from 8, others from 10, scaled by zoom and rounded to a half; e.g.
    /// width 500 at zoom 1.3 gives 10.4, doubled 20.8, rounded 21, so 10.5.
    /// </summary>
    public static double space_for(double width, double zoom) { return JavaScript.JsMath.round((width < 560d ? 8 : 10) * zoom * 2) / 2; }

    public static int lyric_size(double space) { return (int)JavaScript.JsMath.round(space * 1.3); }
}

sealed class staff_scale
{
    public readonly double space;
    public readonly double head;
    public readonly double em;
    public readonly int lyric_pixels;
    public readonly int label_pixels;
    public readonly double accidental_column;
    public readonly double grace_step;
    public readonly double time_width;
    public readonly double clef_width;
    public const double grace = 0.62;

    public staff_scale(double staff_space)
    {
        space = staff_space;
        head = 0.59 * staff_space;
        em = 4 * staff_space;
        lyric_pixels = staff_sizes.lyric_size(staff_space);
        label_pixels = (int)JavaScript.JsMath.round(staff_space * 1.2);
        accidental_column = 1.1 * staff_space;
        grace_step = 1.35 * staff_space;
        time_width = 2.6 * staff_space;
        clef_width = 2.7 * staff_space;
    }

    /// <summary>
    /// Positions count half spaces upward from y = 4 spaces; e.g. position 3 at space 10 gives 40 −
    /// 15 = 25, and position 8 gives 0.
    /// </summary>
    public double y_of(double position) { return 4 * space - position * space / 2; }

    /// <summary>
    /// One space per sharp or flat plus 0.6 spaces, e.g. three flats at space 10 need 36; no key
    /// takes no room.
    /// </summary>
    public double key_width(int fifths) { return fifths == 0 ? 0 : Math.Abs(fifths) * space + 0.6 * space; }
}

sealed class not_drawable : Exception
{
    public not_drawable(string message) : base(message) { }
}

sealed class engraving_frame
{
    public readonly music_score score;
    public readonly int width;
    public readonly engrave_options options;
    public readonly text_measurer measurer;
    public readonly staff_scale scale;
    public readonly List<score_part> parts;
    public double label_width;
    public List<bool> clef_changes;
    public int first_bar;
    public int last_bar;
    public measure_runs runs;
    static readonly List<lyric_syllable> no_words = new List<lyric_syllable>();

    /// <summary>
    /// Sets only the scale and visible parts; label_width, clef_changes, the bar range and runs
    /// keep empty defaults until of fills them.
    /// </summary>
    public engraving_frame(music_score score, int width, engrave_options options, text_measurer measurer)
    {
        this.score = score;
        this.width = width;
        this.options = options;
        this.measurer = measurer;
        scale = new staff_scale(options.staff_space ?? staff_sizes.space_for(width, options.zoom));
        parts = options.visible.Select(index => score.parts[index]).ToList();
        clef_changes = new List<bool>();
        runs = measure_runs.none(0);
    }

    public static engraving_frame of(music_score score, int width, engrave_options options, text_measurer measurer)
    {
        var frame = new engraving_frame(score, width, options, measurer);
        if (frame.parts.Any(part => part.measures.Count < score.measures.Count)) throw new not_drawable("a part of the score has fewer measures than the score");
        var scale = frame.scale;
        // Widest abbreviation in bold label pixels, rounded up, plus one space of padding; hidden
        // labels leave a width of 1.
        frame.label_width = options.no_label ? 1 : System.Math.Ceiling(frame.parts.Max(part => measurer.width(part.abbreviation, scale.label_pixels, true))) + scale.space;
        // A measure counts as a clef change if any visible part changes clef there, so every staff
        // reserves the same clef room.
        frame.clef_changes = Enumerable.Range(0, score.measures.Count).Select(measure => frame.parts.Any(part => part.measures[measure].clef_change)).ToList();
        frame.first_bar = options.range != null ? options.range.first : 0;
        frame.last_bar = options.range != null ? options.range.last : score.measures.Count - 1;
        if (frame.first_bar > frame.last_bar || frame.first_bar < 0 || frame.last_bar >= score.measures.Count) throw new not_drawable("the score has no measure to draw");
        // Rests are folded only when asked and no fixed bar width is set.
        frame.runs = (!options.fold_rests || options.bar_width != 0) ? measure_runs.none(score.measures.Count) : rest_runs.of(score, frame.parts, frame.first_bar, frame.last_bar);
        return frame;
    }

    public double lyric_width(string text) { return measurer.width(text, scale.lyric_pixels, false); }

    public List<lyric_syllable> words_of(score_part part, note_event sung) { return options.no_lyrics.Contains(part.index) ? no_words : sung.lyrics; }

    /// <summary>
    /// The clef counts when any staff changes clef, a shown key adds 0.4 spaces and a shown time
    /// adds 0.3 spaces; e.g. space 10 with a clef, two sharps and a time gives 27 + 30 + 29 = 86.
    /// </summary>
    public double prefix(int measure)
    {
        var written = score.measures[measure];
        return (clef_changes[measure] ? scale.clef_width : 0) + (written.show_key ? scale.key_width(written.fifths) + 0.4 * scale.space : 0) + (written.show_time ? scale.time_width + 0.3 * scale.space : 0);
    }

    /// <summary>
    /// Unlike prefix, the key always counts and 4 fixed spaces are added; e.g. space 10, no key and
    /// no time gives 6 + 31 + 3 = 40.
    /// </summary>
    public double header(int measure)
    {
        var written = score.measures[measure];
        return 0.6 * scale.space + 3.1 * scale.space + scale.key_width(written.fifths) + (written.show_time ? scale.time_width : 0) + 0.3 * scale.space;
    }
}
