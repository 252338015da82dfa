/*
 * Writes marks onto notes of the score document: articulations and fermatas toggle inside a note's
 * notations element, while dynamics, rehearsal marks, words and wedges each live in their own
 * direction element. The per-note edits first resolve part, measure and index through
 * note_edits.event_of and fail with a message when nothing is there. The edits change xml elements
 * and report the touched note in an edit_outcome. Marks are matched to a note by time within 1e-6,
 * and removal drops a direction-type and then its direction once it is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Stimmig;

// Zeichen an Noten: Artikulation, Fermate, Anweisungen, Crescendo und Decrescendo.
internal static class mark_edits
{
    /// <summary>
    /// Toggles one articulation: if any element of the event already carries this tag under
    /// notations &gt; articulations, the first one found is removed; otherwise a new element with
    /// the given text is appended to the event's own note element. Rests are refused.
    /// </summary>
    public static edit_outcome toggle_articulation(music_score score, int part, int measure, int nth, string tag, string text = "")
    {
        note_event? sung = note_edits.event_of(score, part, measure, nth);
        if (sung == null || sung.rest)
        {
            return edit_outcome.failed("Bitte zuerst eine Note auswählen.");
        }

        // The search runs over every element note_writing.elements_of yields for the event, while
        // an added mark only goes onto sung.element, so a removal can touch a different element
        // than an addition.
        xml_element? current = note_writing.elements_of(sung).Select(note => note.query("notations > articulations > " + tag)).FirstOrDefault(found =>
            found != null);
        if (current != null)
        {
            // Both containers are taken before removal so they can be checked afterwards; they are
            // pruned inside out, and a note whose only mark this was ends without any notations
            // element.
            xml_element articulations = current.parent!;
            xml_element notations = articulations.parent!;
            current.remove();
            if (articulations.first_element == null)
            {
                articulations.remove();
            }
            if (notations.first_element == null)
            {
                notations.remove();
            }
            return edit_outcome.made(sung.element);
        }

        // An existing notations element is reused; only a missing one is created and positioned by
        // note_writing.place.
        xml_element element = sung.element.child("notations") ?? note_writing.place(sung.element, xml.element("notations"));
        xml_element? articulations_block = element.child("articulations");
        if (articulations_block == null)
        {
            articulations_block = xml.element("articulations");
            element.append(articulations_block);
        }
        articulations_block.append(xml.element(tag, text));
        return edit_outcome.made(sung.element);
    }

    /// <summary>
    /// Same toggle for a fermata: the first fermata found on any of the event's elements is removed
    /// through note_writing.remove_mark, otherwise an upright fermata is appended at the end of the
    /// note's notations.
    /// </summary>
    public static edit_outcome toggle_fermata(music_score score, int part, int measure, int nth)
    {
        note_event? sung = note_edits.event_of(score, part, measure, nth);
        if (sung == null || sung.rest)
        {
            return edit_outcome.failed("Bitte zuerst eine Note auswählen.");
        }

        // Returning inside the loop removes at most one fermata per call.
        foreach (xml_element note in note_writing.elements_of(sung))
        {
            xml_element? current = note.query("notations > fermata");
            if (current != null)
            {
                note_writing.remove_mark(current);
                return edit_outcome.made(sung.element);
            }
        }

        xml_element notationen = sung.element.child("notations") ?? note_writing.place(sung.element, xml.element("notations"));
        xml_element fermata = xml.element("fermata");
        fermata.set_attribute("type", "upright");
        notationen.append(fermata);
        return edit_outcome.made(sung.element);
    }

    // Eine Anweisung: ein <direction> mit <direction-type> und dem Inhalt darin,
    // die Platzierung als Attribut.
    public static xml_element direction(xml_element content, string placement = "below")
    {
        xml_element made = xml.element("direction");
        xml_element direction_type = xml.element("direction-type");
        made.set_attribute("placement", placement);
        direction_type.append(content);
        made.append(direction_type);
        return made;
    }

    // Eine Anweisung an die Stelle ihres Zeitpunkts: am Taktende hinter die letzte Note,
    // sonst vor die Note davor, mit offset fuer den Abstand.
    static void insert_direction(score_part part, int measure, double at, xml_element made)
    {
        part_measure found = part.measures[measure];
        List<note_event> sung = found.events;
        // before is the last event starting at or before the time, with 1e-6 slack; when there is
        // none, including a measure without events, the direction is simply appended at the end of
        // the measure element.
        note_event? before = sung.LastOrDefault(found => found.at <= at + 1e-06);
        if (before == null)
        {
            found.element.append(made);
            return;
        }
        note_event last = sung[sung.Count - 1];
        // A time at or past the end of the last event places the direction straight after
        // whichever of that event's elements comes last in document order, so it follows the whole
        // event.
        if (at >= last.at + last.duration - 1e-06)
        {
            xml_element before_found = last.element;
            foreach (xml_element note in note_writing.elements_of(last))
            {
                if (before_found.precedes(note))
                {
                    before_found = note;
                }
            }
            before_found.after(made);
            return;
        }
        // Otherwise the distance from the preceding event's start is scaled by the measure's
        // divisions and rounded, e.g. at 1.5, before.at 1.0 and 4 divisions give offset 2, and the
        // direction goes before that event's element.
        double offset = JavaScript.JsMath.round((at - before.at) * note_writing.divisions_at(part, measure));
        // A zero offset writes no offset element.
        if (offset > 0)
        {
            made.append(xml.element("offset", JavaScript.JsText.number(offset)));
        }
        found.element.insert_before(made, before.element);
    }

    // Eine einzelne Anweisung: das direction-Element, in dem sie sitzt, geht mit weg,
    // wenn es sonst nichts mehr enthält.
    public static void remove_direction_mark(xml_element mark)
    {
        // Both parents must exist, the mark's direction-type and its direction; otherwise nothing
        // is removed.
        xml_element? dtype = mark.parent;
        xml_element? direction = dtype != null ? dtype.parent : null;
        if (dtype == null || direction == null)
        {
            return;
        }
        // The whole direction-type goes, so anything else inside it is removed together with the
        // mark.
        dtype.remove();
        if (direction.children("direction-type").Count == 0)
        {
            direction.remove();
        }
    }

    // Lautstärke und Probenzeichen: derselbe Weg, nur der Zettel anders.
    // Derselbe Wert noch einmal nimmt das Zeichen wieder weg.
    static edit_outcome set_mark(music_score score, int part_index, int measure, int nth, mark_kind kind, string value, Func<xml_element> made)
    {
        note_event? sung = note_edits.event_of(score, part_index, measure, nth);
        if (sung == null)
        {
            return edit_outcome.failed("Bitte zuerst eine Note auswählen.");
        }
        part_measure found = score.parts[part_index].measures[measure];
        // Marks of this kind count as the note's when their time lies within 1e-6 of the event's
        // start.
        List<direction_mark> old = found.marks.Where(mark =>
            mark.kind == kind && Math.Abs(mark.at - sung.at) < 1e-06).ToList();
        // All of them are removed, and a new one goes in only when the value is non-empty and none
        // of the removed ones had it: with a dynamic p present, setting f replaces it, setting p
        // again leaves nothing, and an empty value just clears.
        bool already_set = old.Any(mark => mark.value == value);
        foreach (direction_mark mark in old)
        {
            remove_direction_mark(mark.element);
        }
        if (value.Length > 0 && !already_set)
        {
            // made is only called here, so no element is built when nothing is inserted; the new
            // direction sits directly before the note element.
            found.element.insert_before(made(), sung.element);
        }
        return edit_outcome.made(sung.element);
    }

    public static edit_outcome set_dynamic(music_score score, int part, int measure, int nth, string value)
    {
        // The value is used as the name of the element inside dynamics, not as its text; placement
        // stays below.
        return set_mark(score, part, measure, nth, mark_kind.dynamic, value, () =>
        {
            xml_element content = xml.element("dynamics");
            content.append(xml.element(value));
            return direction(content);
        });
    }

    public static edit_outcome set_entry(music_score score, int part, int measure, int nth, string value)
    {
        // Here the value is the text of the rehearsal element, placed above.
        return set_mark(score, part, measure, nth, mark_kind.entry, value, () =>
            direction(xml.element("rehearsal", value), "above"));
    }

    // Der Text an dieser Note: eine direction mit kursivem words, oberhalb.
    public static edit_outcome set_words(music_score score, int part, int measure, int nth, string input)
    {
        note_event? sung = note_edits.event_of(score, part, measure, nth);
        if (sung == null)
        {
            return edit_outcome.failed("Bitte zuerst eine Note auswählen.");
        }
        // Input is trimmed first, so whitespace-only input counts as removing the text.
        string words = loose.trimmed(input);
        part_measure found = score.parts[part].measures[measure];
        List<direction_mark> old = found.marks.Where(mark =>
            mark.kind == mark_kind.words && Math.Abs(mark.at - sung.at) < 1e-06).ToList();
        if (words.Length == 0 && old.Count == 0)
        {
            return edit_outcome.failed("An dieser Note steht kein Text.");
        }
        // Ein einzelner Text ohne offset wird an Ort und Stelle geändert.
        if (words.Length > 0 && old.Count == 1 && old[0].element.parent?.parent?.child("offset") == null)
        {
            // Editing in place keeps the direction's position and placement, and italic is set
            // even if the old text was not italic.
            old[0].element.text = words;
            old[0].element.set_attribute("font-style", "italic");
            return edit_outcome.made(sung.element, "Text geändert.");
        }
        foreach (direction_mark mark in old)
        {
            remove_direction_mark(mark.element);
        }
        if (words.Length > 0)
        {
            xml_element words_element = xml.element("words", words);
            words_element.set_attribute("font-style", "italic");
            found.element.insert_before(direction(words_element, "above"), sung.element);
        }
        return edit_outcome.made(sung.element, words.Length > 0 ? "Text gesetzt." : "Text entfernt.");
    }

    /// <summary>
    /// The wedge number is always 1, for start and stop alike.
    /// </summary>
    static xml_element wedge(string kind)
    {
        xml_element made = xml.element("wedge");
        made.set_attribute("type", kind);
        made.set_attribute("number", "1");
        return made;
    }

    public static edit_outcome add_wedge(music_score score, int part_index, int first_measure, double first_at, int last_measure, double last_at, string type)
    {
        score_part part = score.parts[part_index];
        // The two ends are swapped when the first lies later, so m1/t1 is the earlier point; e.g.
        // (3, 0) to (2, 1.5) becomes (2, 1.5) to (3, 0).
        bool starts_right = first_measure > last_measure || (first_measure == last_measure && first_at > last_at);
        int m1 = starts_right ? last_measure : first_measure;
        double t1 = starts_right ? last_at : first_at;
        int m2 = starts_right ? first_measure : last_measure;
        double t2 = starts_right ? first_at : last_at;
        // Equal points within 1e-6 in one measure are refused.
        if (m1 == m2 && t2 - t1 < 1e-6)
        {
            return edit_outcome.failed("Anfang und Ende liegen an derselben Stelle.");
        }
        // Wo schon ein Crescendo oder Decrescendo steht, wird nicht noch
        // einer übereinandergelegt.
        if (part.wedges.Any(drawn => is_before(drawn.first_measure, drawn.first_at, m2, t2) && is_before(m1, t1, drawn.last_measure, drawn.last_at)))
        {
            return edit_outcome.failed("An dieser Stelle steht schon ein Crescendo oder Decrescendo.");
        }
        // Start and stop are placed independently by time, each as its own direction with a wedge
        // inside.
        insert_direction(part, m1, t1, direction(wedge(type)));
        insert_direction(part, m2, t2, direction(wedge("stop")));
        // Any type other than crescendo is reported as a decrescendo; the outcome names no
        // element.
        return edit_outcome.made(null, type == "crescendo" ? "Crescendo gesetzt." : "Decrescendo gesetzt.");
    }

    /// <summary>
    /// Removes one direction mark and, when given, a second one, each through
    /// remove_direction_mark.
    /// </summary>
    public static edit_outcome delete_mark(xml_element element, xml_element? second)
    {
        remove_direction_mark(element);
        if (second != null)
        {
            remove_direction_mark(second);
        }
        return edit_outcome.made(null, "Zeichen entfernt.");
    }

    /// <summary>
    /// Strict order with tolerance: in the same measure at must be more than 1e-6 earlier, so equal
    /// positions are never before each other.
    /// </summary>
    internal static bool is_before(int measure, double at, int other_measure, double other_at)
    {
        return measure < other_measure || (measure == other_measure && at < other_at - 1e-6);
    }
}
