using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using JavaScript;

namespace Stimmig {
    // The choice of one clef: its sign, its staff line and its octave shift.
    sealed record clef_choice(string sign, int line, int octave);
    /*
     * Stimmen hinzufügen, verschieben, umbenennen und entfernen.
     */
    static class part_edits {
        // What a wrong answer says.
        private const string incomplete_list = "Die Stimmenliste der Datei ist unvollständig.";
        private const string no_such_part = "Diese Stimme gibt es nicht.";
        private const string name_missing = "Bitte einen Namen für die Stimme eingeben.";
        public const string pick_clef = "Bitte einen Schlüssel wählen.";
        // The kinds of clef an edit can choose between, null for an unknown name. C 3 and C 4 are the alto and tenor clef.
        public static clef_choice clef(string name) => name switch {
            "treble" => new clef_choice("G", 2, 0),
            "tenor" => new clef_choice("G", 2, -1),
            "bass" => new clef_choice("F", 4, 0),
            "alto" => new clef_choice("C", 3, 0),
            "ctenor" => new clef_choice("C", 4, 0),
            _ => null
        };
        // What the choice is written as.
        public static xml_element clef_element(clef_choice to) {
            xml_element element = xml.element("clef", "");
            element.append(xml.element("sign", to.sign));
            element.append(xml.element("line", $"{to.line}"));
            // The octave shift is only written when it is not 0, so only the lower G clef carries
            // one (-1).
            if (to.octave != 0) element.append(xml.element("clef-octave-change", $"{to.octave}"));
            return element;
        }
        // The parts of the score list.
        private static List<xml_element> entries(music_score score) => score.document.root.query_all("part-list > score-part");
        // The list entry of a part.
        private static xml_element entry_of(music_score score, score_part part) => part == null ? null : entries(score).Find(entry => entry.attribute("id") == part.element.attribute("id"));
        // The part of an index into the score's parts, null when there is none.
        private static score_part part_at(music_score score, int index) => index >= 0 && index < score.parts.Count ? score.parts[index] : null;
        // The name shown for a part and its short form; without a short form the name's first letter is used.
        private static void name_entry(xml_element entry, string name, string abbreviation) {
            // The display elements are removed so they cannot go on showing the old name over the
            // new one.
            foreach (string display in new[] { "part-name-display", "part-abbreviation-display" }) entry.child(display)?.remove();
            xml_element part_name = entry.child("part-name");
            if (part_name == null) { part_name = xml.element("part-name", ""); entry.prepend(part_name); }
            part_name.text = name;
            xml_element short_name = entry.child("part-abbreviation");
            // A new abbreviation goes right after the part name, the place it takes in a score
            // part.
            if (short_name == null) { short_name = xml.element("part-abbreviation", ""); part_name.after(short_name); }
            // With no abbreviation given, "Violine" becomes "V".
            short_name.text = loose.trimmed(abbreviation.Length > 0 ? abbreviation : name.Length > 0 ? name[..1] : "");
        }
        // A new part after the given one, with its own name and clef. It copies the bars of the part beside it - their numbers, divisions, keys, times and barlines - and fills each bar with a whole bar's rest.
        public static edit_outcome add_part(music_score score, int after, string input, string abbreviation, string clef_name) {
            score_part beside = part_at(score, after);
            string name = loose.trimmed(input);
            if (beside == null) return edit_outcome.failed("Bitte zuerst eine Notenzeile wählen.");
            if (name.Length == 0) return edit_outcome.failed(part_edits.name_missing);
            clef_choice clef = part_edits.clef(clef_name);
            if (clef == null) return edit_outcome.failed(part_edits.pick_clef);
            List<string> taken = entries(score).Select(entry => entry.attribute("id") ?? "").Distinct().ToList();
            // Counting starts past the number of entries and steps up to the first free id; with
            // P1, P2 and P4 taken, P4 is tried first and P5 is given.
            int number = taken.Count + 1;
            while (taken.Contains($"P{number}")) number++;
            string id = $"P{number}";
            string old_id = beside.element.attribute("id");
            xml_element entry = entry_of(score, beside);
            // This fails before anything has been added to the document.
            if (entry == null) return edit_outcome.failed(part_edits.incomplete_list);
            xml_element list_entry = entry.copy();
            list_entry.set_attribute("id", id);
            // What belongs to the part's id, like its sound, is pointed at the new part too.
            foreach (xml_element found in list_entry.query_all("[id]")) {
                string value = found.attribute("id");
                int where = old_id != null ? value.IndexOf(old_id, System.StringComparison.Ordinal) : -1;
                // Only the first occurrence is replaced, so with P1 becoming P5 an instrument id
                // "P1-I1" becomes "P5-I1".
                if (where >= 0) found.set_attribute("id", value[..where] + id + value[(where + old_id.Length)..]);
            }
            name_entry(list_entry, name, abbreviation);
            entry.after(list_entry);
            xml_element part = xml.element("part", "");
            part.set_attribute("id", id);
            for (int m = 0; m < beside.measures.Count; m++) {
                xml_element bar = beside.measures[m].element;
                xml_element copy = xml.element("measure", "");
                // A bar without a number is numbered by its place, counted from 1.
                copy.set_attribute("number", bar.attribute("number") ?? $"{m + 1}");
                string implicit_bar = bar.attribute("implicit");
                if (implicit_bar != null) copy.set_attribute("implicit", implicit_bar);
                // Of the bar's attributes only divisions, key and time are copied.
                foreach (xml_element item in bar.children("attributes")) {
                    xml_element fields = item.copy();
                    foreach (xml_element inside in fields.elements)
                        if (inside.name != "divisions" && inside.name != "key" && inside.name != "time") inside.remove();
                    // An attributes element left empty after the filtering is not copied.
                    if (fields.first_element != null) copy.append(fields);
                }
                // The clef is written at the beginning of the staff's first bar.
                if (m == 0) {
                    xml_element attributes = copy.child("attributes");
                    if (attributes == null) { attributes = xml.element("attributes", ""); copy.append(attributes); }
                    // The clef is appended after divisions, key and time, which is the order an
                    // attributes element keeps.
                    attributes.append(part_edits.clef_element(clef));
                }
                // The bar's barlines are copied, left ones before the rest and the others after it.
                List<xml_element> lines = bar.children("barline").Select(line => line.copy()).ToList();
                // Left barlines go in before the rest; the others follow it further down.
                foreach (xml_element line in lines) if (line.attribute("location") == "left") copy.append(line);
                // One whole bar's rest in voice 1.
                xml_element note = xml.element("note", "");
                xml_element rest = xml.element("rest", "");
                rest.set_attribute("measure", "yes");
                note.append(rest);
                // The rest fills the whole bar in the neighbouring part's divisions: a duration of
                // 3 with divisions 4 gives 12.
                note.append(xml.element("duration", JsText.number(JsMath.round(score.measures[m].duration * note_writing.divisions_at(beside, m)))));
                note.append(xml.element("voice", "1"));
                copy.append(note);
                foreach (xml_element line in lines) if (line.attribute("location") != "left") copy.append(line);
                part.append(copy);
            }
            // The part goes right after its neighbour, matching where its list entry was put.
            beside.element.after(part);
            return edit_outcome.made(null, "Stimme «" + name + "» hinzugefügt.");
        }
        // What sets a tempo in a bar, a direction with tempo words or a mark, or the speed used for playing it back.
        private static bool sets_tempo(xml_element inside) => inside.name == "direction" && tempo_words.said_by(inside) || (inside.name == "sound" && loose.number(inside.attribute("tempo")) > 0);
        // How many units come before an element in the bar; a backup goes back, grace and chord notes don't count.
        private static double units_before(xml_element bar, xml_element element) {
            double units = 0;
            foreach (xml_element inside in bar.elements) {
                if (inside == element) break;
                // && binds tighter than ||, so forwards always count while notes count only when
                // they are neither grace nor chord notes; a chord note shares the time of the note
                // before it.
                if (inside.name == "note" && inside.child("grace") == null && inside.child("chord") == null || inside.name == "forward") units += note_writing.number_of(inside, "duration", 0);
                else if (inside.name == "backup") units = Math.Max(0, units - note_writing.number_of(inside, "duration", 0));
            }
            // A backup never takes the count below 0.
            return units;
        }
        // Hands a part's key and time signatures, barlines and tempo over to another part where that part's bars lack them.
        private static void hand_over(score_part from, score_part to) {
            // Only bars that both parts have are handled.
            for (int m = 0; m < Math.Min(from.measures.Count, to.measures.Count); m++) {
                xml_element bar = from.measures[m].element;
                xml_element there = to.measures[m].element;
                foreach (string kind in new[] { "key", "time" }) {
                    xml_element signature = bar.query("attributes > " + kind);
                    // A key or time is only copied where the receiving bar has none of its own.
                    if (signature != null && there.query("attributes > " + kind) == null) signature_edits.set_bar_attribute(there, kind, signature.copy());
                }
                foreach (xml_element line in bar.children("barline")) {
                    bool left = line.attribute("location") == "left";
                    // A left barline goes after any print and attributes at the start of the bar;
                    // a right one goes in at the end.
                    if ((left ? bar_edits.left_barline(there) : bar_edits.right_barline(there)) == null) there.insert_before(line.copy(), left ? there.elements.Find(inside => inside.name is not ("print" or "attributes")) : null);
                }
                // A bar with any tempo of its own keeps it and receives none from the other part.
                if (there.elements.Any(sets_tempo)) continue;
                // The list is copied first because elements are removed from the bar while this
                // loops.
                foreach (xml_element inside in bar.elements.Where(sets_tempo).ToList()) {
                    double shift = inside.name == "direction" ? loose.otherwise(loose.number(inside.child("offset")?.text), 0) : 0;
                    // The position is turned into quarters by the source's divisions: 8 units plus
                    // an offset of 2 with divisions 4 give 2.5; a negative result is held at 0.
                    double written = Math.Max(0, (units_before(bar, inside) + shift) / note_writing.divisions_at(from, m));
                    xml_element put = inside;
                    // A direction that also carries something other than words or a mark is split:
                    // its tempo parts move, the rest stays in the source bar.
                    if (inside.name == "direction" && inside.children("direction-type").Any(type => type.child("words") == null && type.child("metronome") == null)) {
                        put = inside.copy();
                        foreach (xml_element type in put.children("direction-type").Where(type => type.child("words") == null && type.child("metronome") == null).ToList()) type.remove();
                        foreach (xml_element type in inside.children("direction-type").Where(type => type.child("words") != null || type.child("metronome") != null).ToList()) type.remove();
                        // The speed used for playing it back goes along with the moved words and marks.
                        if (loose.number(inside.child("sound")?.attribute("tempo")) > 0) inside.child("sound").remove(); else put.child("sound")?.remove();
                        // When the copy is left with no direction type, the sound alone is what
                        // moves.
                        if (put.child("direction-type") == null) { put = put.child("sound"); put.remove(); }
                    } else inside.remove();
                    // Any old offset is dropped because the position is worked out afresh for the
                    // new bar.
                    put.child("offset")?.remove();
                    // Back in the receiving part's units: 2.5 quarters with divisions 2 put it at
                    // 5.
                    double at = chord_edits.put_at(there, JsMath.round(written * note_writing.divisions_at(to, m)), put);
                    // What is left over from where it is put is kept as an offset.
                    if (at != 0 && put.name == "direction") note_writing.place_by(direction_order, put, xml.element("offset", JsText.number(at)));
                }
            }
        }
        // Direction is 1 to move a part down, -1 to move it up.
        public static edit_outcome move_part(music_score score, int index, int direction) {
            score_part part = part_at(score, index);
            score_part beside = part_at(score, index + direction);
            if (part == null || beside == null) return edit_outcome.failed("Weiter geht es in dieser Richtung nicht.");
            // A tempo belongs to the part at the top of the score, the part that comes to the top inherits it.
            if (Math.Min(index, index + direction) == 0) hand_over(direction > 0 ? part : beside, direction > 0 ? beside : part);
            xml_element element = part.element;
            xml_element list_element = entry_of(score, part);
            // A missing element or list entry is skipped, so the part can still move without its
            // list entry.
            void place(xml_element moved, xml_element beside) { if (moved == null || beside == null) return; if (direction < 0) beside.before(moved); else beside.after(moved); }
            place(element, beside.element);
            place(list_element, entry_of(score, beside));
            return edit_outcome.made(null, $"«{part.name}» steht jetzt {(direction < 0 ? "über" : "unter")} «{beside.name}».");
        }
        // A part comes out of the file, together with its entry in the score's list.
        public static edit_outcome remove_part(music_score score, int index) {
            score_part part = part_at(score, index);
            if (part == null) return edit_outcome.failed(part_edits.no_such_part);
            // At least one part always stays in the score.
            if (score.parts.Count < 2) return edit_outcome.failed("Die letzte Stimme eines Stücks lässt sich nicht entfernen.");
            // What the top part carried, like the tempo, goes to the part below it first.
            if (index == 0) hand_over(part, score.parts[1]);
            // A part without a list entry is still removed.
            entry_of(score, part)?.remove();
            part.element.remove();
            return edit_outcome.made(null, "Stimme «" + part.name + "» entfernt.");
        }
        // A new name for a part, it is taken as given.
        public static edit_outcome rename_part(music_score score, int index, string input, string abbreviation) {
            score_part part = part_at(score, index);
            string name = loose.trimmed(input);
            if (part == null) return edit_outcome.failed(part_edits.no_such_part);
            if (name.Length == 0) return edit_outcome.failed(part_edits.name_missing);
            xml_element entry = entry_of(score, part);
            // Nothing is written when the list entry is missing.
            if (entry == null) return edit_outcome.failed(part_edits.incomplete_list);
            name_entry(entry, name, abbreviation);
            return edit_outcome.made(null, "Stimme «" + name + "» geändert.");
        }
        // What is chosen to be heard for a part. Choosing the voice takes the sound back out again.
        public static edit_outcome set_part_sound(music_score score, int index, part_sound sound) {
            score_part part = part_at(score, index);
            xml_element entry = entry_of(score, part);
            // entry_of gives null for a null part, so this one test covers both cases.
            if (part == null || entry == null) return edit_outcome.failed(part_edits.incomplete_list);
            xml_element instrument = entry.child("score-instrument");
            if (sound == part_sound.voice) {
                // Only the sound goes; the score instrument itself stays.
                instrument?.child("instrument-sound")?.remove();
                return edit_outcome.made(null, null);
            }
            if (instrument == null) {
                instrument = xml.element("score-instrument", "");
                // The new instrument id is built from the part id, so P3 gives "P3-I1".
                instrument.set_attribute("id", part.element.attribute("id") + "-I1");
                instrument.append(xml.element("instrument-name", part.name));
                // A new score instrument goes before the MIDI elements, which follow it in a score
                // part.
                entry.insert_before(instrument, entry.child("midi-device") ?? entry.child("midi-instrument"));
            }
            xml_element sound_element = instrument.child("instrument-sound");
            if (sound_element == null) {
                sound_element = xml.element("instrument-sound", "");
                // The sound follows the instrument's abbreviation, or its name when there is no
                // abbreviation.
                xml_element placed_before = instrument.child("instrument-abbreviation") ?? instrument.child("instrument-name");
                if (placed_before != null) placed_before.after(sound_element); else instrument.prepend(sound_element);
            }
            // Every choice other than piano writes the guitar sound.
            sound_element.text = sound == part_sound.piano ? "keyboard.piano" : "pluck.guitar";
            return edit_outcome.made(null, null);
        }
        // The order of a direction's children, by which an offset is placed.
        private static readonly List<string> direction_order = ["direction-type", "offset", "footnote", "level", "voice", "staff", "sound"];
    }
}
