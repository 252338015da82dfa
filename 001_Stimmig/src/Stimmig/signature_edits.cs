/*
 * Changes key, time signature, bar length and clef in the MusicXML bars of a score, and transposes
 * the whole piece. Every key, time and clef change goes through set_bar_attribute, which drops old
 * entries and places the new one in schema order. Key and time edits cover the chosen bar up to
 * the first part's next change of the same thing and apply to every part. set_time and
 * set_bar_length first scan and check the bars into time_plan records, then change attributes and
 * rewrite notes through measure_table.write. transpose moves chord symbols through chord_edits,
 * then respells notes and keys bar by bar.
 */
namespace Stimmig;
using System;
using System.Linq;
using System.Collections.Generic;

/// <summary>Whole-piece changes to time and key, the same in every part.</summary>
static class signature_edits
{
    /// <summary>
    /// The order MusicXML requires for children of attributes; place_by uses it to put a new key,
    /// time or clef in its slot among what the block holds.
    /// </summary>
    static readonly List<string> attribute_order = new List<string>{ "footnote", "level", "divisions", "key", "time", "staves", "part-symbol", "instruments", "clef", "staff-details", "transpose", "measure-style" };

    /// <summary>Puts a change of key, time or clef on one bar of one part — or none — and tidies what is left.</summary>
    public static void set_bar_attribute(xml_element bar, string tag, xml_element entry)
    {
        // Every entry of this tag is removed from all attributes blocks of the bar and blocks left
        // empty are dropped, so the bar keeps at most the one entry written below.
        foreach (xml_element block in bar.children("attributes"))
        {
            foreach (xml_element old in block.children(tag))
            {
                old.remove();
            }
            if (block.first_element == null)
            {
                block.remove();
            }
        }
        if (entry == null)
        {
            return;
        }
        // The entry goes into the first remaining attributes block, or a new block prepended to
        // the bar.
        xml_element holder = bar.child("attributes");
        if (holder == null)
        {
            holder = xml.element("attributes", "");
            bar.prepend(holder);
        }
        note_writing.place_by(signature_edits.attribute_order, holder, entry);
    }

    /// <summary>The first bar after that one which changes the same thing again, or the end of the piece.</summary>
    static int stretch_end(music_score score, int measure, string tag)
    {
        // Only the first part's bars are searched, so all parts share its stretch: a change at
        // index 3 with the next such element at index 7 returns 7, and callers edit indexes 3 to
        // 6.
        List<part_measure> measures = score.parts[0].measures;
        int end = measure + 1;
        while (end < measures.Count && measures[end].element.query("attributes > " + tag) == null)
        {
            end += 1;
        }
        return end;
    }

    static string until(music_score score, int end)
    {
        // end, the 0-based index of the next change, equals the 1-based number of the last edited
        // bar: end 7 reads "bis Takt 7".
        return end < score.measures.Count ? $" (bis Takt {end})" : "";
    }

    public static xml_element key_element(int fifths)
    {
        xml_element entry = xml.element("key", "");
        entry.append(xml.element("fifths", $"{fifths}"));
        return entry;
    }

    public static edit_outcome set_key(music_score score, int measure, int fifths)
    {
        if (measure < 0 || measure >= score.measures.Count)
        {
            return edit_outcome.failed("Bitte zuerst einen Takt auswählen.");
        }
        if (fifths < -7 || fifths > 7)
        {
            return edit_outcome.failed("Diese Tonart gibt es nicht.");
        }
        int end = stretch_end(score, measure, "key");
        foreach (score_part part in score.parts)
        {
            // When the previous bar already has this key, no key element is written and any old
            // one here is removed.
            set_bar_attribute(part.measures[measure].element, "key", measure > 0 && score.measures[measure - 1].fifths == fifths ? null : key_element(fifths));
            for (int index = measure; index < end; index += 1)
            {
                note_writing.renotate(part.measures[index].element, fifths);
            }
        }
        return edit_outcome.made(null, $"Tonart ab Takt {measure + 1} geändert{until(score, end)}.");
    }

    static bool is_time(int beats, int beat_type)
    {
        return beats >= 1 && beats <= 32 && (beat_type == 1 || beat_type == 2 || beat_type == 4 || beat_type == 8 || beat_type == 16);
    }

    static double beat_of(int beats, int beat_type, double divisions)
    {
        // Beat length in divisions: 6/8, 9/8 and 12/8 beat in dotted quarters (1.5 × divisions);
        // otherwise divisions × 4 / max(4, beat_type), so halves and wholes count in quarters and
        // 3/8 or 5/8 in eighths.
        return beat_type == 8 && beats > 3 && beats % 3 == 0 ? divisions * 1.5 : divisions * 4 / Math.Max(4, beat_type);
    }

    public static edit_outcome set_time(music_score score, int measure, int beats, int beat_type)
    {
        if (measure < 0 || measure >= score.measures.Count)
        {
            return edit_outcome.failed("Bitte zuerst einen Takt auswählen.");
        }
        if (!is_time(beats, beat_type))
        {
            return edit_outcome.failed("Diese Taktart gibt es nicht.");
        }
        time_signature before = score.measures[measure].time;
        int end = stretch_end(score, measure, "time");
        // This loop only reads and checks; each failure in it returns before any element changes.
        List<time_plan> plans = new List<time_plan>();
        foreach (score_part part in score.parts)
        {
            for (int index = measure; index < end; index += 1)
            {
                double divisions = note_writing.divisions_at(part, index);
                // Bar length in divisions: 3/4 with 2 divisions gives 3 × 4 / 4 × 2 = 6; it must
                // pass is_whole or the edit fails.
                double duration = beats * 4d / beat_type * divisions;
                if (!measure_table.is_whole(duration))
                {
                    return edit_outcome.failed("Diese Taktart lässt sich hier nicht schreiben.");
                }
                scanned_bar bar = measure_table.scan(score, part, index);
                if (bar.error != null)
                {
                    return edit_outcome.failed($"Takt {index + 1}, {part.name}: {bar.error}");
                }
                // Only bars that filled the old signature are planned; shorter ones, such as a
                // pickup, keep their notes.
                if (bar.length == before.beats * 4d / before.beat_type * divisions)
                {
                    plans.Add(new time_plan(part, index, bar, new bar_shape(duration, beat_of(beats, beat_type, divisions))));
                }
            }
        }
        // A repeated signature gets no time element, and set_bar_attribute still clears an old one
        // here.
        bool keep_time = measure > 0 && score.measures[measure - 1].time.beats == beats && score.measures[measure - 1].time.beat_type == beat_type;
        foreach (score_part part in score.parts)
        {
            xml_element entry = null;
            if (!keep_time)
            {
                entry = xml.element("time", "");
                entry.append(xml.element("beats", $"{beats}"));
                entry.append(xml.element("beat-type", $"{beat_type}"));
            }
            set_bar_attribute(part.measures[measure].element, "time", entry);
        }
        foreach (var (part, index, bar, shape) in plans)
        {
            // Notes at or past the new length are dropped and the rest clipped: 4/4 to 3/4 at 1
            // division turns a half note at 2 into a quarter and removes a note at 3.
            List<table_note> notes = bar.notes.Where(note => note.start < shape.length).Select(note => new table_note(note.start, Math.Min(note.duration, shape.length - note.start), note.midi, note.source)).ToList();
            // Grace notes stay only where a kept note starts at their position.
            List<table_grace> graces = bar.graces.Where(grace => notes.Any(note => note.start == grace.at)).ToList();
            edit_outcome wrote = measure_table.write(score, part.index, index, notes, bar.triplets, graces, shape);
            if (wrote.error != null)
            {
                return edit_outcome.failed($"Takt {index + 1}, {part.name}: {wrote.error}");
            }
        }
        return edit_outcome.made(null, $"Taktart ab Takt {measure + 1}: {beats}/{beat_type}{until(score, end)}.");
    }

    /// <summary>Makes one bar a different length, filling or cutting the rest of it.</summary>
    public static edit_outcome set_bar_length(music_score score, int measure, int beats, int beat_type)
    {
        if (measure < 0 || measure >= score.measures.Count)
        {
            return edit_outcome.failed("Bitte zuerst einen Takt auswählen.");
        }
        if (!is_time(beats, beat_type))
        {
            return edit_outcome.failed("Diese Länge gibt es nicht.");
        }
        time_signature signature = score.measures[measure].time;
        bool first = measure == 0;
        List<time_plan> plans = new List<time_plan>();
        foreach (score_part part in score.parts)
        {
            double divisions = note_writing.divisions_at(part, measure);
            double duration = beats * 4d / beat_type * divisions;
            if (!measure_table.is_whole(duration))
            {
                return edit_outcome.failed("Diese Länge lässt sich hier nicht schreiben.");
            }
            // A bar can only be shortened or kept at its signature length.
            if (duration > signature.beats * 4d / signature.beat_type * divisions)
            {
                return edit_outcome.failed($"Der Takt kann nicht länger sein als die Taktart ({signature.beats}/{signature.beat_type}).");
            }
            scanned_bar bar = measure_table.scan(score, part, measure);
            if (bar.error != null)
            {
                return edit_outcome.failed(part.name + ": " + bar.error);
            }
            plans.Add(new time_plan(part, measure, bar, new bar_shape(duration, bar.beat)));
        }
        foreach (var (part, index, bar, shape) in plans)
        {
            double to = shape.length;
            double signature_length = signature.beats * 4d / signature.beat_type * bar.divisions;
            // The first bar is cut from the front, as for an upbeat, other bars at the end.
            // Example at 1 division: a 4/4 first bar set to 1/4 gets shift 3, so a note at 3 moves
            // to 0 and earlier notes fall away.
            double shift = first ? bar.length - to : 0;
            List<table_note> notes = new List<table_note>();
            foreach (scanned_note note in bar.notes)
            {
                // Notes are shifted and clipped to 0…to, and empty ones dropped; a negative shift,
                // when a short first bar grows, moves notes later.
                double start = Math.Max(0, note.start - shift);
                double end = Math.Min(to, note.start + note.duration - shift);
                if (end > start)
                {
                    notes.Add(new table_note(start, end - start, note.midi, note.source));
                }
            }
            List<table_grace> graces = bar.graces.Select(grace => new table_grace(grace.at - shift, grace.midi, grace.source)).Where(grace => notes.Any(note => note.start == grace.at)).ToList();
            List<bool> triplets = bar.triplets;
            if (shift != 0)
            {
                // Triplet flags move in steps of bar.divisions: a shift that is not a whole step
                // clears them, a positive one drops leading flags, a negative one prepends false
                // flags.
                triplets = shift % bar.divisions != 0 ? new List<bool>() : shift > 0 ? triplets.Skip((int)(shift / bar.divisions)).ToList() : Enumerable.Repeat(false, (int)(-shift / bar.divisions)).Concat(triplets).ToList();
            }
            edit_outcome wrote = measure_table.write(score, part.index, measure, notes, triplets, graces, shape);
            if (wrote.error != null)
            {
                return edit_outcome.failed(part.name + ": " + wrote.error);
            }
            // A bar shorter than its signature is marked implicit, which MusicXML uses for bars
            // outside the numbering.
            if (to == signature_length)
            {
                bar.element.remove_attribute("implicit");
            }
            else
            {
                bar.element.set_attribute("implicit", "yes");
            }
            if (first)
            {
                // A short first bar becomes number 0 and a full one number 1 before the part is
                // renumbered.
                bar.element.set_attribute("number", to == signature_length ? "1" : "0");
                bar_edits.renumber(part.element);
            }
        }
        return edit_outcome.made(null, $"Takt {measure + 1} ist jetzt {beats}/{beat_type} lang.");
    }

    /// <summary>Puts a clef in front of a bar — or none, when it is the clef that is already there.</summary>
    public static edit_outcome set_clef(music_score score, int part_index, int measure, string clef_name)
    {
        score_part part = part_index >= 0 && part_index < score.parts.Count ? score.parts[part_index] : null;
        if (part == null || measure < 0 || measure >= part.measures.Count)
        {
            return edit_outcome.failed("Bitte zuerst einen Takt auswählen.");
        }
        clef_choice choice = part_edits.clef(clef_name);
        if (choice == null)
        {
            return edit_outcome.failed("Bitte einen Schlüssel wählen.");
        }
        // Clefs in attributes blocks after any note of the previous bar are removed, with emptied
        // blocks, so no mid-bar change there precedes the clef set here.
        if (measure > 0)
        {
            bool past = false;
            foreach (xml_element child in part.measures[measure - 1].element.elements)
            {
                if (child.name == "note")
                {
                    past = true;
                }
                if (past && child.name == "attributes")
                {
                    foreach (xml_element unplaced in child.children("clef"))
                    {
                        unplaced.remove();
                    }
                    if (child.first_element == null)
                    {
                        child.remove();
                    }
                }
            }
        }
        // The first bar always gets a clef; later bars get none when sign, line and octave match
        // the previous bar's.
        staff_clef before = measure > 0 ? part.measures[measure - 1].clef : null;
        bool same = before != null && before.sign == choice.sign && before.line == choice.line && before.octave == choice.octave;
        set_bar_attribute(part.measures[measure].element, "clef", same ? null : part_edits.clef_element(choice));
        return edit_outcome.made(null, $"Schlüssel von «{part.name}» ab Takt {measure + 1} geändert.");
    }

    /// <summary>Transposes the whole piece a number of semitones — every note, every key signature and every chord symbol.</summary>
    public static edit_outcome transpose(music_score score, int semitones)
    {
        if (semitones == 0)
        {
            return edit_outcome.failed("Bitte ein Intervall wählen.");
        }
        foreach (score_part part in score.parts)
        {
            foreach (xml_element note in part.element.descendants("note"))
            {
                // Every pitched note is checked first; a result below MIDI 16 or above 112 fails
                // the edit before anything changes.
                if (note.child("pitch") != null && (note_writing.midi_of(note) + semitones < 16 || note_writing.midi_of(note) + semitones > 112))
                {
                    return edit_outcome.failed("So weit lässt sich das Stück nicht transponieren.");
                }
            }
        }
        int new_key(int fifths)
        {
            // One semitone is seven fifths modulo 12, folded into −5…6: from 0 fifths, up 2 gives
            // 14 % 12 = 2; up 1 gives 7, which becomes −5.
            int to = ((fifths + 7 * semitones) % 12 + 12) % 12;
            return to <= 6 ? to : to - 12;
        }
        // Chords are spelled with flats when the first bar's new key has no sharps, 0 included.
        bool flats = score.measures.Count > 0 && new_key(score.measures[0].fifths) <= 0;
        // Letter steps above C of the major tonic with these fifths: 0 → 0, 1 → 4, 2 → 1, −1 → 3.
        int letter_of(int fifths) => ((fifths * 4) % 7 + 7) % 7;
        // Splits the move into a rise within the octave and whole octaves: −14 gives alters 10 and
        // rises −2.
        int alters = ((semitones % 12) + 12) % 12;
        int rises = (semitones - alters) / 12;
        // Chord symbols anywhere in the document are rewritten first, each keeping its offset
        // through write_harmony.
        foreach (xml_element harmony in score.document.root.descendants("harmony"))
        {
            chord_symbol old = chord_symbols.read(harmony);
            if (old != null)
            {
                chord_edits.write_harmony(harmony, chord_edits.transposed(new typed_chord(old.step, old.alter, old.suffix, old.bass_step, old.bass_alter), semitones, flats));
            }
        }
        foreach (score_part part in score.parts)
        {
            for (int index = 0; index < part.measures.Count; index += 1)
            {
                xml_element bar = part.measures[index].element;
                int before = score.measures[index].fifths;
                int after = new_key(before);
                // Letters move by the distance between old and new tonic letters, so notes keep
                // their scale degree; whole-octave moves keep the letter. From 0 to 2 fifths,
                // letters move by 1.
                int sign_letters = alters != 0 ? (((letter_of(after) - letter_of(before)) % 7 + 7) % 7) : 0;
                foreach (xml_element note in bar.descendants("note"))
                {
                    xml_element pitch = note.child("pitch");
                    if (pitch != null)
                    {
                        int to = note_writing.midi_of(note) + semitones;
                        // position counts letter steps as octave × 7 plus letter index, so passing
                        // the last letter carries into the next octave via the floor below.
                        int position = note_writing.octave_of(pitch) * 7 + note_writing.letters.IndexOf(note_writing.said(pitch, "step") ?? "") + sign_letters + 7 * rises;
                        string to_step = note_writing.letters[(position % 7 + 7) % 7];
                        int to_octave = (int)Math.Floor(position / 7d);
                        // to_alter is the gap between the target MIDI number and the natural note
                        // of that letter, where octave 4 starts at 60; gaps beyond two fall back
                        // to spell in the new key.
                        int to_alter = to - (12 * (to_octave + 1) + note_writing.natural_of(to_step));
                        note_writing.write_pitch(note, Math.Abs(to_alter) <= 2 ? new written_pitch(to_step, to_alter, to_octave) : note_writing.spell(to, after, semitones));
                    }
                }
                // Key elements are rewritten in the first bar and wherever a bar already had one.
                if (index == 0 || bar.query("attributes > key") != null)
                {
                    set_bar_attribute(bar, "key", key_element(after));
                }
                note_writing.renotate(bar, after);
            }
        }
        int done = Math.Abs(semitones);
        return edit_outcome.made(null, $"Das ganze Stück ist {(done == 1 ? "einen Halbton" : $"{done} Halbtöne")} {(semitones > 0 ? "höher" : "tiefer")}.");
    }
}

/// <summary>
/// One bar queued by set_time or set_bar_length with its scan and new shape, so notes are rewritten
/// only after every bar has passed the checks.
/// </summary>
sealed record time_plan(score_part part, int measure, scanned_bar bar, bar_shape shape);
