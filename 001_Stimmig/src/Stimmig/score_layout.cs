using System;
using System.Collections.Generic;
using System.Linq;

namespace Stimmig;

/// <summary>
/// One drawn notehead: the head read, its index in the note (lowest pitch first), its position in
/// half spaces up from the bottom line and its y. shift sets it sideways beside a second.
/// </summary>
internal sealed class placed_head(note_head head, int index, int position, double y)
{
    public readonly note_head head = head;
    public readonly int index = index;
    public readonly int position = position;
    public readonly double y = y;
    public double shift;
}

/// <summary>
/// One line of the score: its first and last bar, where its notes start and its staff lines end,
/// and the heights page_stacking fills in. staves holds one staff per visible part.
/// </summary>
internal sealed class system_line(int first, int last, double notes_start, double end)
{
    public readonly int first = first;
    public readonly int last = last;
    public readonly double notes_start = notes_start;
    public readonly double end = end;
    public double top, number_y, volta_y, chord_y, line_top, line_bottom, bottom;
    public readonly List<staff_layout> staves = [];
}

/// <summary>
/// One bar's place on its line: its left barline, where its contents start after any clef, key or
/// time, its right barline and the index of its line. x gives the x of a beat within the bar, from
/// the beats where something starts to the bar's full length, which lies on the right barline.
/// </summary>
internal sealed class measure_geometry(double left, double inner, double right, int system, List<double> beats, List<double> xs)
{
    public readonly double left = left;
    public readonly double inner = inner;
    public readonly double right = right;
    public readonly int system = system;

    /// <summary>
    /// Between two listed beats x runs straight from one to the other; before the first and past
    /// the last it stays at their x.
    /// </summary>
    public double x(double at)
    {
        if (at <= beats[0]) return xs[0];
        for (int next = 1; next < beats.Count; next++)
            if (at <= beats[next]) return xs[next - 1] + (xs[next] - xs[next - 1]) * (at - beats[next - 1]) / (beats[next] - beats[next - 1]);
        return xs[^1];
    }
}

/// <summary>
/// A score drawn: the SVG text and its size, the scale it was drawn at, its lines, each bar's place
/// (null where a bar is not drawn), the tappable marks in their data-mark order and the rest runs.
/// </summary>
internal sealed record engraving(string svg, int width, int height, staff_scale scale, List<system_line> systems, List<measure_geometry> places, List<tapped_mark> marks, measure_runs runs);

internal static class accidentals
{
    /// <summary>
    /// One column per head, counted leftward from the heads. The accidentals are taken from the
    /// highest and the lowest inward by turns, each into the nearest column holding none less
    /// than a seventh away; a head without an accidental gets 0. A chord C E G with three sharps
    /// gives 1, 2, 0.
    /// </summary>
    public static List<int> columns(List<note_head> heads)
    {
        List<int> columns = heads.Select(_ => 0).ToList();
        List<int> marked = Enumerable.Range(0, heads.Count).Where(at => heads[at].accidental != null).ToList();
        List<List<int>> taken = [];
        bool top = true;
        for (int low = 0, high = marked.Count - 1; low <= high; top = !top)
        {
            int at = top ? marked[high--] : marked[low++];
            int column = 0;
            while (column < taken.Count && taken[column].Any(step => Math.Abs(step - heads[at].step) < 6)) column++;
            if (column == taken.Count) taken.Add([]);
            taken[column].Add(heads[at].step);
            columns[at] = column;
        }
        return columns;
    }
}

/// <summary>
/// The layout step between the frame and the drawing: the bars broken into lines across the
/// frame's width and each bar placed, then the staves laid out, stacked and written as SVG.
/// </summary>
internal static class score_layout
{
    // One bar's natural spacing from its inner edge: the beats where something starts, then its
    // full length, each with its x.
    sealed record spaced_bar(List<double> beats, List<double> xs);

    // What goes on a line as a whole: one bar, or a run of folded rests.
    sealed record layout_unit(int first, int last, double width, spaced_bar? spaced);

    public static engraving engrave(music_score score, int width, engrave_options options, text_measurer measurer)
    {
        engraving_frame frame = engraving_frame.of(score, width, options, measurer);
        List<measure_geometry> places = score.measures.Select(_ => (measure_geometry)null!).ToList();
        List<system_line> systems = lines(frame, places);
        foreach (system_line system in systems)
            foreach (score_part part in frame.parts) system.staves.Add(staff_layouts.of(frame, places, system, part));
        int height = page_stacking.stack(frame, systems);
        return score_svg.write(frame, systems, places, height);
    }

    // A beat's share of room, growing slower than its length: a quarter takes 3.2 spaces, a half
    // 4.3 and a whole 5.9.
    static double room(double beats, double space) => space * (1.1 + 2.1 * Math.Pow(beats, 0.6));

    // The natural spacing of one bar over the visible parts. Each start keeps room for its heads,
    // accidentals, graces, dots, flags and syllables on either side.
    static spaced_bar spaced(engraving_frame frame, int measure)
    {
        staff_scale scale = frame.scale;
        double space = scale.space;
        score_measure shared = frame.score.measures[measure];
        var sung = frame.parts.SelectMany(part => part.measures[measure].events.Select(found => (part, found))).ToList();
        double length = sung.Select(item => item.found.at + item.found.duration).Append(shared.duration).Max();
        // A bar with nothing in it still takes its time's length.
        if (!(length > 0)) length = shared.time.beats * 4d / shared.time.beat_type;
        List<double> beats = sung.Select(item => item.found.at).Append(0).Where(at => at < length).Distinct().OrderBy(at => at).ToList();
        double[] before = new double[beats.Count];
        double[] after = new double[beats.Count];
        foreach (var (part, found) in sung)
        {
            int at = beats.IndexOf(found.at);
            if (at < 0) continue;
            double left = scale.head + 0.2 * space, right = left;
            if (!found.rest)
            {
                if (found.heads.Any(head => head.accidental != null)) left += 0.25 * space + (accidentals.columns(found.heads).Max() + 1) * scale.accidental_column;
                left += found.graces.Count * scale.grace_step;
                // A second sets a head beside the stem, on either side.
                bool second = found.heads.Zip(found.heads.Skip(1)).Any(pair => pair.Second.step - pair.First.step == 1);
                if (second) { left += 2 * scale.head; right += 2 * scale.head; }
                right += found.dots * 0.5 * space + (found.type is "eighth" or "16th" or "32nd" && found.beams.Count == 0 ? space : 0);
            }
            foreach (lyric_syllable syllable in frame.words_of(part, found))
            {
                double half = frame.lyric_width(syllable.text) / 2;
                left = Math.Max(left, half);
                // A hyphen after the syllable wants a space more.
                right = Math.Max(right, half + (syllable.syllabic is "begin" or "middle" ? space : 0));
            }
            before[at] = Math.Max(before[at], left);
            after[at] = Math.Max(after[at], right);
        }
        List<double> xs = [];
        // The first start stands clear of the inner edge, further in after a start repeat.
        double x = Math.Max(1.2 * space, before[0] + 0.4 * space) + (shared.repeat_start ? 1.8 * space : 0);
        for (int at = 0; at < beats.Count; at++)
        {
            xs.Add(x);
            bool last = at + 1 == beats.Count;
            double next = last ? length : beats[at + 1];
            // The last start keeps clear of the barline, more so of a repeat or final bar.
            double clear = last ? after[at] + 0.8 * space + (shared.repeat_end ? 1.8 : shared.final ? 0.8 : 0) * space : after[at] + before[at + 1] + 0.4 * space;
            x += Math.Max(room(next - beats[at], space), clear);
        }
        beats.Add(length);
        xs.Add(x);
        return new spaced_bar(beats, xs);
    }

    /// <summary>
    /// Breaks the bars from first_bar to last_bar into lines and places each bar. A line takes
    /// bars while they fit the frame's width after the label column and the line's opening
    /// clef, key and time, each further bar with the clef, key or time it shows. A run of folded
    /// rests goes on one line as one bar. The bars of a line are then stretched evenly to fill it,
    /// at most by max_stretch, or with a fixed bar_width each bar's contents take that width and
    /// are never stretched. A line too narrow for its only bar squeezes it.
    /// </summary>
    public static List<system_line> lines(engraving_frame frame, List<measure_geometry> places)
    {
        double space = frame.scale.space;
        double bar_width = frame.options.bar_width;
        // One pixel is kept free at the right, so the last barline is not cut off.
        double limit = frame.width - 1;
        List<layout_unit> units = [];
        for (int measure = frame.first_bar; measure <= frame.last_bar; measure = frame.runs.last[measure] + 1)
        {
            if (frame.runs.folded(measure)) units.Add(new layout_unit(measure, frame.runs.last[measure], 9 * space, null));
            else
            {
                spaced_bar spacing = spaced(frame, measure);
                units.Add(new layout_unit(measure, measure, bar_width != 0 ? bar_width : spacing.xs[^1], spacing));
            }
        }
        List<system_line> systems = [];
        for (int start = 0; start < units.Count;)
        {
            double opening = frame.label_width + frame.header(units[start].first);
            int end = start;
            double contents = units[start].width, prefixes = 0;
            while (end + 1 < units.Count && opening + prefixes + contents + frame.prefix(units[end + 1].first) + units[end + 1].width <= limit)
            {
                end++;
                prefixes += frame.prefix(units[end].first);
                contents += units[end].width;
            }
            double stretch = Math.Min((limit - opening - prefixes) / contents, bar_width != 0 ? 1 : frame.options.max_stretch);
            double x = frame.label_width;
            for (int at = start; at <= end; at++)
            {
                layout_unit unit = units[at];
                double inner = at == start ? opening : x + frame.prefix(unit.first);
                double right = inner + unit.width * stretch;
                if (unit.spaced != null)
                {
                    double factor = (right - inner) / unit.spaced.xs[^1];
                    places[unit.first] = new measure_geometry(x, inner, right, systems.Count, unit.spaced.beats, unit.spaced.xs.Select(found => inner + found * factor).ToList());
                }
                else
                {
                    // A folded run shares its width evenly among its bars, the first keeping the
                    // left edge and any prefix.
                    double share = (right - inner) / (unit.last - unit.first + 1);
                    for (int measure = unit.first; measure <= unit.last; measure++)
                    {
                        double from = inner + (measure - unit.first) * share;
                        places[measure] = new measure_geometry(measure == unit.first ? x : from, from, from + share, systems.Count, [0, frame.score.measures[measure].duration], [from, from + share]);
                    }
                }
                x = right;
            }
            systems.Add(new system_line(units[start].first, units[end].last, places[units[start].first].inner, x));
            start = end + 1;
        }
        return systems;
    }
}
