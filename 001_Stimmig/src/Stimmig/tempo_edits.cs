using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using JavaScript;

namespace Stimmig {
    /*
     * Tempoänderungen - das Verändern des Tempos (zum Beispiel ein accelerando oder ein ritardando) kann in einer Partitur vorkommen und muss auch vorkommen dürfen. Hier wird das Ermitteln, Einfügen und Entfernen von Tempoänderungen erklärt.
     */
    static class tempo_edits {
        // The tempo directions in this bar: those with a metronome mark or a playback speed, jumps left aside.
        private static List<xml_element> tempo_directions(xml_element bar) => bar.children("direction").Where(found => !bar_edits.is_jump(found) && (found.query("metronome") != null || (found.child("sound")?.has_attribute("tempo") ?? false))).ToList();
        // The tempo the bar sets itself, 0 when there is none - the playback speed first, else the metronome mark.
        public static double own_tempo(xml_element bar) {
            // Directions are tried in bar order and the first one that yields a positive speed
            // wins, so a later mark in the same bar is never read.
            foreach (xml_element found in tempo_directions(bar)) {
                double bpm = loose.number(found.child("sound")?.attribute("tempo"));
                // Written as !(bpm > 0) so that zero, a negative value or NaN all fall back to the
                // metronome mark.
                if (!(bpm > 0))
                    bpm = found.children("direction-type").SelectMany(type => type.children("metronome")).Select(metronome_marks.tempo).FirstOrDefault(said => said > 0);
                if (bpm > 0)
                    return JsMath.round(bpm);
            }
            return 0;
        }
        // The tempo in force before the bar: every earlier bar sets its own or keeps it, 0 when nothing sets one.
        public static double tempo_before(music_score score, int measure) {
            double bpm = 0;
            // Only the first part is read, so marks in other parts never count; for measure 0 the
            // loop does not run and 0 comes back.
            for (int m = 0; m < measure; m++)
                bpm = loose.otherwise(own_tempo(score.parts[0].measures[m].element), bpm);
            return bpm;
        }
        // The words of the bar's tempo direction, italic words left aside.
        private static xml_element tempo_words_of(xml_element bar) => bar.children("direction").Where(found => !bar_edits.is_jump(found) && tempo_words.said_by(found)).SelectMany(found => found.children("direction-type")).Select(type => type.child("words")).FirstOrDefault(found => found != null && found.attribute("font-style") != "italic");
        // What this bar says as Tempowort, "" when it says none.
        public static string tempo_word(music_score score, int measure) {
            xml_element words = tempo_words_of(score.parts[0].measures[measure].element);
            // A missing words element and words holding only spaces both give "".
            return words == null ? "" : loose.trimmed(words.text);
        }
        // The metronome mark in the element's own form, which is what is written and what is read back.
        private static xml_element metronome(string per_minute) {
            xml_element type = xml.element("direction-type", "");
            xml_element mark = xml.element("metronome", "");
            mark.append(xml.element("beat-unit", "quarter"));
            mark.append(xml.element("per-minute", per_minute));
            type.append(mark);
            return type;
        }
        // The first voice's bar the orders are meant for, null when there is none.
        private static xml_element first_bar(music_score score, int measure) => score.parts.Count > 0 && measure >= 0 && measure < score.parts[0].measures.Count ? score.parts[0].measures[measure].element : null;
        // Sets the quarter note's speed in beats per minute from the bar on, clear takes the mark out.
        public static edit_outcome set_tempo(music_score score, int measure, double bpm, bool clear = false) {
            xml_element bar = first_bar(score, measure);
            if (bar == null)
                return edit_outcome.failed("Bitte zuerst einen Takt auswählen.");
            // Both limits are included, and the negated test also turns NaN away; when clearing,
            // bpm is never looked at.
            if (!clear && !(bpm >= 20 && bpm <= 300))
                return edit_outcome.failed("Das Tempo muss zwischen 20 und 300 liegen.");
            // A tempo keeps its words - the metronome mark and the speed used for playing are removed, and a direction left empty goes.
            List<xml_element> there = tempo_directions(bar);
            // This runs for setting as well as clearing, so a new tempo replaces the bar's old
            // mark rather than standing beside it.
            foreach (xml_element found in there) {
                foreach (xml_element type in found.children("direction-type"))
                    if (type.child("metronome") != null) type.remove();
                found.child("sound")?.remove();
                // A direction is only dropped once no direction type is left, so one with tempo
                // words survives.
                if (found.children("direction-type").Count == 0) found.remove();
            }
            if (clear)
                return edit_outcome.made(null, there.Count > 0 ? "Tempoänderung entfernt." : "In diesem Takt steht keine Tempoänderung.");
            // The mark joins a direction with words when the bar has one, else a new direction goes before the first note.
            xml_element direction = bar.children("direction").Find(found => found.query("direction-type > words") != null && found.child("offset") == null && !bar_edits.is_jump(found));
            if (direction == null) {
                direction = xml.element("direction", "");
                direction.set_attribute("placement", "above");
                // Placed before the first note, so the mark counts from the start of the bar.
                bar.insert_before(direction, bar.child("note"));
            }
            // The mark follows the last direction type.
            List<xml_element> types = direction.children("direction-type");
            // Placing it after the last direction type keeps any words ahead of the mark.
            if (types.Count > 0) types[^1].after(metronome(JsText.number(bpm))); else direction.prepend(metronome(JsText.number(bpm)));
            // And once written, it is played at the shown speed.
            xml_element sound = xml.element("sound", "");
            sound.set_attribute("tempo", JsText.number(bpm));
            // The sound is appended, the last place a direction's children take.
            direction.append(sound);
            // Bars are counted from 1 for the reader.
            return edit_outcome.made(null, $"Tempo ab Takt {measure + 1}: {JsText.number(bpm)} Viertel pro Minute.");
        }
        // The tempo word of the bar, an empty text takes it out. Only the word goes.
        public static edit_outcome set_tempo_word(music_score score, int measure, string input) {
            xml_element bar = first_bar(score, measure);
            if (bar == null)
                return edit_outcome.failed("Bitte zuerst einen Takt auswählen.");
            string text = loose.trimmed(input);
            xml_element words = tempo_words_of(bar);
            if (words != null && text.Length > 0) {
                words.text = text;
                // A word no longer read as a tempo is marked bold.
                if (!tempo_words.said_by(words.parent.parent)) words.set_attribute("font-weight", "bold");
                return edit_outcome.made(null, "Tempowort geändert.");
            }
            if (words != null) {
                xml_element type = words.parent;
                xml_element direction = type.parent;
                type.remove();
                if (direction.children("direction-type").Count == 0) {
                    // A playback speed left without words is shown as a metronome mark.
                    string exact = direction.child("sound")?.attribute("tempo");
                    // The leftover speed is rounded for the mark, so a playback tempo of 92.4 is
                    // shown as 92.
                    if (string.IsNullOrEmpty(exact)) direction.remove(); else direction.prepend(metronome(JsText.number(JsMath.round(loose.number(exact)))));
                }
                return edit_outcome.made(null, "Tempowort entfernt.");
            }
            // Nothing to remove and nothing to write leaves the bar untouched.
            if (text.Length == 0) return edit_outcome.made(null, null);
            // A new word joins the bar's tempo direction when there is one, so the word and the
            // mark stay together.
            xml_element home = tempo_directions(bar).FirstOrDefault();
            if (home == null) {
                home = xml.element("direction", "");
                home.set_attribute("placement", "above");
                bar.insert_before(home, bar.child("note"));
            }
            // The word is written bold.
            xml_element spoken = xml.element("words", text);
            spoken.set_attribute("font-weight", "bold");
            xml_element style = xml.element("direction-type", "");
            style.append(spoken);
            // Prepended so the words come before any metronome mark in that direction.
            home.prepend(style);
            return edit_outcome.made(null, $"Tempowort «{text}» in Takt {measure + 1}.");
        }
    }
}
