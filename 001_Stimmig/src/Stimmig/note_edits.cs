/*
 * Changes pitches, ties, slurs and lyrics in the score document. A note is addressed by part,
 * measure and index within the measure; event_at and event_of turn that into a note_event or null,
 * and neighbour and syllable_beside walk forward or back across measure ends. The parsed model
 * (events, heads with their tie flags, slurs, lyrics) is read to decide what to do, and the
 * changes are written to the xml elements through note_writing. Each public edit reports an
 * edit_outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Stimmig;

// Notenbearbeitung: Tonhoehe hoch/tiefer, Boegen setzen und entfernen, Silben schreiben.
// Das hier schreibt das Dokument.
internal static class note_edits
{
    // Eine Note ist eine Stelle: Takt und Nummer im Takt.
    // Ueber die Taktgrenze hinweg: hinter dem letzten Ton kommt der erste des naechsten Taktes.
    public static note_event? neighbour(score_part part, int measure, int nth, int direction)
    {
        int taktnr = measure;
        // The first step stays in the measure; when it runs off, the walk moves one measure in the
        // given direction and starts at its first or last event. Measures without events are
        // passed over, because 0 or -1 lies outside their range. E.g. with 4 events in measure 3,
        // nth 3 and direction 1 give event 0 of measure 4.
        int position = nth + direction;
        while (taktnr >= 0 && taktnr < part.measures.Count)
        {
            var events = part.measures[taktnr].events;
            if (position >= 0 && position < events.Count)
            {
                return events[position];
            }
            taktnr += direction;
            if (taktnr < 0 || taktnr >= part.measures.Count)
            {
                return null;
            }
            position = direction > 0 ? 0 : part.measures[taktnr].events.Count - 1;
        }
        return null;
    }

    static note_event? event_at(score_part part, int measure, int nth)
    {
        // Null for a missing part or any index out of range, so callers test one value instead of
        // checking bounds.
        if (part == null || measure < 0 || measure >= part.measures.Count || nth < 0 || nth >= part.measures[measure].events.Count)
        {
            return null;
        }
        return part.measures[measure].events[nth];
    }

    public static note_event? event_of(music_score score, int part, int measure, int nth)
    {
        // An out-of-range part index becomes a null part and so yields null too.
        return event_at(part >= 0 && part < score.parts.Count ? score.parts[part] : null, measure, nth);
    }

    // Wer einen Ton verschiebt, loest seine Haltebogen - die Gegenstuecke verschwinden mit.
    static void break_ties(score_part part, int measure, int nth, note_head head)
    {
        // A tie start takes the tie stop with the same MIDI number in the next event along, and a
        // tie stop takes the matching start in the previous event; the head's own mark is removed
        // even when no partner is found.
        if (head.tie_start)
        {
            note_writing.remove_tie(head.element, "start");
            note_head? other = neighbour(part, measure, nth, 1)?.heads.Find(other =>
                other.tie_stop && other.midi == head.midi);
            if (other != null)
            {
                note_writing.remove_tie(other.element, "stop");
            }
        }
        if (head.tie_stop)
        {
            note_writing.remove_tie(head.element, "stop");
            note_head? other = neighbour(part, measure, nth, -1)?.heads.Find(other =>
                other.tie_start && other.midi == head.midi);
            if (other != null)
            {
                note_writing.remove_tie(other.element, "start");
            }
        }
    }

    // Einen Ton hoch oder tiefer, passend zur Tonart geschrieben.
    public static edit_outcome move_pitch(music_score score, int part_index, int measure, int nth, int head_index, int direction)
    {
        note_event? sung = event_of(score, part_index, measure, nth);
        if (sung == null || head_index < 0 || head_index >= sung.heads.Count)
        {
            return edit_outcome.failed("Bitte zuerst eine Note auswählen.");
        }
        score_part part = score.parts[part_index];
        note_head head = sung.heads[head_index];
        int target = head.midi + direction;
        // target is one step away in MIDI numbers, e.g. 60 with direction 1 gives 61; only 28 to
        // 96 inclusive is allowed.
        if (target < 28 || target > 96)
        {
            return edit_outcome.failed("Höher oder tiefer geht es nicht.");
        }
        // Zwei gleiche Toene in einem Akkord gibt es nicht.
        if (sung.heads.Any(other => other != head && other.midi == target))
        {
            return edit_outcome.failed("Diesen Ton enthält der Akkord schon.");
        }
        // The key comes from the score-wide measure entry, and direction also goes into the
        // spelling of the target.
        int fifths = score.measures[measure].fifths;
        written_pitch spelled = note_writing.spell(target, fifths, direction);
        // Ties are broken before the pitch is rewritten; break_ties matches partners by head.midi.
        break_ties(part, measure, nth, head);
        xml_element? pitch = head.element.child("pitch");
        // changed gets the step-plus-octave text before and after write_pitch; as a set it holds
        // one entry when only the alteration changes, e.g. a C in octave 4 respelled with just an
        // accidental leaves only "C4". renotate receives these with the measure element and the
        // key.
        HashSet<string> changed = new HashSet<string>
        {
            $"{note_writing.said(pitch, "step")}{note_writing.said(pitch, "octave")}"
        };
        note_writing.write_pitch(head.element, spelled);
        changed.Add($"{note_writing.said(pitch, "step")}{note_writing.said(pitch, "octave")}");
        note_writing.renotate(part.measures[measure].element, fifths, head.element, changed);
        return edit_outcome.made(head.element);
    }

    static string? free_slur_number(score_part part, note_event first, note_event last)
    {
        // Positions are indexes into all note elements of the part in document order; the range
        // runs from the earliest element of the first event to the latest of the last.
        List<xml_element> notes = part.element.descendants("note");
        int first_position = note_writing.elements_of(first).Min(note => notes.IndexOf(note));
        int last_position = note_writing.elements_of(last).Max(note => notes.IndexOf(note));
        // Boegen, die am Anfang noch offen sind oder im Bereich vorkommen, belegen ihre Nummer.
        HashSet<string> open = new HashSet<string>();
        HashSet<string> taken = new HashSet<string>();
        for (int i = 0; i < notes.Count; i++)
        {
            // Numbers still open when the range begins belong to slurs crossing into it; they are
            // taken before this note's own marks are read.
            if (i == first_position)
            {
                foreach (string number in open)
                {
                    taken.Add(number);
                }
            }
            foreach (xml_element mark in notes[i].query_all("notations > slur"))
            {
                string number = note_writing.slur_number(mark);
                if (mark.attribute("type") == "start")
                {
                    open.Add(number);
                }
                else
                {
                    open.Remove(number);
                }
                // Any slur mark inside the range takes its number, whether start or stop; marks
                // after the range do not matter.
                if (i >= first_position && i <= last_position)
                {
                    taken.Add(number);
                }
            }
        }
        // The lowest free number from 1 to 16 wins, e.g. slur 1 open across the start and slur 2
        // starting inside give "3"; null when all sixteen are taken.
        for (int number = 1; number <= 16; number++)
        {
            if (!taken.Contains($"{number}"))
            {
                return $"{number}";
            }
        }
        return null;
    }

    // Auf dieselben Noten noch einmal: den Bogen nimmt es wieder weg.
    public static edit_outcome toggle_arc(music_score score, int part_index, note_place one, note_place other)
    {
        score_part part = score.parts[part_index];
        note_place first = one;
        note_place last = other;
        // The two places are ordered by measure, then index, so first is the earlier note; each
        // head index stays with its own place.
        if (first.measure > last.measure || (first.measure == last.measure && first.nth > last.nth))
        {
            first = other;
            last = one;
        }
        note_event? first_event = event_at(part, first.measure, first.nth);
        note_event? last_event = event_at(part, last.measure, last.nth);
        if (first_event == null || last_event == null || first.head < 0 || first.head >= first_event.heads.Count || last.head < 0 || last.head >= last_event.heads.Count)
        {
            return edit_outcome.failed("Bitte zwei Noten auswählen.");
        }
        note_head first_head = first_event.heads[first.head];
        note_head last_head = last_event.heads[last.head];
        // Placing both ends on one event, even on two different heads of it, is refused.
        if (ReferenceEquals(first_event, last_event))
        {
            return edit_outcome.failed("Ein Bogen braucht zwei verschiedene Noten.");
        }
        // Gleicher Ton, direkt hintereinander: Haltebogen.
        if (first_head.midi == last_head.midi && ReferenceEquals(neighbour(part, first.measure, first.nth, 1), last_event))
        {
            if (first_head.tie_start && last_head.tie_stop)
            {
                note_writing.remove_tie(first_head.element, "start");
                note_writing.remove_tie(last_head.element, "stop");
                return edit_outcome.made(last_head.element, "Haltebogen entfernt.");
            }
            note_writing.add_tie(first_head.element, "start");
            note_writing.add_tie(last_head.element, "stop");
            return edit_outcome.made(last_head.element, "Haltebogen gesetzt.");
        }
        // A slur is removed only when the model lists one from exactly these events and
        // remove_slur finds a matching start/stop pair; if no pair matches, the call goes on and
        // adds a new slur.
        if (part.slurs.Any(slur => ReferenceEquals(slur.first, first_event) && ReferenceEquals(slur.last, last_event)) && remove_slur(first_event, last_event))
        {
            return edit_outcome.made(last_head.element, "Legatobogen entfernt.");
        }
        string? number = free_slur_number(part, first_event, last_event);
        if (number == null)
        {
            return edit_outcome.failed("An dieser Stelle liegen schon zu viele Bögen übereinander.");
        }
        // The slur marks go on the events' main elements, not on the chosen heads.
        add_slur(first_event.element, "start", number);
        add_slur(last_event.element, "stop", number);
        return edit_outcome.made(last_head.element, "Legatobogen gesetzt.");
    }

    // Der slur kommt hinter tied und andere slurs, vor alle uebrigen Zeichen in notations.
    static void add_slur(xml_element note, string type, string number)
    {
        xml_element mark = xml.element("slur");
        mark.set_attribute("type", type);
        mark.set_attribute("number", number);
        // notations is created when missing and positioned by note_writing.place.
        xml_element notations = note.child("notations") ?? note_writing.place(note, xml.element("notations"));
        notations.insert_before(mark, notations.elements.Find(mark =>
            mark.name != "tied" && mark.name != "slur"));
    }

    // Entfernt einen einzelnen Bogen: den ersten Anfang, zu dem es ein passendes Ende gibt.
    public static bool remove_slur(note_event first, note_event last)
    {
        // Starts on the first event are paired with stops on the last by slur number; only the
        // first matching pair is removed, so false means no pair matched at all.
        List<xml_element> ends = note_writing.slur_marks(last, "stop");
        foreach (xml_element start in note_writing.slur_marks(first, "start"))
        {
            xml_element? end = ends.Find(mark => note_writing.slur_number(mark) == note_writing.slur_number(start));
            if (end != null)
            {
                note_writing.remove_mark(start);
                note_writing.remove_mark(end);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// For a tie only from is used: the partner is the matching tie stop in the next event, and to is
    /// ignored. The tie start is removed even if no partner is found.
    /// </summary>
    public static edit_outcome remove_arc(music_score score, int part_index, bool tie, note_place from, note_place to)
    {
        score_part part = score.parts[part_index];
        note_event? first = event_at(part, from.measure, from.nth);
        if (first == null)
        {
            return edit_outcome.failed("Dieser Bogen ist nicht mehr da.");
        }
        if (tie)
        {
            if (from.head < 0 || from.head >= first.heads.Count)
            {
                return edit_outcome.failed("Dieser Bogen ist nicht mehr da.");
            }
            note_head head = first.heads[from.head];
            note_writing.remove_tie(head.element, "start");
            note_head? other = neighbour(part, from.measure, from.nth, 1)?.heads.Find(other =>
                other.tie_stop && other.midi == head.midi);
            if (other != null)
            {
                note_writing.remove_tie(other.element, "stop");
            }
            return edit_outcome.made(head.element, "Haltebogen entfernt.");
        }
        // For a slur both places must still resolve and hold a start/stop pair with one number;
        // any miss reports the arc as gone.
        note_event? last = event_at(part, to.measure, to.nth);
        if (last == null || !remove_slur(first, last))
        {
            return edit_outcome.failed("Dieser Bogen ist nicht mehr da.");
        }
        return edit_outcome.made(first.element, "Legatobogen entfernt.");
    }

    // Ob ein Wort nach dieser Silbe weiterlaeuft.
    static bool goes_on(lyric_syllable? syllable)
    {
        // begin and middle mean the word goes on after this syllable; end, single or no syllable
        // at all end it.
        return syllable != null && (syllable.syllabic == "begin" || syllable.syllabic == "middle");
    }

    static lyric_syllable? own_syllable(note_event sung, int verse)
    {
        // Borrowed syllables are skipped, so only the event's own syllable in the verse counts.
        return sung.lyrics.Find(syllable => syllable.verse == verse && !syllable.borrowed);
    }

    static lyric_syllable? syllable_beside(score_part part, int measure, int nth, int verse, int direction)
    {
        int taktnr = measure;
        int position = nth;
        // Steps event by event in the given direction, crossing measure ends and skipping empty
        // measures, until an event with its own syllable in the verse is found; after 4000 steps
        // without one it gives up with null.
        for (int guard = 0; guard < 4000; guard++)
        {
            position += direction;
            while (taktnr >= 0 && taktnr < part.measures.Count && (position < 0 || position >= part.measures[taktnr].events.Count))
            {
                taktnr += direction;
                if (taktnr < 0 || taktnr >= part.measures.Count)
                {
                    return null;
                }
                position = direction > 0 ? 0 : part.measures[taktnr].events.Count - 1;
            }
            if (taktnr < 0 || taktnr >= part.measures.Count)
            {
                return null;
            }
            lyric_syllable? found = own_syllable(part.measures[taktnr].events[position], verse);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    // Der Takt, in dem die naechste Silbe dieser Strophe steht.
    public static int lyric_reach(music_score score, int part_index, int measure, int nth, int verse)
    {
        if (event_of(score, part_index, measure, nth) == null)
        {
            return measure;
        }
        score_part part = score.parts[part_index];
        lyric_syllable? next = syllable_beside(part, measure, nth, verse, 1);
        // With no next syllable, or no event at the place, the answer is the measure itself;
        // otherwise it is the measure holding an event whose lyrics contain that syllable.
        return next == null
            ? measure
            : part.measures.FindIndex(bar => bar.events.Any(sung => sung.lyrics.Contains(next)));
    }

    // Den Text an einer Note setzen, "-" hängt die Silbe mit der folgenden zu einem Wort
    // zusammen.
    public static edit_outcome set_lyric(music_score score, int part_index, int measure, int nth, int verse, string input)
    {
        note_event? sung = event_of(score, part_index, measure, nth);
        if (sung == null || sung.rest)
        {
            return edit_outcome.failed("Bitte zuerst eine Note auswählen.");
        }
        score_part part = score.parts[part_index];
        string number = label_of(score, verse);
        string text = loose.trimmed(input);
        // A trailing hyphen marks continuation only on text longer than one character, so "la-"
        // gives the word "la" continuing, while a lone "-" is kept as the word itself.
        bool continues = text.Length > 1 && text.EndsWith("-", StringComparison.Ordinal);
        string word = continues ? loose.trimmed(text[..^1]) : text;
        lyric_syllable? existing = own_syllable(sung, verse);
        lyric_syllable? before = syllable_beside(part, measure, nth, verse, -1);
        lyric_syllable? after = syllable_beside(part, measure, nth, verse, 1);
        bool continued = goes_on(before);
        // Empty input removes this verse's own syllable and nothing else; neighbouring syllables
        // keep their syllabic.
        if (word.Length == 0)
        {
            existing?.element.remove();
            return edit_outcome.made(sung.element);
        }
        // An existing syllable is reused; a new one gets the verse number, phonetic naming when
        // spoken, empty syllabic and text children, and is placed via note_writing.place.
        xml_element syllable = existing?.element ?? xml.element("lyric");
        if (existing == null)
        {
            syllable.set_attribute("number", number);
            if (is_spoken(score, verse, number))
            {
                syllable.set_attribute("name", "phonetic");
            }
            syllable.append(xml.element("syllabic"));
            syllable.append(xml.element("text"));
            note_writing.place(sung.element, syllable);
        }
        // Die Silbentrennung dieser und der folgenden Silbe wird nachgezogen.
        xml_element syllabic = syllable.child("syllabic") ?? xml.element("syllabic");
        // A reused lyric without syllabic gets one at the front.
        if (syllable.child("syllabic") == null)
        {
            syllable.prepend(syllabic);
        }
        // The value follows from whether the previous syllable goes on and whether this one does:
        // after a "begin", typing "la-" gives middle and "la" gives end; with no open word before,
        // they give begin and single.
        syllabic.text = continued
            ? (continues ? "middle" : "end")
            : (continues ? "begin" : "single");
        List<xml_element> texts = syllable.children("text");
        texts[0].text = word;
        // Extra text and elision children are dropped, so an elided lyric becomes a single text.
        foreach (xml_element extra in texts.Skip(1).Concat(syllable.children("elision")).ToList())
        {
            extra.remove();
        }
        // The following syllable keeps its own continuation and only its start is adjusted: a
        // single becomes end when this one now continues, and a middle becomes begin when it no
        // longer does.
        if (after != null)
        {
            xml_element? syllabic_after = after.element.child("syllabic");
            if (syllabic_after != null)
            {
                syllabic_after.text = continues
                    ? (goes_on(after) ? "middle" : "end")
                    : (goes_on(after) ? "begin" : "single");
            }
        }
        return edit_outcome.made(sung.element);
    }

    // Die Nummer einer Strophe in der Partitur. Was fehlt, zählt sich der Nummer nach durch.
    public static string label_of(music_score score, int verse)
    {
        // Numbers from the score are used as they are; beyond them a label is derived: with both,
        // even verses get "p" and share a number with the next, so 0, 1, 2 give "p1", "1", "p2";
        // with on every verse gets "p", otherwise it is just verse + 1.
        if (verse < 0 || verse >= score.verse_numbers.Count)
        {
            return (score.phonetic == spoken_words.both
                          ? $"{(verse % 2 == 0 ? "p" : "")}{verse / 2 + 1}"
                          : $"{(score.phonetic == spoken_words.on ? "p" : "")}{verse + 1}");
        }
        return score.verse_numbers[verse];
    }

    // Eine Strophe zählt als Sprechtext nur, wenn ihre Nummer wie eine aussieht UND die Partitur sie noch
    // so vorsieht.
    public static bool is_spoken(music_score score, int verse, string number)
    {
        // Both tests must hold; with both, only even verse indexes qualify.
        return music_xml.says_spoken(number)
               && (score.phonetic == spoken_words.on
                   || (score.phonetic == spoken_words.both && verse % 2 == 0));
    }

    // Einen Takt lang die Silben einer Strophe an die Noten dieser Stimme schreiben.
    // Zurueck kommt, ob das letzte Wort in den naechsten Takt weiterlaeuft.
    public static bool set_bar_lyrics(music_score score, int part_index, int measure, List<typed_syllable> syllables, bool in_word = false, int verse = 0)
    {
        score_part part = score.parts[part_index];
        string number = label_of(score, verse);
        bool continues = in_word;
        // Rests and events whose heads all end a tie get no syllable, so the typed syllables map
        // onto the remaining notes in order.
        List<note_event> sung = part.measures[measure].events.Where(found =>
        {
            return !found.rest && !found.heads.All(head => head.tie_stop);
        }).ToList();
        for (int index = 0; index < sung.Count; index++)
        {
            xml_element element = sung[index].element;
            foreach (xml_element old in element.children("lyric"))
            {
                // A lyric without a number counts as "1". Old syllables of this number are removed
                // from every sung note, even those beyond the typed syllables.
                if ((old.attribute("number") ?? "1") == number)
                {
                    old.remove();
                }
            }
            // Syllables past the last sung note are dropped; an empty one leaves its note without
            // this verse and keeps the running word state unchanged.
            typed_syllable? item = index < syllables.Count ? syllables[index] : null;
            if (item == null || item.text.Length == 0)
            {
                continue;
            }
            xml_element syllable = xml.element("lyric");
            syllable.set_attribute("number", number);
            if (is_spoken(score, verse, number))
            {
                syllable.set_attribute("name", "phonetic");
            }
            // Same syllabic rule as set_lyric, driven by the previous typed syllable or by in_word
            // at the bar start; e.g. in_word false with ("Hal", true), ("le", false) gives begin,
            // then end.
            syllable.append(xml.element("syllabic", continues ? (item.continues ? "middle" : "end") : (item.continues ? "begin" : "single")));
            syllable.append(xml.element("text", item.text));
            note_writing.place(element, syllable);
            continues = item.continues;
        }
        // Passing this result as in_word for the following measure carries an unfinished word
        // across the bar line.
        return continues;
    }
}
