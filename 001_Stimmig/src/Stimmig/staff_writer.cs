/*
 * Builds the SVG markup for one part's staff in one system and returns it as a single string of
 * concatenated elements. staff draws the five lines and the opening clef, key and time. It then
 * walks the part's measures for mid-system signs, repeats, multi-measure rests, barlines, rests,
 * beams and tuplets, and afterwards lays slurs, dynamics, words, entry boxes, hairpins, ties,
 * notes and lyric hyphens over them. Each note goes through note, which draws its grace notes
 * through grace. tappable appends each tappable mark to the shared marks list in drawing order,
 * and an element's data-mark attribute is its index there, so that order has to be kept.
 */
using System.Collections.Generic;
using System.Linq;

namespace Stimmig;

/// <summary>
/// German label texts: the constants are fixed strings, and each method puts a name or a bar number
/// into a fixed phrase.
/// </summary>
internal static class engraved_words
{
    public const string notes = "Noten";
    public const string repeat_line = "Diese Zeile in der Schleife wiederholen";
    public const string loop_start = "Anfang der Schleife: an einen anderen Takt ziehen";
    public const string loop_end = "Ende der Schleife: an einen anderen Takt ziehen";

    public static string bar(int number) { return "Takt " + number; }
    /// <summary>
    /// bars(3, 5) gives "Takt 3–5", the two numbers joined by an en dash with no spaces.
    /// </summary>
    public static string bars(int first, int last) { return "Takt " + first + "–" + last; }
    /// <summary>
    /// The name is inserted as given, with no escaping.
    /// </summary>
    public static string edit_part(string name) { return name + ": Name ändern oder Stimme entfernen"; }
    public static string move_up(string name) { return name + " nach oben verschieben"; }
    public static string move_down(string name) { return name + " nach unten verschieben"; }
    public static string add_below(string name) { return "Neue Stimme unter " + name + " hinzufügen"; }
}

// Writes one part's notes, signs and marks into a system's vector drawing. `frame` is that
// system's room, `places` is every placed measure at its page position, and what is written into
// `marks` is recorded in the same order this writer took it so the page can give each mark its
// place.
internal sealed class staff_writer
{
    /// <summary>
    /// frame carries the system's scale, options, score, runs, clef changes and measurer, which
    /// every drawing step reads.
    /// </summary>
    private engraving_frame frame;
    /// <summary>
    /// Indexed by measure index, not by position within the system, as places[bar.index] and
    /// places[placed.measure] show.
    /// </summary>
    private List<measure_geometry> places;
    /// <summary>
    /// Filled only by tappable; a mark's position in this list is the number written into its
    /// data-mark attribute.
    /// </summary>
    public readonly List<tapped_mark> marks;

    private readonly staff_scale scale;
    /// <summary>
    /// space, head and em are copied from frame.scale once; note and grace declare a local head,
    /// and there this.head reads the field.
    /// </summary>
    private readonly double space;
    private readonly double head;
    private readonly double em;

    public staff_writer(engraving_frame frame, List<measure_geometry> places)
    {
        this.frame = frame;
        this.places = places;
        this.marks = new List<tapped_mark>();
        this.scale = frame.scale;
        this.space = frame.scale.space;
        this.head = frame.scale.head;
        this.em = frame.scale.em;
    }

    // The data-mark attribute and the selected class one mark takes, given the mark once.
    private (string, string) tappable(tapped_mark mark)
    {
        // Adding first and then taking Count - 1 gives the new mark's own index, so the third mark
        // added gets data-mark="2". Passing one mark twice would list it twice and shift every
        // later index.
        marks.Add(mark);
        // A mark with an element is selected only when it is the same object as
        // options.marked_element, compared by reference through the object casts. Without an
        // element it falls back to key equality, and a null key never matches.
        bool selected = (object)mark.element != null ? (object)mark.element == (object)frame.options.marked_element
            : mark.key != null && mark.key == frame.options.marked_key;
        return (" data-mark=\"" + (marks.Count - 1) + "\"", selected ? " selmark" : "");
    }

    // Each clef's sign sits on the step of its own line: the F sign, the C sign, or the treble
    // sign, with its 8 below for a treble read an octave down.
    private void clef(List<string> parts, double x, staff_clef written, double size)
    {
        double anchor_row = 2 * (written.line - 1);
        // The letter F is tested first, then C; any other sign gets one of the two remaining
        // glyphs, chosen by whether octave is negative.
        string character = written.sign == "F" ? "\uE062"
            : written.sign == "C" ? "\uE05C"
            : written.octave < 0 ? "\uE052" : "\uE050";
        parts.Add(svg_piece.sign(x, scale.y_of(anchor_row), character, size));
    }

    // Each new accidental steps one space across from the last one whatever its step.
    private static readonly int[] sharp_positions = new int[] { 8, 5, 9, 6, 3, 7, 4 };
    /// <summary>
    /// Seven rows in each table, one for each accidental in the order it is written; key adds the
    /// clef's shift to each row.
    /// </summary>
    private static readonly int[] flat_positions = new int[] { 4, 7, 3, 6, 2, 5, 1 };

    private double key(List<string> parts, double x, int fifths, int shift)
    {
        // Any fifths that is not positive takes the flat table, but zero draws nothing because the
        // loop runs Abs(fifths) times.
        int[] positions = fifths > 0 ? sharp_positions : flat_positions;
        for (int step = 0; step < System.Math.Abs(fifths); step++)
        {
            parts.Add(svg_piece.sign(x, scale.y_of(step < positions.Length ? positions[step] + shift : double.NaN), fifths > 0 ? "\uE262" : "\uE260", em));
            x += space;
        }
        // With fifths 3, x 100 and space 10, the signs land at 100, 110 and 120, and the next sign
        // starts at 130 + 6 = 136. With no accidentals, x comes back unchanged.
        return x + (fifths != 0 ? 0.6 * space : 0);
    }

    private static string digits(int number)
    {
        string glyphs = "";
        string spelled = number.ToString();
        for (int at = 0; at < spelled.Length; at++)
        {
            // Subtracting '0' turns each decimal character into its digit value, so 12 becomes the
            // time-digit glyphs for 1 and then 2.
            glyphs += glyph.time_digit(spelled[at] - '0');
        }
        return glyphs;
    }

    // The time signature's two numbers, centred one space right of x.
    private void time(List<string> parts, double x, time_signature written)
    {
        // Both numbers are centred on x + space; beats goes on row 6 and beat_type on row 2.
        double centre = x + space;
        parts.Add("<text class=\"mus\" x=\"" + svg_piece.tenth(centre) + "\" y=\"" + svg_piece.tenth(scale.y_of(6.0))
            + "\" font-size=\"" + JavaScript.JsText.number(em) + "\" text-anchor=\"middle\">" + digits(written.beats) + "</text>");
        parts.Add("<text class=\"mus\" x=\"" + svg_piece.tenth(centre) + "\" y=\"" + svg_piece.tenth(scale.y_of(2.0))
            + "\" font-size=\"" + JavaScript.JsText.number(em) + "\" text-anchor=\"middle\">" + digits(written.beat_type) + "</text>");
    }

    // A repeat's two dots, on the steps either side of the middle line.
    private string repeat_dots(double x)
    {
        return "<circle class=\"ink\" cx=\"" + svg_piece.tenth(x) + "\" cy=\"" + svg_piece.tenth(scale.y_of(3))
            + "\" r=\"" + svg_piece.tenth(0.22 * space) + "\"/>"
            + "<circle class=\"ink\" cx=\"" + svg_piece.tenth(x) + "\" cy=\"" + svg_piece.tenth(scale.y_of(5))
            + "\" r=\"" + svg_piece.tenth(0.22 * space) + "\"/>";
    }

    // A heavy barline half a space wide, spanning the staff.
    private string thick_bar(double x)
    {
        // The bar starts at x and extends right, so callers pass its left edge; a height of 4
        // spaces covers all the staff lines, which lie from y 0 to 4 spaces.
        return "<rect class=\"ink\" x=\"" + svg_piece.tenth(x) + "\" y=\"0\" width=\"" + svg_piece.tenth(0.5 * space)
            + "\" height=\"" + JavaScript.JsText.number(4 * space) + "\"/>";
    }

    /// <summary>
    /// Returns this part's markup for the system. made holds the part's laid-out contents, and the
    /// order of the loops below is also the order in which marks enter marks.
    /// </summary>
    public string staff(system_line system, staff_layout made)
    {
        score_part part = made.part;
        double label_width = frame.label_width;
        var parts = new List<string>();
        // Five lines one space apart starting at y 0, running from the end of the label column to
        // the system's end.
        for (int count = 0; count < 5; count++)
        {
            parts.Add(svg_piece.line(label_width, count * space, system.end, count * space, "staffline"));
        }
        // The system's opening signs come from its first measure: the clef is this part's own,
        // while the key and the time are the score's.
        score_measure first_measure = frame.score.measures[system.first];
        staff_clef first_clef = part.measures[system.first].clef;
        clef(parts, label_width + 0.6 * space, first_clef, em);
        // The key starts 3.1 spaces past the clef's x, and the time follows wherever the key ends.
        double x = key(parts, label_width + 0.6 * space + 3.1 * space, first_measure.fifths, staff_layouts.key_shift(first_clef));
        if (first_measure.show_time)
        {
            time(parts, x, first_measure.time);
        }
        foreach (staff_measure bar in made.measures)
        {
            measure_geometry place = places[bar.index];
            score_measure measure = frame.score.measures[bar.index];
            part_measure written = part.measures[bar.index];
            // The first measure's signs are already drawn at the system's start, so only later
            // measures draw changes here.
            if (bar.index != system.first)
            {
                double at = place.left + 0.5 * space;
                // clef_width of room is taken whenever frame.clef_changes flags the measure, even
                // when this part draws no clef there, so the key and time that follow start at the
                // same x.
                if (frame.clef_changes[bar.index])
                {
                    if (written.clef_change)
                    {
                        // A clef in mid-system is drawn at 0.8 of the normal size.
                        clef(parts, at, written.clef, 0.8 * em);
                    }
                    at += scale.clef_width;
                }
                if (measure.show_key)
                {
                    // The key is shifted for written.clef, the part's clef in this measure.
                    at = key(parts, at, measure.fifths, staff_layouts.key_shift(written.clef));
                }
                if (measure.show_time)
                {
                    time(parts, at, measure.time);
                }
            }
            if (measure.repeat_start)
            {
                // A start repeat: the heavy bar, a thin bar, then the dots.
                parts.Add(thick_bar(place.inner));
                // With inner 200 and space 10, the thick bar covers 200 to 205, the thin line is
                // at 208.5 and the dots are at 214.
                parts.Add(svg_piece.line(place.inner + 0.85 * space, 0, place.inner + 0.85 * space, 4 * space, "barline"));
                parts.Add(repeat_dots(place.inner + 1.4 * space));
            }
            // A multi-measure rest is drawn between its own from_x and to_x, not between the
            // measure's place edges.
            multi_rest? multi = bar.multi;
            if (multi != null)
            {
                // A multi-measure rest: a heavy bar between two thin ends, its count above the staff.
                parts.Add("<g class=\"multirest\"><rect class=\"ink\" x=\"" + svg_piece.tenth(multi.from_x) + "\" y=\"" + svg_piece.tenth(1.65 * space) + "\" width=\""
                    + svg_piece.tenth(multi.to_x - multi.from_x) + "\" height=\"" + svg_piece.tenth(0.7 * space) + "\"/>");
                // The end strokes run from 1 to 3 spaces down, around the heavy bar, which lies
                // from 1.65 to 2.35 spaces.
                parts.Add(svg_piece.line(multi.from_x, space, multi.from_x, 3 * space, "barline"));
                parts.Add(svg_piece.line(multi.to_x, space, multi.to_x, 3 * space, "barline"));
                // The count is centred between the two ends, 1.7 spaces above the top line.
                parts.Add("<text class=\"mus multicount\" x=\"" + svg_piece.tenth((multi.from_x + multi.to_x) / 2)
                    + "\" y=\"" + svg_piece.tenth(-1.7 * space) + "\" font-size=\"" + JavaScript.JsText.number(em)
                    + "\" text-anchor=\"middle\">" + digits(multi.count) + "</text></g>");
            }
            // A measure folded into a run draws its barline, rests, beams and tuplets only when it
            // is the run's last measure; a measure that is not folded always draws them.
            if (!frame.runs.folded(bar.index) || frame.runs.last[bar.index] == bar.index)
            {
                if (measure.repeat_end)
                {
                    // This mirrors the start repeat: with right 300 and space 10, the dots sit at
                    // 286, the thin line at 291.5 and the thick bar covers 295 to 300, ending on
                    // the right edge.
                    parts.Add(repeat_dots(place.right - 1.4 * space));
                    parts.Add(svg_piece.line(place.right - 0.85 * space, 0, place.right - 0.85 * space, 4 * space, "barline"));
                    parts.Add(thick_bar(place.right - 0.5 * space));
                }
                else if (measure.final)
                {
                    // A final bar is the repeat-end bar without its dots.
                    parts.Add(svg_piece.line(place.right - 0.85 * space, 0, place.right - 0.85 * space, 4 * space, "barline"));
                    parts.Add(thick_bar(place.right - 0.5 * space));
                }
                else
                {
                    // A double barline is a thin one at half a space left, and on it the closing thin one.
                    if (measure.double_bar)
                    {
                        // An extra thin line half a space left of the closing one.
                        parts.Add(svg_piece.line(place.right - 0.5 * space, 0, place.right - 0.5 * space, 4 * space, "barline"));
                    }
                    parts.Add(svg_piece.line(place.right, 0, place.right, 4 * space, "barline"));
                }
                foreach (placed_rest placed in bar.rests)
                {
                    parts.Add(svg_piece.sign(placed.x, placed.y, placed.sign, em, "rest"));
                    // One dot every half space from three quarters of a space past the rest's centre.
                    for (int dot = 0; dot < placed.dots; dot++)
                    {
                        // With center 50 and space 10, two dots sit at 57.5 and 62.5, always on
                        // row 5 whatever the rest's own height.
                        parts.Add(svg_piece.sign(placed.center + (0.75 + dot * 0.5) * space, scale.y_of(5), "\uE1E7", em, "rest"));
                    }
                }
                // A beam is a band of its own thickness between its two ends.
                foreach (beam_bar beam in bar.beams)
                {
                    // The points run along the top edge from one end to the other, then back along
                    // an edge offset by thickness at both ends, so a sloped beam keeps the same
                    // thickness.
                    parts.Add("<polygon class=\"beam\" points=\"" + svg_piece.tenth(beam.from_x) + "," + svg_piece.tenth(beam.from_y)
                        + " " + svg_piece.tenth(beam.to_x) + "," + svg_piece.tenth(beam.to_y)
                        + " " + svg_piece.tenth(beam.to_x) + "," + svg_piece.tenth(beam.to_y + beam.thickness)
                        + " " + svg_piece.tenth(beam.from_x) + "," + svg_piece.tenth(beam.from_y + beam.thickness) + "\"/>");
                }
                foreach (tuplet_sign tuplet in bar.tuplets)
                {
                    if (tuplet.bracket)
                    {
                        // The path goes from a hook end at from_x to y, across to gap short of
                        // middle, skips 2·gap around the number, then continues to to_x and back
                        // down its hook.
                        parts.Add("<path class=\"bracket\" d=\"M" + svg_piece.tenth(tuplet.from_x) + "," + svg_piece.tenth(tuplet.y + tuplet.hook) + " V" + svg_piece.tenth(tuplet.y)
                            + " H" + svg_piece.tenth(tuplet.middle - tuplet.gap) + " M" + svg_piece.tenth(tuplet.middle + tuplet.gap) + "," + svg_piece.tenth(tuplet.y)
                            + " H" + svg_piece.tenth(tuplet.to_x) + " V" + svg_piece.tenth(tuplet.y + tuplet.hook) + "\"/>");
                    }
                    // The number's baseline sits 0.36 of its font size past y.
                    parts.Add(svg_piece.label(tuplet.middle, tuplet.y + tuplet.pixels * 0.36, $"{tuplet.number}", "tuplet", tuplet.pixels, "middle"));
                }
            }
        }
        // Slurs are curves from one end to the other, their control points a quarter in from each end.
        foreach (slur_arc slur in made.slurs)
        {
            // Both control points share the y value slur.control and lie a quarter of slur.length
            // in from each end, so with level ends the curve is symmetric about its middle.
            string adds = "M" + svg_piece.tenth(slur.from_x) + "," + svg_piece.tenth(slur.from_y)
                + " C" + svg_piece.tenth(slur.from_x + slur.length * 0.25) + "," + svg_piece.tenth(slur.control)
                + " " + svg_piece.tenth(slur.to_x - slur.length * 0.25) + "," + svg_piece.tenth(slur.control)
                + " " + svg_piece.tenth(slur.to_x) + "," + svg_piece.tenth(slur.to_y);
            // tappable is called once per slur: the visible path takes the selected class, and a
            // second path on the same curve carries data-mark.
            var (add, lit) = tappable(slur.mark);
            parts.Add("<path class=\"tie" + lit + "\" d=\"" + adds + "\"/>");
            parts.Add("<path class=\"ahit mk\"" + add + " d=\"" + adds + "\"/>");
        }
        foreach (staff_sign dynamic in made.dynamics)
        {
            // A new mark is built from type, part index, measure and the dynamic's element, so
            // selection compares that element.
            var (add, lit) = tappable(new tapped_mark(mark_type.dynamic, part.index, dynamic.measure) { element = dynamic.element });
            // A value that glyph.dynamic knows is drawn in the music font at em; any other value
            // is escaped and drawn as expression text at lyric size.
            parts.Add((glyph.dynamic(dynamic.value) != null
                ? "<text class=\"mus mk" + lit + "\"" + add + " x=\"" + svg_piece.tenth(dynamic.x) + "\" y=\"" + svg_piece.tenth(made.dynamics_y) + "\" font-size=\"" + JavaScript.JsText.number(em)
                    + "\" text-anchor=\"middle\">" + glyph.dynamic(dynamic.value) + "</text>"
                : "<text class=\"expr mk" + lit + "\"" + add + " x=\"" + svg_piece.tenth(dynamic.x) + "\" y=\"" + svg_piece.tenth(made.dynamics_y) + "\" font-size=\"" + scale.lyric_pixels
                    + "\" text-anchor=\"middle\">" + svg_piece.escaped(dynamic.value) + "</text>"));
        }
        // An expression word at the same point as a dynamic moves to the right of it.
        foreach (staff_sign said in made.words)
        {
            // A word counts as beside a dynamic only when both are in the same measure and their
            // positions differ by less than 1e-6. With x 120 and space 10, the word goes to 135
            // instead of 114.
            bool beside_dynamic = made.dynamics.Any((staff_sign dynamic) => dynamic.measure == said.measure && System.Math.Abs(dynamic.at - said.at) < 1e-06);
            var (add, lit) = tappable(new tapped_mark(mark_type.words, part.index, said.measure) { element = said.element });
            parts.Add("<text class=\"expr mk" + lit + "\"" + add + " x=\"" + svg_piece.tenth(said.x + (beside_dynamic ? 1.5 : -0.6) * space)
                + "\" y=\"" + svg_piece.tenth(made.dynamics_y) + "\" font-size=\"" + scale.lyric_pixels + "\">" + svg_piece.escaped(said.value) + "</text>");
        }
        foreach (staff_sign entry in made.entries)
        {
            var (add, lit) = tappable(new tapped_mark(mark_type.entry, part.index, entry.measure) { element = entry.element });
            // The box is never narrower than it is tall: a text measuring 4 with space 10 gives
            // 13, which rises to entry_height if that is larger.
            double box_width = System.Math.Max(made.entry_height, frame.measurer.width(entry.value, made.entry_pixels, true) + 0.9 * space);
            parts.Add("<g class=\"entry mk" + lit + "\"" + add + ">");
            // The box is centred on entry.x + head, stands entry_height above entry_y and has
            // corners rounded by 0.3 spaces.
            parts.Add("<rect x=\"" + svg_piece.tenth(entry.x - box_width / 2 + head) + "\" y=\"" + svg_piece.tenth(made.entry_y - made.entry_height)
                + "\" width=\"" + svg_piece.tenth(box_width) + "\" height=\"" + svg_piece.tenth(made.entry_height) + "\" rx=\"" + svg_piece.tenth(0.3 * space) + "\"/>");
            parts.Add("<text x=\"" + svg_piece.tenth(entry.x + head) + "\" y=\"" + svg_piece.tenth(made.entry_y - 0.48 * space)
                + "\" font-size=\"" + made.entry_pixels + "\" text-anchor=\"middle\">" + svg_piece.escaped(entry.value) + "</text></g>");
        }
        // A hairpin's two arms meet at its point.
        foreach (hairpin wedge in made.hairpins)
        {
            var (add, lit) = tappable(wedge.mark);
            // The path runs from the open end's first arm to the point at (point, y) and back out
            // to the second arm.
            parts.Add("<path class=\"hairpin" + lit + "\" d=\"M" + svg_piece.tenth(wedge.opening) + "," + svg_piece.tenth(wedge.y - wedge.open)
                + " L" + svg_piece.tenth(wedge.point) + "," + svg_piece.tenth(wedge.y)
                + " L" + svg_piece.tenth(wedge.opening) + "," + svg_piece.tenth(wedge.y + wedge.open) + "\"/>");
            // A transparent area over both arms, so tapping anywhere on the hairpin selects it.
            parts.Add("<rect class=\"mhit mk\"" + add + " x=\"" + svg_piece.tenth(wedge.from_x) + "\" y=\""
                + svg_piece.tenth(wedge.y - wedge.open - 0.3 * space) + "\" width=\"" + svg_piece.tenth(wedge.to_x - wedge.from_x)
                + "\" height=\"" + svg_piece.tenth(2 * wedge.open + 0.6 * space) + "\"/>");
        }
        foreach (tie_arc curve in made.ties)
        {
            // The tie's ends sit three quarters of a space off the head, on its own side.
            double end_y = curve.y + curve.direction * 0.75 * space;
            // A quadratic curve whose middle control point lies 0.9 spaces further out than the
            // ends, in the tie's direction. With direction 1 and space 10, the ends sit at y+7.5
            // and the control point at y+16.5.
            string shaped = "M" + svg_piece.tenth(curve.from_x) + "," + svg_piece.tenth(end_y) + " Q"
                + svg_piece.tenth((curve.from_x + curve.to_x) / 2) + "," + svg_piece.tenth(end_y + curve.direction * 0.9 * space)
                + " " + svg_piece.tenth(curve.to_x) + "," + svg_piece.tenth(end_y);
            // A tie without a mark gets no hit path and no tappable call, so it takes no index in
            // marks.
            if (curve.mark == null)
            {
                parts.Add("<path class=\"tie\" d=\"" + shaped + "\"/>");
                continue;
            }
            var (add, lit) = tappable(curve.mark);
            parts.Add("<path class=\"tie" + lit + "\" d=\"" + shaped + "\"/>");
            parts.Add("<path class=\"ahit mk\"" + add + " d=\"" + shaped + "\"/>");
        }
        // Notes are drawn after every mark above, so their breath marks take the highest indices
        // in marks.
        foreach (placed_note placed in made.notes)
        {
            parts.Add(note(made, placed));
        }
        foreach (lyric_hyphen dash in made.hyphens)
        {
            // Hyphens use the same verse rows as syllables, one row every 1.5 spaces from lyric_y.
            parts.Add(svg_piece.label(dash.x, made.lyric_y + dash.verse * 1.5 * space, "-", "lyric", scale.lyric_pixels, "middle"));
        }
        // Pieces are joined without separators in drawing order, so later pieces paint over
        // earlier ones.
        return string.Join("", parts);
    }

    /// <summary>
    /// Heads must be ordered from lowest to highest and there must be at least one, since the first
    /// and last are read directly.
    /// </summary>
    private string note(staff_layout made, placed_note placed)
    {
        note_event sung = placed.sung;
        double x = placed.x;
        bool whole = sung.type == "whole";
        // A whole note uses a half-width of 0.85 spaces instead of head, which also widens its
        // ledgers and moves its dots.
        double head = whole ? 0.85 * space : this.head;
        placed_head lowest = placed.heads[0];
        placed_head highest = placed.heads[placed.heads.Count - 1];
        // The halo covers the chord: with top 20, bottom 60 and space 10, the radius is (60-20)/2
        // + 11 = 31, and a single head still gets at least 13.
        double reach = System.Math.Max(1.3 * space, (placed.bottom - placed.top) / 2 + 1.1 * space);
        var parts = new List<string>
        {
            "<g class=\"n\" data-k=\"" + made.part.index + ":" + placed.measure + ":" + placed.place
                + "\" data-lx=\"" + svg_piece.tenth(x) + "\" data-ly=\"" + svg_piece.tenth(made.lyric_y) + "\">",
            "<circle class=\"halo\" cx=\"" + svg_piece.tenth(x) + "\" cy=\"" + svg_piece.tenth((placed.top + placed.bottom) / 2)
                + "\" r=\"" + svg_piece.tenth(reach) + "\"/>",
        };
        // Ledger lines reach between the staff and a head beyond it, one at each line the head
        // passes. Where a head is set beside the stem, they reach over it on that side.
        double sprawl = placed.heads.Any((placed_head found) => found.shift != 0) ? 2 * this.head : 0;
        // Ledgers widen by 2·head only when some head is shifted: leftward with a down stem,
        // rightward with an up stem.
        double sprawl_left = placed.down ? sprawl : 0;
        double sprawl_right = placed.down ? 0 : sprawl;
        // Even rows are lines. A lowest head at row -5 draws ledgers at -2 and -4, and a lowest
        // head at row 0 or higher draws none.
        for (int step = -2; step >= lowest.position; step -= 2)
        {
            parts.Add(svg_piece.line(x - head - 0.4 * space - sprawl_left, scale.y_of(step), x + head + 0.4 * space + sprawl_right, scale.y_of(step), "ledger"));
        }
        // The first ledger above the staff is row 10, so a highest head at row 12 draws ledgers at
        // 10 and 12.
        for (int step = 10; step <= highest.position; step += 2)
        {
            parts.Add(svg_piece.line(x - head - 0.4 * space - sprawl_left, scale.y_of(step), x + head + 0.4 * space + sprawl_right, scale.y_of(step), "ledger"));
        }
        // beyond is the right edge for accidentals: a quarter space left of the head, and past the
        // left sprawl when the stem is down.
        double beyond = x - head - (placed.down ? sprawl_left : 0) - 0.25 * space;
        // columns is indexed by a head's index in sung.heads, which is what chord_head.index
        // refers to.
        List<int> columns = accidentals.columns(sung.heads);
        var marked = new HashSet<int>();
        foreach (placed_head chord_head in placed.heads)
        {
            if (chord_head.head.accidental != null)
            {
                // Each column steps one accidental_column further left, and the sign's width times
                // space is subtracted so that its right side ends at the column's edge.
                parts.Add(svg_piece.sign(beyond - columns[chord_head.index] * scale.accidental_column - glyph.accidental_width(chord_head.head.accidental) * space,
                    chord_head.y, glyph.accidental(chord_head.head.accidental) ?? "", em));
            }
            // The head is moved sideways by its shift. Every type other than whole and half shares
            // one head glyph, and data-h carries the head's index.
            parts.Add(svg_piece.sign(x + chord_head.shift - head, chord_head.y,
                whole ? "\uE0A2" : sung.type == "half" ? "\uE0A3" : "\uE0A4", em, "", " data-h=\"" + chord_head.index + "\""));
            // A head on a line puts its dots in the space beside it, and each space takes its
            // dots once.
            int at = chord_head.position % 2 == 0 ? chord_head.position + 1 : chord_head.position;
            // Heads at rows 4 and 5 both map to space 5, so only the first draws dots. A negative
            // odd row such as -3 keeps its row, because -3 % 2 is -1.
            if (sung.dots > 0 && !marked.Contains(at))
            {
                marked.Add(at);
                for (int dot = 0; dot < sung.dots; dot++)
                {
                    // With x 100, head 6, space 10 and two dots on an up stem with no sprawl, the
                    // dots sit at 110 and 115.
                    parts.Add(svg_piece.sign(x + head + (placed.down ? 0 : sprawl_right) + (0.4 + dot * 0.5) * space, scale.y_of(at), "\uE1E7", em));
                }
            }
        }
        if (placed.stemmed)
        {
            // The stem starts 0.17 spaces inside the end head, from top for a down stem and from
            // bottom for an up stem, and runs to tip.
            parts.Add(svg_piece.line(placed.stem_x, placed.down ? placed.top + 0.17 * space : placed.bottom - 0.17 * space, placed.stem_x, placed.tip, "stem"));
            if (!placed.beamed)
            {
                // Only unbeamed eighths, 16ths and 32nds get a flag, chosen by type and stem
                // direction and set at the tip; other types fall to default and draw none.
                switch (sung.type)
                {
                    case "eighth":
                    case "16th":
                    case "32nd":
                        parts.Add(svg_piece.sign(placed.stem_x - 0.06 * space, placed.tip,
                            sung.type == "eighth" ? placed.down ? "\uE241" : "\uE240"
                                : sung.type == "16th" ? placed.down ? "\uE243" : "\uE242"
                                : placed.down ? "\uE245" : "\uE244", em, "", ""));
                        break;
                    default:
                        break;
                }
            }
        }
        // A staccato dot sits beyond the heads on the side away from the stem.
        if (sung.staccato)
        {
            // With a down stem the dot goes 1.1 spaces past top; with an up stem it goes 1.1
            // spaces past bottom.
            parts.Add("<circle class=\"ink\" cx=\"" + svg_piece.tenth(x) + "\" cy=\"" + svg_piece.tenth(placed.down ? placed.top - 1.1 * space : placed.bottom + 1.1 * space)
                + "\" r=\"" + svg_piece.tenth(0.2 * space) + "\"/>");
        }
        if (sung.accent)
        {
            // The accent and the fermata use heights the layout has already worked out, accent_y
            // and fermata_y.
            parts.Add("<text class=\"mus\" x=\"" + svg_piece.tenth(x) + "\" y=\"" + svg_piece.tenth(placed.accent_y)
                + "\" font-size=\"" + JavaScript.JsText.number(em) + "\" text-anchor=\"middle\">" + "\uE4A0" + "</text>");
        }
        if (sung.fermata)
        {
            parts.Add("<text class=\"mus\" x=\"" + svg_piece.tenth(x) + "\" y=\"" + svg_piece.tenth(placed.fermata_y)
                + "\" font-size=\"" + JavaScript.JsText.number(em) + "\" text-anchor=\"middle\">" + "\uE4C0" + "</text>");
        }
        // A breath mark sits just before the note ends, above the staff.
        if (sung.breath != null)
        {
            // The mark carries the note's breath_element, so selection follows that element.
            var (add, lit) = tappable(new tapped_mark(mark_type.breath, made.part.index, placed.measure) { element = sung.breath_element });
            // x is where the note's end time falls in its measure, less 1.1 spaces; a breath value
            // that glyph.breath doesn't know falls back to a default glyph.
            parts.Add("<text class=\"mus mk" + lit + "\"" + add + " x=\"" + svg_piece.tenth(places[placed.measure].x(sung.at + sung.duration) - 1.1 * space)
                + "\" y=\"" + svg_piece.tenth(-0.7 * space) + "\" font-size=\"" + JavaScript.JsText.number(em) + "\" text-anchor=\"middle\">"
                + (glyph.breath(sung.breath) ?? "\uE4CE") + "</text>");
        }
        // Grace notes stand left of the accidentals, one grace step apart.
        double left_of_accidentals = beyond - (columns.Max() + 1) * scale.accidental_column;
        for (int grace_at = 0; grace_at < sung.graces.Count; grace_at++)
        {
            // The last grace stands nearest the note: with two graces, the first is two grace
            // steps and the second one step left of that edge, each then moved half a space right.
            grace(parts, sung.graces[grace_at], left_of_accidentals - (sung.graces.Count - grace_at) * scale.grace_step + 0.5 * space, placed.bottom_line);
        }
        // The note's syllables, one row per verse.
        foreach (lyric_syllable word in frame.words_of(made.part, sung))
        {
            // Spoken syllables add the ph class; verse 0 sits on lyric_y, and each later verse
            // sits 1.5 spaces further.
            parts.Add("<text class=\"lyric" + (word.spoken ? " ph" : "") + "\" data-v=\"" + word.verse + "\" x=\"" + svg_piece.tenth(x)
                + "\" y=\"" + svg_piece.tenth(made.lyric_y + word.verse * 1.5 * space) + "\" font-size=\"" + scale.lyric_pixels + "\" text-anchor=\"middle\">" + svg_piece.escaped(word.text) + "</text>");
        }
        // Closes the group opened by the list's first element.
        parts.Add("</g>");
        return string.Join("", parts);
    }

    // A grace note, drawn at 0.62 of the normal size.
    private void grace(List<string> parts, grace_note written, double x, int bottom_line)
    {
        // The local head and small shadow the fields at 0.62 of their size.
        double head = this.head * 0.62;
        double small = em * 0.62;
        // Steps are turned into rows relative to bottom_line, so a step equal to bottom_line is
        // row 0.
        var lines = new List<double>(written.heads.Select((note_head found) => scale.y_of(found.step - bottom_line)));
        // The stem ends 2.4 spaces beyond the smallest y among the heads, whatever the heads'
        // position.
        double tip = lines.Min() - 2.4 * space;
        double stem_x = x + head - 0.05 * space;
        foreach (note_head one in written.heads)
        {
            int at = one.step - bottom_line;
            double y = scale.y_of(at);
            // Grace ledgers follow the same row rules as a note's, with a narrower overhang of
            // 0.25 spaces.
            for (int step = -2; step >= at; step -= 2)
            {
                parts.Add(svg_piece.line(x - head - 0.25 * space, scale.y_of(step), x + head + 0.25 * space, scale.y_of(step), "ledger"));
            }
            for (int step = 10; step <= at; step += 2)
            {
                parts.Add(svg_piece.line(x - head - 0.25 * space, scale.y_of(step), x + head + 0.25 * space, scale.y_of(step), "ledger"));
            }
            if (one.accidental != null)
            {
                // The accidental sits left of the head, its width also scaled by 0.62.
                parts.Add(svg_piece.sign(x - head - 0.15 * space - glyph.accidental_width(one.accidental) * space * 0.62, y,
                    glyph.accidental(one.accidental) ?? "", small));
            }
            // A half grace gets the half head, and every other type shares one head glyph.
            parts.Add(svg_piece.sign(x - head, y,
                written.type == "half" ? "\uE0A3" : "\uE0A4", small));
        }
        // The stem runs from 0.1 spaces short of the head with the largest y up to tip.
        parts.Add(svg_piece.line(stem_x, lines.Max() - 0.1 * space, stem_x, tip, "stem"));
        // Only eighth and 16th graces get a flag, one glyph per type, because the grace stem
        // always points the same way.
        switch (written.type)
        {
            case "eighth":
            case "16th":
                parts.Add(svg_piece.sign(stem_x - 0.04 * space, tip, written.type == "eighth" ? "\uE240" : "\uE242", small));
                break;
            default:
                break;
        }
        // The stroke runs from 0.65 spaces left of the stem, 1.55 spaces past tip, to 0.85 spaces
        // right of it, 0.5 spaces past tip.
        if (written.slash)
        {
            // One short stroke across the stem.
            parts.Add(svg_piece.line(stem_x - 0.65 * space, tip + 1.55 * space, stem_x + 0.85 * space, tip + 0.5 * space, "stem"));
        }
    }
}
