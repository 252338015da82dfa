namespace Stimmig;

using static glyph;

// One syllable, measured for hyphenation between syllables.
internal sealed record drawn_syllable(double x, double width, bool hyphen);

// Staff geometry: notes, rests, beams, stems, tuplets, hairpins, slurs, ties and hyphens.
internal static class staff_layouts {

    // The step of the staff's bottom line under this clef.
    public static int bottom_line(staff_clef clef) {
        int position = clef.sign == "F" ? 24 : clef.sign == "C" ? 28 : 32;
        return position - 2 * (clef.line - 1) + 7 * clef.octave;
    }

    // How far, in steps within an octave, the key signature shifts for this clef.
    public static int key_shift(staff_clef clef) {
        // The double modulo keeps the remainder non-negative when the bottom line is above step
        // 30. The result then lies in -3…3: a bottom line of 18 gives 5, returned as -2.
        int modulo = ((30 - bottom_line(clef)) % 7 + 7) % 7;
        return modulo <= 3 ? modulo : modulo - 7;
    }

    // Clamped to low ≤ value ≤ high.
    static double clamp(double value, double low, double high) => Math.Max(low, Math.Min(high, value));

    // One level of one note's beamings: continue, begin, end, a hook, or no
    // beam at all at that level.
    static string beam(placed_note note, string level) => note.sung.beams!.GetValueOrDefault(level) ?? "";

    // One staff's geometry for this system, in staff spaces: where every note and rest stand, the marks
    // and lyrics that hang above or below it, and how far above and below it the ink spreads.
    public static staff_layout of(engraving_frame frame, List<measure_geometry> places, system_line system, score_part part) {
        staff_scale scale = frame.scale;
        double space = scale.space;
        // Staff y grows downward from the top line, which sits at 0. Ink starts as the staff
        // itself, from 0 to four spaces.
        staff_layout made = new staff_layout(part){bottom=4 * space};
        // The notes by their events, for the slurs drawn once every measure is placed.
        Dictionary<note_event, placed_note> by_event = [];
        for (int number = system.first; number <= system.last; number++) {
            measure_geometry place = places[number];
            part_measure measure = part.measures[number];
            staff_measure drawn = new staff_measure(number);
            made.measures.Add(drawn);
            // Only a run's first measure draws the rest. Every folded measure skips its notes and
            // marks entirely.
            if (frame.runs.folded(number)) {
                // A run of empty measures is one rest across them all, set in
                // its first measure.
                if (!frame.runs.inside(number)) {
                    score_measure last = frame.score.measures[frame.runs.last[number]];
                    score_measure first = frame.score.measures[number];
                    // Both ends sit further in beside repeat signs and a final bar, so the rest
                    // clears them.
                    double left = place.inner + (first.repeat_start ? 2.6 : 1.2) * space;
                    double right = places[frame.runs.last[number]].right - (last.repeat_end ? 2.6 : last.final ? 1.9 : 1.2) * space;
                    drawn.multi = new multi_rest(frame.runs.count(number), left, right);
                    // Room above the staff for the number over the rest.
                    made.reach(-2.9 * space);
                }
                continue;
            }
            int bottom_line = staff_layouts.bottom_line(measure.clef);
            List<placed_note> in_measure = [];
            List<sequenced> sequence = [];
            for (int at = 0; at < measure.events.Count; at++) {
                note_event sung = measure.events[at];
                if (sung.rest) {
                    // A measure rest is a whole rest centred in the measure,
                    // whatever its time.
                    string type = sung.measure_rest ? "whole" : sung.type;
                    string sign = glyph.rest(type) ?? "\uE4E5";
                    double near = sung.measure_rest ? (place.inner + place.right) / 2 : place.x(sung.at);
                    // A type with no rest glyph takes the fallback sign, set at position 4.
                    drawn.rests.Add(new placed_rest(sign, near - 0.55 * space, near, scale.y_of(glyph.rest(type) != null ? rest_position(type) : 4), sung.measure_rest ? 0 : sung.dots));
                    sequence.Add(new sequenced(sung, near, null));
                    continue;
                }
                List<placed_head> heads = [];
                foreach (note_head head in sung.heads) {
                    // Position counts steps up from the bottom line: 0 is the bottom line, 4 the
                    // middle, 8 the top.
                    heads.Add(new placed_head(head, heads.Count, head.step - bottom_line, scale.y_of(head.step - bottom_line)));
                }
                placed_note note = new placed_note(sung, at, number, bottom_line, place.x(sung.at), heads);
                in_measure.Add(note);
                sequence.Add(new sequenced(sung, note.x, note));
            }
            // Beams must come before stems: they set direction and tip for beamed notes, and
            // stem() only lengthens unbeamed ones.
            beams(scale, in_measure, drawn);
            foreach (placed_note note in in_measure) {
                stem(scale, note);
                // A breath mark needs room above the staff.
                if (note.sung.breath != null) made.reach(-2.6 * space);
                made.reach(note.upper);
                made.reach(note.lower);
                foreach (lyric_syllable syllable in frame.words_of(part, note.sung)) {
                    made.lyric_lines = Math.Max(made.lyric_lines, syllable.verse + 1);
                }
                made.notes.Add(note);
                by_event[note.sung] = note;
            }
            // The tuplet numbers and brackets, once the stems are settled.
            tuplets(scale, sequence, drawn, made);
            foreach (direction_mark mark in measure.marks) {
                if (mark.kind == mark_kind.dynamic) {
                    made.dynamics.Add(new staff_sign(place.x(mark.at), mark.value ?? "", number, mark.at, mark.element));
                }
            }
            foreach (direction_mark mark in measure.marks) {
                if (mark.kind != mark_kind.entry) continue;
                made.entries.Add(new staff_sign(place.x(mark.at), mark.value ?? "", number, mark.at, mark.element));
            }
            // Words already shown as the measure's tempo or expression are
            // not repeated here.
            score_measure shown = frame.score.measures[number];
            foreach (direction_mark mark in measure.marks) {
                if (mark.kind != mark_kind.words) continue;
                // An empty or missing value is always contained, so such words are never shown.
                if (shown.tempo_text.Contains(mark.value ?? "")) continue;
                if (shown.expression_text.Contains(mark.value ?? "")) continue;
                made.words.Add(new staff_sign(place.x(mark.at), mark.value ?? "", number, mark.at, mark.element));
            }
        }
        slurs(frame, system, made, by_event);
        // A wedge is drawn in every system it runs through, cut at the
        // system's ends.
        List<wedge_span> wedges = part.wedges.Where(wedge => wedge.first_measure <= system.last && wedge.last_measure >= system.first).ToList();
        bool directed = made.dynamics.Count > 0 || wedges.Count > 0 || made.words.Count > 0;
        // One space above the higher of the top line and the highest ink.
        made.dynamics_y = Math.Min(made.top, 0) - space;
        made.lyric_y = made.bottom + 1.6 * space;
        // Entry marks stand above the staff, higher still when there are
        // dynamics, wedges or words.
        if (made.entries.Count > 0) {
            made.entry_y = Math.Min(made.top, 0) - (directed ? 3.6 : 1.1) * space;
            made.entry_pixels = (int)JavaScript.JsMath.round(space * 1.35);
            made.entry_height = 1.9 * space;
            made.reach(made.entry_y - made.entry_height - 0.3 * space);
        }
        foreach (wedge_span wedge in wedges) {
            bool start = wedge.first_measure >= system.first;
            bool end = wedge.last_measure <= system.last;
            // A wedge starting on a dynamic begins 1.7 spaces after it; otherwise it begins 0.4
            // spaces before its point.
            double from_x = start ? places[wedge.first_measure].x(wedge.first_at) + (dynamic_at(made, wedge.first_measure, wedge.first_at) ? 1.7 * space : -0.4 * space) : system.notes_start;
            double to_x = end ? places[wedge.last_measure].x(wedge.last_at) - (dynamic_at(made, wedge.last_measure, wedge.last_at) ? 1.5 * space : 0.5 * space) : system.end - 0.4 * space;
            // Every wedge is at least 1.5 spaces long.
            if (to_x - from_x < 1.5 * space) to_x = from_x + 1.5 * space;
            bool crescendo = wedge.kind == "crescendo";
            made.hairpins.Add(new hairpin(from_x, to_x, crescendo ? from_x : to_x, crescendo ? to_x : from_x, made.dynamics_y - 0.45 * space, 0.45 * space, new tapped_mark(mark_type.wedge, part.index, wedge.first_measure){element=wedge.first_element}));
        }
        ties(frame, system, made);
        hyphens(frame, made);
        // Above and below are distances from the top line. The lyric lines are 1.5 spaces apart.
        made.above = (directed ? Math.Max(-made.dynamics_y + 1.7 * space, -Math.Min(made.top, 0) + 0.5 * space) : -Math.Min(made.top, 0) + 0.5 * space);
        made.below = made.lyric_lines > 0 ? made.lyric_y + (made.lyric_lines - 1) * 1.5 * space + 0.7 * space : made.bottom + 0.5 * space;
        return made;
    }

    /// <summary>
    /// Positions are doubles, so "same place" allows a tolerance.
    /// </summary>
    static bool dynamic_at(staff_layout made, int measure, double at) => made.dynamics.Any(sign => sign.measure == measure && Math.Abs(sign.at - at) < 1e-6);

    // Every begin…end group of the first beam level, its stems turned one
    // way and its bars set: the first level across the whole group, the
    // second and third where they begin and end, and their hooks.
    static void beams(staff_scale scale, List<placed_note> in_measure, staff_measure drawn) {
        double space = scale.space;
        double head = scale.head;
        List<List<placed_note>> groups = [];
        List<placed_note>? open = null;
        foreach (placed_note note in in_measure) {
            string level = beam(note, "1");
            // A new begin drops any group left unended. Notes with no first-level beam are never
            // added to a group.
            if (level == "begin") open = [note];
            else if (open != null && level is "continue" or "end") {
                open.Add(note);
                if (level == "end") { groups.Add(open); open = null; }
            }
        }
        for (int n = 0; n < groups.Count; n++) {
            List<placed_note> group = groups[n];
            // The head farthest from the middle line turns the stems; when
            // none is, the sum of the first heads does.
            int farthest = 0;
            // The farthest head wins; on equal distance the first one found is kept.
            foreach (placed_note note in group) foreach (placed_head head_check in note.heads) if (Math.Abs(head_check.position - 4) > Math.Abs(farthest)) farthest = head_check.position - 4;
            // Heads above the middle line turn the stems down. An exact tie in the sum turns them
            // down too.
            bool below = farthest > 0 ? true : farthest < 0 ? false : group.Sum(note => note.heads[0].position - 4) >= 0;
            // Down stems stand on the head's left, up stems on its right.
            double off = below ? -head + 0.06 * space : head - 0.06 * space;
            placed_note first = group[0];
            placed_note last = group[group.Count - 1];
            double left = first.x + off;
            double width = last.x + off - left;
            // Guards the division when first and last share an x.
            double width_safe = width == 0 || double.IsNaN(width) ? 1 : width;
            // The slope follows the outer notes, at most a space either way.
            double slope = clamp(((below ? last.bottom : last.top) - (below ? first.bottom : first.top)) * 0.5, -space, space);
            // Stems lengthen with the number of beam levels, so the inner bars keep room from the
            // heads.
            double reach = (group.Any(note => beam(note, "3").Length > 0) ? 4.4 : group.Any(note => beam(note, "2").Length > 0) ? 3.7 : 3.2) * space;
            double joint = below ? double.NegativeInfinity : double.PositiveInfinity;
            foreach (placed_note note in group) {
                double extreme = below ? note.bottom : note.top;
                double place_of_bar = (below ? extreme + reach : extreme - reach) - slope * (note.x + off - left) / width_safe;
                // The highest (or lowest) line that still gives every stem its full reach.
                joint = below ? Math.Max(joint, place_of_bar) : Math.Min(joint, place_of_bar);
            }
            // The bars thicken half a space toward the heads.
            double grow = 0.5 * space * (below ? -1 : 1);
            foreach (placed_note note in group) {
                note.down = below;
                note.beamed = true;
                note.group = n;
                note.tip = joint + slope * (note.x + off - left) / width_safe;
            }
            // The bar overhangs the outer stems slightly on both sides.
            double from = left - 0.06 * space;
            double into = last.x + off + 0.06 * space;
            drawn.beams.Add(new beam_bar(from, joint + slope * (from - left) / width_safe, into, joint + slope * (into - left) / width_safe, grow));
            // The second and third levels, three quarters of a space apart,
            // from their own begin and end, and their hooks.
            for (int level = 2; level <= 3; level++) {
                // Level 2 sits 0.75 spaces toward the heads, level 3 1.5 spaces.
                double level_offset = (level - 1) * 0.75 * space * (below ? -1 : 1);
                placed_note? begun = null;
                foreach (placed_note note in group) {
                    string value = beam(note, $"{level}");
                    double x_from = double.NaN;
                    if (value == "begin") { begun = note; continue; }
                    // An end with no begin draws nothing, and neither does a begin never ended.
                    if (value == "end" && begun != null) { x_from = begun.x + off - 0.06 * space; into = note.x + off + 0.06 * space; begun = null; }
                    else if (value == "forward hook") { x_from = note.x + off; into = note.x + off + 1.1 * space; }
                    else if (value == "backward hook") { x_from = note.x + off - 1.1 * space; into = note.x + off; }
                    if (!double.IsNaN(x_from)) drawn.beams.Add(new beam_bar(x_from, joint + slope * (x_from - left) / width_safe + level_offset, into, joint + slope * (into - left) / width_safe + level_offset, grow));
                }
            }
        }
    }

    // One note's stem, the heads of its seconds set aside, and the room its
    // marks take above and below.
    static void stem(staff_scale scale, placed_note note) {
        double space = scale.space;
        // An unbeamed stem is three and a half spaces long, longer for 16ths
        // and 32nds, reaching at least the middle line; a whole note has none.
        if (!note.beamed) {
            double length = (note.sung.type == "32nd" ? 4.6 : note.sung.type == "16th" ? 3.9 : 3.5) * space;
            // Stems always reach at least the middle line, which is two spaces down.
            note.tip = note.down ? Math.Max(note.bottom + length, 2 * space) : Math.Min(note.top - length, 2 * space);
        }
        note.stemmed = note.sung.type != "whole";
        // A whole note's tip sits on its head, so it adds no reach.
        if (!note.stemmed) note.tip = note.down ? note.bottom : note.top;
        note.stem_x = note.x + (note.down ? -scale.head + 0.06 * space : scale.head - 0.06 * space);
        List<placed_head> heads = note.down ? [.. note.heads.AsEnumerable().Reverse()] : note.heads;
        for (int at = 1; at < heads.Count; at++) {
            // Of two heads a step apart, the second moves across the stem unless the first already
            // has. Positions 3, 4 and 5 move only 4.
            if (Math.Abs(heads[at].position - heads[at - 1].position) == 1 && heads[at - 1].shift == 0) heads[at].shift = (note.down ? -1 : 1) * (2 * scale.head - 0.12 * space);
        }
        // Reach runs 0.7 spaces past the heads, or to the stem tip if that goes further.
        note.upper = Math.Min(note.top - 0.7 * space, note.tip);
        note.lower = Math.Max(note.bottom + 0.7 * space, note.tip);
        if (note.sung.accent) {
            note.accent_y = Math.Min(note.upper, 0) - 0.5 * space;
            note.upper = note.accent_y - 0.9 * space;
        }
        // The fermata is placed after the accent, so it stands above it.
        if (note.sung.fermata) {
            note.fermata_y = Math.Min(note.upper, 0) - 0.5 * space;
            note.upper = note.fermata_y - 1.5 * space;
        }
        // Grace notes need room above their last heads.
        if (note.sung.graces.Count > 0) note.upper = Math.Min(note.upper, note.sung.graces.Min(grace => scale.y_of(grace.heads[^1].step - note.bottom_line)) - 2.6 * space);
    }

    // Number every tuplet from its start to its stop, bracketed where its
    // notes are not one beamed group, above the group when its first stem
    // goes up and below it otherwise.
    static void tuplets(staff_scale scale, List<sequenced> sequence, staff_measure drawn, staff_layout made) {
        double space = scale.space;
        open_tuplet? open = null;
        foreach (sequenced item in sequence) {
            // A start of 0 or none opens nothing. A new start discards a tuplet left unstopped.
            if (item.sung.tuplet != null && item.sung.tuplet.start.HasValue && item.sung.tuplet.start.Value != 0) open = new open_tuplet(item.sung.tuplet.start!.Value, []);
            open?.items.Add(item);
            if (item.sung.tuplet == null || !item.sung.tuplet.stop || open == null) continue;
            var notes = open.items.Where(found => found.note != null).Select(found => found.note!).ToList();
            // An up first stem, or a tuplet of rests only, puts the sign above the highest mark,
            // no lower than the top line. Otherwise it goes below the lowest mark, no higher than
            // the bottom line.
            bool above = notes.Count > 0 ? !notes[0].down : true;
            // The bracket is left out only when every item is a note of one beamed group.
            bool unbroken = notes.Count == open.items.Count && notes.All(note => note.beamed && note.group == notes[0].group);
            double left = open.items[0].x - scale.head;
            double right = open.items[open.items.Count - 1].x + scale.head;
            double extreme = above ? 0.0 : 4.0 * space;
            foreach (placed_note note in notes) extreme = above ? Math.Min(extreme, note.upper) : Math.Max(extreme, note.lower);
            double place = extreme + (above ? -0.7 : 0.7) * space;
            int pixels = (int)JavaScript.JsMath.round(space * 1.25);
            drawn.tuplets.Add(new tuplet_sign(open.number, !unbroken, left, right, (left + right) / 2, place, (above ? 0.5 : -0.5) * space, 0.9 * space, pixels));
            made.reach(place - pixels * 0.6);
            made.reach(place + pixels * 0.6);
            open = null;
        }
    }

    // The measure and the place within it of one event of the part.
    static (int, int) place_of(score_part part, note_event sung) {
        for (int at = 0; at < part.measures.Count; at++) {
            int found = part.measures[at].events.IndexOf(sung);
            if (found >= 0) return (at, found);
        }
        // An event found in no measure reads as the first event of measure 0.
        return (0, 0);
    }

    // Every slur with an end on this staff in this system, an end outside
    // it running to the system's edge. Above the notes it runs off their
    // stems, below them off their heads.
    static void slurs(engraving_frame frame, system_line system, staff_layout made, Dictionary<note_event, placed_note> by_event) {
        double space = frame.scale.space;
        foreach (slur_span slur in made.part.slurs) {
            placed_note? first_note = by_event.GetValueOrDefault(slur.first);
            placed_note? last_note = by_event.GetValueOrDefault(slur.last);
            // Slurs with neither end on this staff in this system are skipped.
            if (first_note == null && last_note == null) continue;
            // The slur runs above if either end's stem goes down.
            bool above = (first_note ?? last_note)!.down || (last_note ?? first_note)!.down;
            double end_x(placed_note note, int side) {
                if (!above || note.down) return note.x + side * 0.2 * space;
                if (!note.stemmed) return note.x;
                return note.stem_x;
            }
            double end_y(placed_note note) {
                if (!above) return note.bottom + 0.9 * space;
                if (!note.down) return note.upper - 0.4 * space;
                return note.top - 0.9 * space;
            }
            // A missing end takes the other end's height.
            double from_x = first_note != null ? end_x(first_note, 1) : system.notes_start - 0.5 * space;
            double from_y = first_note != null ? end_y(first_note) : end_y(last_note!);
            double to_x = last_note != null ? end_x(last_note, -1) : system.end - 2;
            double to_y = last_note != null ? end_y(last_note) : end_y(first_note!);
            double width = Math.Max(to_x - from_x, space);
            // The arc height is a tenth of the width, within 0.9…2.4 spaces. A width of 12 spaces
            // gives 1.2 spaces.
            double reach = clamp(width * 0.1, 0.9 * space, 2.4 * space);
            double crest = above ? Math.Min(from_y, to_y) - reach * 0.75 : Math.Max(from_y, to_y) + reach * 0.75;
            // The arc clears the notes lying under its span.
            foreach (placed_note note in made.notes) {
                // Notes within one unit of either end don't count.
                if (note.x <= from_x + 1 || note.x >= to_x - 1) continue;
                crest = above ? Math.Min(crest, note.upper - 0.6 * space) : Math.Max(crest, note.lower + 0.6 * space);
            }
            var (noted_first, first_at) = place_of(made.part, slur.first);
            var (noted_last, last_at) = place_of(made.part, slur.last);
            made.slurs.Add(new slur_arc(from_x, from_y, to_x, to_y, width, (crest - (from_y + to_y) / 8) / 0.75, new tapped_mark(mark_type.slur, made.part.index, noted_first){key=$"slur:{made.part.index}:{noted_first}:{first_at}:{noted_last}:{last_at}"}));
            made.reach(crest + (above ? -0.3 : 0.3) * space);
        }
    }

    // A tie starts over a head that declares one of its ends and stops over
    // the next head that declares the other, or running off the end of the
    // system if its second note starts the next one down.
    static void ties(engraving_frame frame, system_line system, staff_layout made) {
        double space = frame.scale.space;
        double head = frame.scale.head;
        for (int at = 0; at < made.notes.Count; at++) {
            placed_note note = made.notes[at];
            placed_note? next = at + 1 < made.notes.Count ? made.notes[at + 1] : null;
            foreach (placed_head found in note.heads) {
                // A single head curves away from its stem. In a chord, heads from the middle of
                // the list onward curve one way: with three heads, only index 2.
                bool below = note.heads.Count > 1 ? found.index >= note.heads.Count / 2.0 : note.down;
                // A head starting a tie ends it at the matching head of the
                // note that follows, else off the end of the system.
                if (found.head.tie_start) {
                    // The match is the same pitch, declaring a stop, on the very next note of this
                    // staff in the system.
                    placed_head? match = next?.heads.FirstOrDefault(other => other.head.tie_stop && other.head.midi == found.head.midi);
                    made.ties.Add(new tie_arc(note.x + found.shift + head + 1, match != null ? next!.x + match.shift - head - 1 : system.end - 2, found.y, below ? -1 : 1, new tapped_mark(mark_type.tie, made.part.index, note.measure){key=$"tie:{made.part.index}:{note.measure}:{note.place}:{found.index}"}));
                }
                // A tie stopping on the system's first note, its other end
                // before this system, is drawn in from the system's start.
                if (at == 0 && found.head.tie_stop && note.measure == system.first && system.first > 0 && note.sung.at == 0) made.ties.Add(new tie_arc(system.notes_start - 0.5 * space, note.x - head - 1, found.y, below ? -1 : 1, null));
            }
        }
    }

    // A hyphen after every syllable that begins or continues a word, centred
    // in the gap before the next syllable of its verse, or after the last
    // syllable of the system; left out where the gap is too narrow.
    static void hyphens(engraving_frame frame, staff_layout made) {
        double space = frame.scale.space;
        for (int verse = 0; verse < made.lyric_lines; verse++) {
            List<drawn_syllable> syllables = [];
            // Syllables in note order; only begin and middle syllables want a hyphen after them.
            foreach (placed_note note in made.notes) foreach (lyric_syllable syllable in frame.words_of(made.part, note.sung)) if (syllable.verse == verse) syllables.Add(new drawn_syllable(note.x, frame.lyric_width(syllable.text), syllable.syllabic is "begin" or "middle"));
            for (int at = 0; at < syllables.Count; at++) {
                if (!syllables[at].hyphen) continue;
                double left = syllables[at].x + syllables[at].width / 2;
                // After the last syllable, the hyphen falls within 1.5 spaces.
                double right = at + 1 < syllables.Count ? syllables[at + 1].x - syllables[at + 1].width / 2 : left + 1.5 * space;
                // Gaps of half a space or less get no hyphen.
                if (right - left <= 0.5 * space) continue;
                made.hyphens.Add(new lyric_hyphen((left + right) / 2, verse));
            }
        }
    }
}
