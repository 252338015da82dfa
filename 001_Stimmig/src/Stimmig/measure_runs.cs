namespace Stimmig;

using System;
using System.Collections.Generic;
using System.Linq;

// Where each bar's shared rest run begins and ends: a bar outside any run is
// its own first and last bar.
internal sealed class measure_runs
{
    public readonly int[] first;
    public readonly int[] last;

    public measure_runs(int[] first, int[] last)
    {
        this.first = first;
        this.last = last;
    }

    // the bar lies in a run of more than one bar
    public bool folded(int measure) => first[measure] != last[measure];

    // the bar is swallowed: inside a run, not its opening bar
    public bool inside(int measure) => first[measure] != measure;

    /// <summary>
    /// A run from bar 3 to bar 6 counts 4 for each of its bars; a bar outside any run counts 1.
    /// </summary>
    public int count(int measure) => last[measure] - first[measure] + 1;

    // no runs at all: every bar stands alone
    public static measure_runs none(int measures) =>
        new measure_runs(Enumerable.Range(0, measures).ToArray(), Enumerable.Range(0, measures).ToArray());

    public List<int> squeezed(List<int> measures, music_score score) => squeeze(measures, score).kept;

    // drops each swallowed bar that directly follows the previous given bar,
    // as long as no bar with chord symbols has been met yet
    public squeezed_bars squeeze(List<int> measures, music_score score)
    {
        var kept = new List<int>();
        var place_of = new List<int>();
        bool chords_seen = false;
        for (int index = 0; index < measures.Count; index++)
        {
            int measure = measures[index];
            // The first given bar is always kept, and a swallowed bar is dropped only when the bar
            // just before it was also given, so a swallowed bar after a gap stays shown.
            bool dropped = index > 0 && !chords_seen && inside(measure)
                           && measures[index - 1] == measure - 1;
            // The flag is set after this bar's test, so chords stop the dropping only from the
            // next given bar on.
            chords_seen = chords_seen || score.measures[measure].chords.Count > 0;
            if (!dropped) kept.Add(measure);
            // A dropped bar points at the last kept bar. For given bars [2,3,4,5] with 3 and 4
            // swallowed, kept is [2,5] and place_of is [0,0,0,1].
            place_of.Add(kept.Count - 1);
        }
        return new squeezed_bars(kept, place_of);
    }
}

// Which bars sit swallowed inside one shared multi-rest: where every part
// truly rests across them, the run prints as one bar. A bar
// carrying chords is never swallowed.
// Derived from the score once per render, never stored.
internal static class rest_runs
{
    // the simultaneous-rest test over one part only
    private static bool silent(score_part part, int measure)
        => part.measures[measure].events.All(sung => sung.rest && !sung.fermata
            && sung.breath == null)
           && part.measures[measure].marks.Count == 0
           && !part.wedges.Any(wedge => wedge.first_measure <= measure
               && wedge.last_measure >= measure);

    // a bar may open a run: a full bar with no chord symbols, no volta and
    // no endings
    private static bool may_start(score_measure shared) =>
        Math.Abs(shared.duration - shared.time.beats * 4d / shared.time.beat_type) < 1e-6
        && shared.chords.Count == 0 && shared.volta == null && shared.endings == null;

    // a bar a run may go on past: a repeat end, a double bar, a final bar,
    // a `fine`, a `to coda` or a jump ends the run at that bar
    private static bool open_end(score_measure shared) =>
        !shared.repeat_end && !shared.double_bar
        && !shared.final && !shared.fine && !shared.to_coda
        && shared.jump == null;

    // a bar the run may continue into: one that may open a run, with no
    // repeat start, no new section, no shown key or time, no
    // segno or coda sign, no tempo or expression text, no tempo change and
    // no clef change in any part
    private static bool may_continue(score_measure shared, IEnumerable<score_part> parts, int measure)
        => may_start(shared)
           && !shared.repeat_start && shared.section == null
           && !shared.show_key && !shared.show_time
           && !shared.segno && !shared.coda && shared.tempo_text.Length == 0
           && shared.expression_text.Length == 0 && shared.tempos.Count == 0
           && !parts.Any(part => part.measures[measure].clef_change);

    // the runs over every part of the score, first bar to last
    public static measure_runs quiet(music_score score) =>
        of(score, score.parts, 0, score.measures.Count - 1);

    // every part (given) rests simultaneously across the maximal stretches
    // of bars the rules allow
    public static measure_runs of(music_score score, IReadOnlyList<score_part> parts, int from, int to)
    {
        // The arrays span every bar of the score even when from and to narrow the scan, so bars
        // outside the range stay alone.
        var count = score.measures.Count;
        var first = Enumerable.Range(0, count).ToArray();
        var last = Enumerable.Range(0, count).ToArray();
        // With no parts, parts.All would be true for every bar and fold every eligible stretch, so
        // an empty part list yields no runs.
        if (parts.Count == 0)
            return new measure_runs(first, last);
        var measure = from;
        while (measure <= to)                   // stretches end at bars barred off
        {
            if (!may_start(score.measures[measure]) || !parts.All(part => silent(part, measure)))
            { measure++; continue; }
            var end = measure;
            // The closing barline is tested on the current last bar, so the run ends after it. The
            // opening marks are tested on the next bar, so the run ends before that bar.
            while (end + 1 <= to && open_end(score.measures[end])
                   && may_continue(score.measures[end + 1], parts, end + 1)
                   && parts.All(part => silent(part, end + 1)))
                end++;
            // A lone quiet bar gets first == last == itself, the same as no run, so folded stays
            // false for it.
            for (int at = measure; at <= end; at++)
            { first[at] = measure; last[at] = end; }
            // Runs never overlap, and the scan resumes right after a run's end.
            measure = end + 1;
        }
        return new measure_runs(first, last);
    }

    // a two-part sample score for the rest-run rules: the caller may prefix
    // the upper part's fifth and sixth bars and let its fifth bar rest
    public static music_score example(string sixth = "", string fifth = "",
                                      bool fifth_rests = false)
    {
        const string light = "<barline location=\"right\"><bar-style>light-light</bar-style></barline>";
        const string harmony = "<harmony><root><root-step>F</root-step></root><kind>major</kind></harmony>";
        // Bars 1 to 4 rest in both parts, and bar 5 sings in the upper part unless fifth_rests.
        // Both parts close bar 7 with a light-light barline, the upper part's bar 8 carries a
        // harmony, and bar 9 sings.
        var xml = "<score-partwise><part-list>"
                + "<score-part id=\"P1\"><part-name>Sopran</part-name></score-part>"
                + "<score-part id=\"P2\"><part-name>Alt</part-name></score-part>"
                + "</part-list>\n"
                + $"<part id=\"P1\">{bars(
                    "<note><rest/><duration>4</duration></note>",
                    "<note><rest/><duration>4</duration></note>",
                    "<note><rest/><duration>4</duration></note>",
                    "<note><rest/><duration>4</duration></note>",
                    fifth + (fifth_rests ? "<note><rest/><duration>4</duration></note>"
                                : "<note><pitch><step>C</step><octave>5</octave></pitch><duration>4</duration><type>whole</type></note>"),
                    sixth + "<note><rest/><duration>4</duration></note>",
                    "<note><rest/><duration>4</duration></note>" + light, harmony
                        + "<note><rest/><duration>4</duration></note>",
                    "<note><pitch><step>C</step><octave>5</octave></pitch><duration>4</duration><type>whole</type></note>")}</part>\n"
                + $"<part id=\"P2\">{bars(
                    "<note><rest/><duration>4</duration></note>",
                    "<note><rest/><duration>4</duration></note>",
                    "<note><rest/><duration>4</duration></note>",
                    "<note><rest/><duration>4</duration></note>",
                    "<note><rest/><duration>4</duration></note>",
                    "<note><rest/><duration>4</duration></note>",
                    "<note><rest/><duration>4</duration></note>" + light,
                    "<note><rest/><duration>4</duration></note>",
                    "<note><rest/><duration>4</duration></note>")}</part>"
                + "</score-partwise>";
        return music_xml.parse(xml, spoken_words.off);
    }

    /// <summary>
    /// Bars are numbered from 1, and only the first carries attributes. With divisions 1 and 4/4, a
    /// duration of 4 fills exactly one bar.
    /// </summary>
    internal static string bars(params string[] bodies)
        => string.Join("", bodies.Select((body, index)
            => $"<measure number=\"{index + 1}\">"
               + (index == 0
                   ? "<attributes><divisions>1</divisions><key><fifths>0</fifths></key>"
                     + "<time><beats>4</beats><beat-type>4</beat-type></time></attributes>"
                   : "")
               + body + "</measure>"));
}
