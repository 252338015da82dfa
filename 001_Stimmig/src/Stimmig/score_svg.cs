using System;
using System.Collections.Generic;
using System.Linq;

namespace Stimmig
{
    /**
     * The score drawn from its data alone: staff lines with measure numbers, clefs, key and time signatures,
     * slurs and ties, markings.  The same engraving that draws here also tells the program where every measure
     * is, which is all the pointing, looping and the score position need.
     */
    static class score_svg
    {
        // The circular-arrow icon for looping a line, given the icon's own 24 px; the line tool shrinks it.
        const string loop_icon = "M5 11a7 7 0 0 1 12-4.2L19 9M19 4.500V9h-4.500M19 13a7 7 0 0 1-12 4.2L5 15M5 19.500V15h4.500";

        // One of the score's round controls: a filled circle with a sign in it and a tooltip.
        static string button(string attributes, double x, double y, string drawing, string title)
        {
            // The title is inserted as given, so callers pass text already escaped.
            return "<g class=\"pbtn\"" + attributes + "><circle cx=\"" + svg_piece.tenth(x) +
                "\" cy=\"" + svg_piece.tenth(y) + "\" r=\"8.5\"/><path d=\"" + drawing + "\"/><title>" + title +
                "</title></g>";
        }

        /// <summary>
        /// Builds the whole score as one SVG string. Later pieces paint over earlier ones, so the
        /// order of the sections below is the stacking order: click boxes at the bottom, then line
        /// tools, marks, staves and part tools, then loop markers, then the playhead on top.
        /// </summary>
        public static engraving write(engraving_frame frame, List<system_line> systems, List<measure_geometry> places, int height)
        {
            staff_scale scale = frame.scale;
            double space = scale.space;
            engrave_options options = frame.options;
            double label_width = frame.label_width;
            staff_writer writer = new staff_writer(frame, places);
            // Every staff is engraved up front, one list per system and one string per staff in
            // system order, so rows[line][slot] below lines up with systems[line].staves[slot].
            List<List<string>> rows = systems.Select(delegate(system_line system) {
                return system.staves.Select(delegate(staff_layout staff) {
                    return writer.staff(system, staff);
                }).ToList();
            }).ToList();

            // Width and height match the viewBox, so one user unit is one pixel and every
            // coordinate below is in pixels.
            List<string> pieces = new List<string> {"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"" + frame.width +
                "\" height=\"" + height + "\" viewBox=\"0 0 " + frame.width + " " + height + "\" role=\"img\" aria-label=\"" +
                "Noten" + "\">"};

            // Clicking a measure starts it playing: big transparent boxes spread over the whole width of the score, so there are no
            // dead places where nothing plays.  Measures inside the loop are marked, each measure keeps its own box.
            foreach (system_line system in systems)
            {
                for (int measure = system.first; measure <= system.last; measure++)
                {
                    // A measure inside a run gets no box of its own. The box of the run's opening
                    // measure reaches to places[last].right, so one box covers the whole run. For
                    // example, measure index 4 with runs.last[4] = 6 gets the tooltip for bars 5
                    // to 7.
                    if (frame.runs.inside(measure)) continue;
                    measure_geometry geometry = places[measure];
                    int last = frame.runs.last[measure];
                    // The first measure of a line starts its box at the label column's edge, so
                    // the gap between labels and the first barline also plays.
                    double start = measure == system.first ? label_width : geometry.left;
                    // Only the opening measure of a run is tested against the inclusive loop
                    // range.
                    bool inside = options.loop != null && measure >= options.loop.first && measure <= options.loop.last;
                    pieces.Add("<rect class=\"hit" + (inside ? " inloop" : "") + "\" data-m=\"" + measure +
                        "\" x=\"" + svg_piece.tenth(start) +
                        "\" y=\"" + svg_piece.tenth(system.number_y - space) + "\" width=\"" + svg_piece.tenth(places[last].right - start) +
                        "\" height=\"" + svg_piece.tenth(system.bottom - system.number_y + space) + "\"><title>" + (last == measure ? engraved_words.bar(measure + 1) : engraved_words.bars(measure + 1, last + 1)) + "</title></rect>");
                }
            }
            // Line tools, part tools and loop markers are all left out whenever options.range is
            // set.
            if (options.line_tools && options.range == null)
            {
                // One loop control for a whole line of the score: it covers every staff of its line, in the label column.
                for (int line = 0; line < systems.Count; line++)
                {
                    // The icon is centred in the label column but never closer than 10 px to the
                    // left edge, so the 9 px circle is not cut off. A 40 px column gives x = 20, a
                    // 12 px column gives x = 10.
                    double icon_x = Math.Max(10, label_width / 2.0);
                    double icon_y = systems[line].number_y - 0.35 * space;
                    pieces.Add("<g class=\"linetool\" data-loopline=\"" + line + "\"><rect x=\"0\" y=\"" + svg_piece.tenth(systems[line].number_y - space) +
                        "\" width=\"" + svg_piece.tenth(label_width) + "\" height=\"" + svg_piece.tenth(systems[line].bottom - systems[line].number_y + space) + "\"/>");
                    // The 24 px icon scaled by .6 is 14.4 px wide, so shifting it by half of that,
                    // 7.2, centres it on the circle.
                    pieces.Add("<circle cx=\"" + svg_piece.tenth(icon_x) + "\" cy=\"" + svg_piece.tenth(icon_y) + "\" r=\"9\"/><path transform=\"translate(" +
                        svg_piece.tenth(icon_x - 7.2) + " " + svg_piece.tenth(icon_y - 7.2) + ") scale(.6)\" d=\"" + loop_icon +
                        "\"/><title>" + "Diese Zeile in der Schleife wiederholen" + "</title></g>");
                }
            }
            for (int line = 0; line < systems.Count; line++)
            {
                system_line system = systems[line];
                pieces.Add(svg_piece.line(label_width, system.line_top, label_width, system.line_bottom, "barline"));
                for (int measure = system.first; measure <= system.last; measure++)
                {
                    measure_geometry geometry = places[measure];
                    score_measure data = frame.score.measures[measure];
                    // A measure inside a run gets no number of its own.
                    if (!frame.runs.inside(measure))
                        pieces.Add(svg_piece.label(measure == system.first ? label_width + 2 : geometry.left + 0.30 * space,
                            system.number_y, $"{measure + 1}", "barnum", (int)JavaScript.JsMath.round(space * 1.05), "start"));
                    // Marks above the first staff share one baseline 1.5 spaces below the system
                    // top. Section box, segno, coda and words are placed left to right, each
                    // moving at past itself so they do not overlap.
                    double y = system.top + 1.5 * space;
                    int words_size = (int)JavaScript.JsMath.round(space * 1.4);
                    double at = measure == system.first ? label_width + 2 : geometry.inner;
                    if (data.section != null)
                    {
                        // The section box is at least 1.9 spaces wide even for a very short name.
                        // Its 1.9-space height starting 1.42 spaces above the baseline keeps the
                        // text inside it.
                        double width = Math.Max(1.9 * space, frame.measurer.width(data.section, words_size, true) + 0.9 * space);
                        pieces.Add("<g class=\"section\"><rect x=\"" + svg_piece.tenth(at) + "\" y=\"" + svg_piece.tenth(y - 1.42 * space) +
                            "\" width=\"" + svg_piece.tenth(width) + "\" height=\"" + svg_piece.tenth(1.9 * space) +
                            "\" rx=\"" + svg_piece.tenth(0.2 * space) + "\"/>");
                        pieces.Add("<text x=\"" + svg_piece.tenth(at + width / 2) + "\" y=\"" + svg_piece.tenth(y) +
                            "\" font-size=\"" + words_size + "\" text-anchor=\"middle\">" + svg_piece.escaped(data.section) + "</text></g>");
                        at += width + 0.7 * space;
                    }
                    if (data.segno)
                    {
                        pieces.Add(svg_piece.sign(at, y + 0.1 * space, glyph.segno, scale.em * 0.62, "jumpsign", ""));
                        at += 2.2 * space;
                    }
                    if (data.coda)
                    {
                        pieces.Add(svg_piece.sign(at, y + 0.1 * space, glyph.coda, scale.em * 0.62, "jumpsign", ""));
                        at += 2.4 * space;
                    }
                    if (data.tempo_text.Length > 0 || data.expression_text.Length > 0)
                    {
                        pieces.Add(svg_piece.words(at, y, data.tempo_text, data.expression_text, words_size));
                    }
                    if (data.jump_words.Length > 0)
                    {
                        // Jump words are right-aligned to the measure's end and do not use at.
                        pieces.Add(svg_piece.label(geometry.right - 1.1 * space, y, data.jump_words, "jump", (int)JavaScript.JsMath.round(space * 1.3), "end"));
                    }
                    // Above the staff are the chords, then the brackets over the top.
                    foreach (chord_symbol symbol in data.chords)
                    {
                        pieces.Add(svg_piece.label(geometry.x(symbol.at) - 0.6 * space, system.chord_y, symbol.name, "chordsym", (int)JavaScript.JsMath.round(space * 1.5), "start"));
                    }
                    if (data.volta != null)
                    {
                        // The start is inset 2 px only where the volta begins, so its hook stands
                        // clear of the barline. A non-empty last shortens the line by 3 px, but
                        // only "stop" draws a closing hook.
                        double start = (measure == system.first ? label_width : geometry.left) + (data.volta.first ? 2 : 0);
                        double stop = geometry.right - ((data.volta.last != null && data.volta.last.Length > 0) ? 3 : 0);
                        pieces.Add(svg_piece.line(start, system.volta_y, stop, system.volta_y, "volta"));
                        if (data.volta.first)
                        {
                            pieces.Add(svg_piece.line(start, system.volta_y, start, system.volta_y + 1.3 * space, "volta"));
                            // The numbers are joined with a final point, e.g. [1, 2] gives "1,
                            // 2.".
                            pieces.Add(svg_piece.label(start + 0.5 * space, system.volta_y + 1.25 * space,
                                string.Join(", ", data.volta.numbers) + ".", "voltanum", (int)JavaScript.JsMath.round(space * 1.15), "start"));
                        }
                        if (data.volta.last == "stop") pieces.Add(svg_piece.line(stop, system.volta_y, stop, system.volta_y + 1.3 * space, "volta"));
                    }
                }
                for (int slot = 0; slot < system.staves.Count; slot++)
                {
                    staff_layout staff = system.staves[slot];
                    score_part part = staff.part;
                    // The player's own part gets a band behind it when the score has several parts.
                    if (frame.parts.Count > 1 && part.index == options.mine)
                        pieces.Add("<rect class=\"mine-band pc" + (part.index % 6) + "\" x=\"0\" y=\"" + svg_piece.tenth(staff.y - staff.above) +
                            "\" width=\"" + frame.width + "\" height=\"" + svg_piece.tenth(staff.above + staff.below) + "\" rx=\"6\"/>");
                    // Part colours cycle through six classes by part index, so parts 0 and 6 share
                    // a colour.
                    pieces.Add("<g class=\"staff pc" + (part.index % 6) + " " + (part.index == options.mine ? "mine" : "other") +
                        (options.silent.Contains(part.index) ? " silent" : "") + "\" transform=\"translate(0 " + svg_piece.tenth(staff.y) + ")\">");
                    // The label sits inside the translated group, so its y is measured from the
                    // staff's own origin, as are the engraved rows.
                    if (!options.no_label) pieces.Add(svg_piece.label(label_width - 0.7 * space, 2 * space + scale.label_pixels * 0.36,
                        part.abbreviation, "plabel", scale.label_pixels, "end"));
                    pieces.Add(rows[line][slot]);
                    pieces.Add("</g>");
                    // Every part has its own controls: edit it, move it up or down, add a part below it.
                    if (options.part_tools && options.range == null)
                    {
                        double button_x = Math.Max(9, label_width / 2);
                        string name = svg_piece.escaped(part.name);
                        // The part tools sit outside the staff group and so add staff.y
                        // themselves.
                        pieces.Add("<g class=\"partools\"><rect x=\"0\" y=\"" + svg_piece.tenth(staff.y - staff.above) + "\" width=\"" + svg_piece.tenth(label_width + space) + "\" height=\"" + svg_piece.tenth(staff.above + staff.below) + "\"/>");
                        // The attribute text is written straight after the class attribute, so it
                        // must begin with a space.
                        pieces.Add(button(" data-editpart=\"" + part.index + "\"", button_x, staff.y + 2 * space, "M" + svg_piece.tenth(button_x - 4.5) + "," + svg_piece.tenth(staff.y + 2 * space + 4.5) + " l1,-3.2 l5.6,-5.6 l2.2,2.2 l-5.6,5.6 z", engraved_words.edit_part(name)));
                        // Up is offered only below the first part and down only above the last,
                        // counted over frame.score.parts rather than frame.parts.
                        if (part.index > 0) pieces.Add(button(" data-part=\"" + part.index + "\" data-move=\"-1\"", button_x, staff.y - 0.2 * space, "M" + svg_piece.tenth(button_x - 4) + "," + svg_piece.tenth(staff.y - 0.2 * space + 2) + " l4,-4.5 l4,4.5", engraved_words.move_up(name)));
                        if (part.index < frame.score.parts.Count - 1) pieces.Add(button(" data-part=\"" + part.index + "\" data-move=\"1\"", button_x, staff.y + 4.2 * space, "M" + svg_piece.tenth(button_x - 4) + "," + svg_piece.tenth(staff.y + 4.2 * space - 2) + " l4,4.5 l4,-4.5", engraved_words.move_down(name)));
                        // The add button sits 20 px below the move-down button.
                        pieces.Add(button(" data-after=\"" + part.index + "\"", button_x, staff.y + 4.2 * space + 20, "M" + svg_piece.tenth(button_x - 4.5) + "," + svg_piece.tenth(staff.y + 4.2 * space + 20) + " h9 M" + svg_piece.tenth(button_x) + "," + svg_piece.tenth(staff.y + 4.2 * space + 20 - 4.5) + " v9", engraved_words.add_below(name)));
                        pieces.Add("</g>");
                    }
                    // The player's cursor stands at their part, on the system the measure played is on, so the score says where playing is.
                    staff_place cursor = options.cursor;
                    // The cursor is drawn only on its own part's staff and only on the system
                    // holding its measure. It runs from 1.5 spaces above the staff origin to 5.5
                    // below.
                    if (cursor != null && cursor.part == part.index && cursor.measure >= system.first && cursor.measure <= system.last)
                    {
                        double x = places[cursor.measure].x(cursor.at);
                        pieces.Add(svg_piece.line(x, staff.y - 1.5 * space, x, staff.y + 5.5 * space, "cursor"));
                    }
                }
            }
            // The loop markers go on top of everything, since each is a handle to drag, and a barline must not cover one
            if (options.loop_marks && options.range == null)
            {
                measure_range loop = options.loop;
                // A loop outside the measures, or one whose ends have null geometry, draws no
                // markers rather than failing.
                if (loop != null && loop.first >= 0 && loop.last < places.Count)
                {
                    measure_geometry start = places[loop.first];
                    measure_geometry stop = places[loop.last];
                    if (start != null && stop != null)
                    {
                        // A loop starting a line puts its mark just right of the label column
                        // instead of on the measure's left edge.
                        pieces.Add(loop_mark(space, "from", systems[start.system], loop.first == systems[start.system].first ? label_width + 1 : start.left));
                        pieces.Add(loop_mark(space, "to", systems[stop.system], stop.right));
                    }
                }
            }
            // One line standing over the measure being played; the position updates it in place rather than drawing a new one
            pieces.Add("<rect class=\"playhead\" width=\"3\" rx=\"1.5\" x=\"0\" y=\"0\" height=\"0\"/>");
            pieces.Add("</svg>");
            // The engraving keeps the same systems and places that the drawing used, so hit tests
            // and positions match what is shown.
            return new engraving(string.Join("", pieces), frame.width, height, scale, systems, places, writer.marks, frame.runs);
        }

        // The loop's end mark, a handle to drag with its name in the tooltip.
        static string loop_mark(double space, string which, system_line system, double x)
        {
            double top = system.number_y - 1.1 * space;
            // The grab area is 22 px wide, centred on x, and reaches 6 px above the line. The
            // triangle is 11 px wide with its tip halfway down its 15 px: it points right for
            // "from" and left for "to".
            return "<g class=\"loopmark\" data-loop=\"" + which + "\"><rect class=\"grab\" x=\"" + svg_piece.tenth(x - 11) +
                "\" y=\"" + svg_piece.tenth(top - 6) + "\" width=\"22\" height=\"" + svg_piece.tenth(system.bottom - top + 6) + "\"/>" +
                "<line x1=\"" + svg_piece.tenth(x) + "\" y1=\"" + svg_piece.tenth(top) + "\" x2=\"" + svg_piece.tenth(x) + "\" y2=\"" + svg_piece.tenth(system.bottom) + "\"/>" +
                "<path d=\"M" + svg_piece.tenth(x) + "," + svg_piece.tenth(top - 5) + " v15 l" + (which == "from" ? 11 : -11) + ",-7.500 z\"/>" +
                "<title>" + (which == "from" ? "Anfang der Schleife: an einen anderen Takt ziehen" : "Ende der Schleife: an einen anderen Takt ziehen") + "</title></g>";
        }
    }
}
