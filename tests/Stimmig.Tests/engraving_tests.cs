/*
 * Engraves two-part MusicXML scores built here from bar strings into SVG and checks the resulting
 * layout. Each score passes through score_layout.engrave with a page width, options that start
 * from engrave_options.all_of and may be changed by the test, and estimated_widths. Assertions
 * read the systems (lines of bars), the per-bar geometry in places, the runs of folded rests and
 * the SVG text. Some tests also build an engraving_frame with the same inputs to predict where
 * labels and headers end. Scores that cannot be drawn are expected to throw not_drawable.
 */
namespace Stimmig.Tests;

public class engraving_tests
{
    /// <summary>
    /// A bar holding one rest of duration 4, used to build runs of rest bars.
    /// </summary>
    const string rest = "<note><rest/><duration>4</duration></note>";

    // Four quarters, the first with a syllable.
    static string quarters(string word) => $"<note><pitch><step>C</step><octave>5</octave></pitch><duration>1</duration><type>quarter</type><lyric><text>{word}</text></lyric></note>"
        + string.Concat(Enumerable.Repeat("<note><pitch><step>A</step><octave>4</octave></pitch><duration>1</duration><type>quarter</type></note>", 3));

    // Two parts with the same bars, or the alto one bar short.
    static music_score score(IEnumerable<string> bars, bool alto_short = false) => music_xml.parse(
        "<score-partwise><part-list><score-part id=\"P1\"><part-name>Sopran</part-name></score-part><score-part id=\"P2\"><part-name>Alt</part-name></score-part></part-list>"
        + $"<part id=\"P1\">{rest_runs.bars([.. bars])}</part><part id=\"P2\">{rest_runs.bars([.. bars.Skip(alto_short ? 1 : 0)])}</part></score-partwise>");

    /// <summary>
    /// Bars numbered from 1, each with its number in the first syllable (la1, la2, …), so the SVG
    /// can be searched for the last one.
    /// </summary>
    static IEnumerable<string> sung(int count) => Enumerable.Range(1, count).Select(bar => quarters($"la{bar}"));

    /// <summary>
    /// Options start from all_of(score), and the callback may change them before engraving.
    /// </summary>
    static engraving engrave(music_score score, int width, Action<engrave_options>? set = null)
    {
        engrave_options options = engrave_options.all_of(score);
        set?.Invoke(options);
        return score_layout.engrave(score, width, options, new estimated_widths());
    }

    [Fact]
    public void a_musicxml_score_is_engraved_as_svg_in_lines_holding_every_bar_in_order()
    {
        engraving made = engrave(score(sung(12)), 600);
        Assert.StartsWith("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"600\"", made.svg);
        Assert.Contains(">la12</text>", made.svg);
        Assert.True(made.systems.Count > 1);
        // Joining each line's range from first to last must give 0 to 11 exactly once and in
        // order.
        Assert.Equal(Enumerable.Range(0, 12), made.systems.SelectMany(line => Enumerable.Range(line.first, line.last - line.first + 1)));
        Assert.All(made.systems, line => Assert.Equal(["Sopran", "Alt"], line.staves.Select(staff => staff.part.name)));
        // Each bar's place lies within the range of the line it names.
        Assert.All(made.places, (place, bar) => Assert.InRange(bar, made.systems[place.system].first, made.systems[place.system].last));
        Assert.True(made.height > made.systems[^1].bottom);
    }

    [Fact]
    public void bars_fill_each_line_side_by_side_and_the_last_line_stretches_at_most_max_stretch()
    {
        engraving made = engrave(score(sung(9)), 700);
        // Every line but the last ends at 699, one short of the 700 width.
        foreach (system_line line in made.systems[..^1]) Assert.Equal(699, line.end, 6);
        for (int bar = 1; bar < 9; bar++)
            if (made.places[bar].system == made.places[bar - 1].system) Assert.Equal(made.places[bar - 1].right, made.places[bar].left);
        // Within a bar the beats run left to right, the full length on the right barline.
        measure_geometry first = made.places[0];
        // x(beat) maps a beat to a position: beat 0 lies right of inner, and beat 4, the full 4/4
        // length, lies on the right barline.
        Assert.True(first.inner < first.x(0) && first.x(0) < first.x(1) && first.x(3) < first.x(4));
        Assert.Equal(first.right, first.x(4));
        // A bar alone on its line takes 1.3 times its natural width and leaves the rest empty.
        measure_geometry natural = engrave(score(sung(1)), 700, options => options.max_stretch = 1).places[0];
        engraving alone = engrave(score(sung(1)), 700);
        Assert.Equal(1.3 * (natural.right - natural.inner), alone.places[0].right - alone.places[0].inner, 6);
        Assert.Equal(alone.places[0].right, alone.systems[0].end);
        Assert.True(alone.systems[0].end < 400);
    }

    [Fact]
    public void a_bar_that_does_not_fit_starts_the_next_line_after_its_clef_key_and_time()
    {
        music_score read = score(sung(9));
        engraving made = engrave(read, 700);
        // Built with the same score, width, options and widths as the engraving, so its label
        // width and headers match it.
        engraving_frame frame = engraving_frame.of(read, 700, engrave_options.all_of(read), new estimated_widths());
        system_line second = made.systems[1];
        Assert.Equal(made.systems[0].last + 1, second.first);
        Assert.Equal(frame.label_width, made.places[second.first].left);
        // The second line's notes start after the label plus the header of its first bar (clef,
        // key and time).
        Assert.Equal(frame.label_width + frame.header(second.first), second.notes_start, 6);
        Assert.Equal(second.notes_start, made.places[second.first].inner);
    }

    [Fact]
    public void a_fixed_bar_width_gives_every_bar_that_width_and_lines_as_many_bars_as_fit()
    {
        music_score read = score(sung(10));
        engraving made = engrave(read, 600, options => options.bar_width = 100);
        engraving_frame frame = engraving_frame.of(read, 600, engrave_options.all_of(read), new estimated_widths());
        Assert.All(made.places, place => Assert.Equal(100, place.right - place.inner, 6));
        // Bars that fit on the first line = floor((599 − label − header) / 100); for example a
        // label and header of 90 give 509 / 100, so 5 bars.
        Assert.Equal((int)((599 - frame.label_width - frame.header(0)) / 100), made.systems[0].last + 1);
        Assert.Equal(made.places[made.systems[0].last].right, made.systems[0].end);
    }

    [Fact]
    public void a_run_of_folded_rests_stays_whole_on_one_line_as_one_multi_bar_rest()
    {
        // Bars 0–2 sung, rests at 3–6, bars 7–8 sung, rests at 9–13, then bars 14–16 sung.
        music_score read = score(sung(3).Concat(Enumerable.Repeat(rest, 4)).Concat(sung(2)).Concat(Enumerable.Repeat(rest, 5)).Concat(sung(3)));
        for (int width = 300; width <= 900; width += 25)
        {
            engraving made = engrave(read, width, options => options.fold_rests = true);
            // At every width tried, each run of rests sits on a single line.
            Assert.All(new[] { (3, 6), (9, 13) }, run => Assert.Single(Enumerable.Range(run.Item1, run.Item2 - run.Item1 + 1).Select(bar => made.places[bar].system).Distinct()));
            // The run starting at bar 3 ends at bar 6.
            Assert.Equal(6, made.runs.last[3]);
        }
        Assert.Contains("<g class=\"multirest\">", engrave(read, 900, options => options.fold_rests = true).svg);
    }

    [Fact]
    public void a_range_of_bars_draws_those_bars_alone()
    {
        // The range is inclusive. Only bars 2 to 4 get places and lines, and the rest stay null.
        engraving made = engrave(score(sung(8)), 900, options => options.range = new measure_range(2, 4));
        Assert.Equal((2, 4), (made.systems[0].first, made.systems[^1].last));
        Assert.All(new[] { 0, 1, 5, 6, 7 }, bar => Assert.Null(made.places[bar]));
        Assert.Contains("data-m=\"4\"", made.svg);
        Assert.DoesNotContain("data-m=\"5\"", made.svg);
    }

    [Fact]
    public void an_entry_mark_over_a_dynamic_stays_inside_the_room_above_its_staff()
    {
        string marked = "<direction placement=\"above\"><direction-type><rehearsal>1</rehearsal></direction-type></direction>"
            + "<direction placement=\"below\"><direction-type><dynamics><p/></dynamics></direction-type></direction>" + quarters("la");
        staff_layout staff = engrave(score([marked, .. sung(3)]), 600).systems[0].staves[0];
        // The entry mark's top, measured from the staff, stays between 0 and the room reserved
        // above it, despite the dynamic before the same note.
        Assert.InRange(-staff.entry_y + staff.entry_height, 0, staff.above);
    }

    [Fact]
    public void a_score_that_cannot_be_drawn_is_refused_with_not_drawable()
    {
        // A range ending at index 3 lies past a three-bar score, whose bars are 0 to 2.
        Assert.Throws<not_drawable>(() => engrave(score(sung(3)), 600, options => options.range = new measure_range(2, 3)));
        // Parts with different bar counts cannot be drawn.
        Assert.Throws<not_drawable>(() => engrave(score(sung(3), alto_short: true), 600));
    }
}
