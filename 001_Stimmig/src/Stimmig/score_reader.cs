/*
 * Converts a MusicXML document into a music_score, with one list of score-wide measures shared by
 * every part. read() first maps the part-list entries by id, then calls part() for each <part>
 * element. part() walks each measure's children and hands them to head(), note(), notations(),
 * direction(), jumps(), tempo() and barline(). Only the first part writes key, time, tempo,
 * barline and heading text into the shared measures, while every part adds notes, marks and
 * length. Verse labels are collected into instance state by note(), so read()'s second pass runs
 * only after all parts are read; that pass carries key and time forward, places the measures end
 * to end, and numbers lyric verses.
 */
namespace Stimmig;

using JavaScript;

// Translates a MusicXML document into the engine's renderable score.
internal sealed class score_reader
{
    private xml_document source;
    private spoken_words spoken_mode;
    /// <summary>
    /// The single result object. part() appends a score_measure here whenever a part has more
    /// measures than any earlier part, so the longest part sets the measure count.
    /// </summary>
    private readonly music_score score;
    /// <summary>
    /// Distinct lyric verse labels in the order they are first met across all parts, with the
    /// leading `p` removed from spoken lines. read() sorts them and replaces each syllable's label
    /// with its index in the sorted list.
    /// </summary>
    private readonly List<string> verse_numbers;
    private readonly xml_selector listed_parts;
    private readonly xml_selector instrument_sound;
    private readonly xml_selector staccato;
    private readonly xml_selector accent;
    private readonly xml_selector breath_mark;
    private readonly xml_selector actual_notes;
    /// <summary>
    /// letters and semitones are parallel by index: the letter's position gives the diatonic step
    /// and its semitone offset within the octave.
    /// </summary>
    private const string letters = "CDEFGAB";
    private static readonly int[] semitones = new[] { 0, 2, 4, 5, 7, 9, 11 };
    /// <summary>
    /// Rows are indexed by alter + 1 (flat, natural, sharp) and columns by letter position, so B
    /// with alter -1 is named "B", B natural "H" and F sharp "Fis".
    /// </summary>
    private static readonly string[][] german = new[]
    {
        new[] { "Ces", "Des", "Es", "Fes", "Ges", "As", "B" },
        new[] { "C", "D", "E", "F", "G", "A", "H" },
        new[] { "Cis", "Dis", "Eis", "Fis", "Gis", "Ais", "His" },
    };
    /// <summary>
    /// Matches "D.C.", "DC" or "da capo" at the start of the text, followed by whitespace or the
    /// end, in any case. So "D.C. al Fine" is a jump but "DCX" is not.
    /// </summary>
    private static readonly RegExp capo = new("^(d\\.?\\s?c\\.?|da capo)(\\s|$)", "i");
    private static readonly RegExp dal_segno = new("^(d\\.?\\s?s\\.?|dal segno)(\\s|$)", "i");
    /// <summary>
    /// Only the whole text "fine" or "fine." counts. Longer words that merely contain "fine" are
    /// judged by says_fine, and only after a jump has matched.
    /// </summary>
    private static readonly RegExp fine_word = new("^fine\\.?$", "i");
    private static readonly RegExp to_coda_words = new("^(to coda|al coda)", "i");
    /// <summary>
    /// says_fine and says_coda are unanchored because they pick a jump's target anywhere in the
    /// words, as in "D.S. al Coda".
    /// </summary>
    private static readonly RegExp says_fine = new("fine", "i");
    private static readonly RegExp says_coda = new("coda", "i");
    /// <summary>
    /// Rehearsal text made only of digits becomes an entry mark. Any other rehearsal text names the
    /// measure's section.
    /// </summary>
    private static readonly RegExp digits = new("^\\d+$", "");

    /// <summary>
    /// The phonetic mode decides whether spoken lyric lines replace, join or stay apart from the
    /// written lines when read() merges them.
    /// </summary>
    public score_reader(xml_document document, spoken_words phonetic)
    {
        source = document;
        spoken_mode = phonetic;
        score = new music_score(source);
        verse_numbers = new List<string>();
        listed_parts = new xml_selector("part-list > score-part");
        instrument_sound = new xml_selector("score-instrument > instrument-sound");
        staccato = new xml_selector("articulations > staccato");
        accent = new xml_selector("articulations > accent");
        breath_mark = new xml_selector("articulations > breath-mark");
        actual_notes = new xml_selector("time-modification > actual-notes");
    }

    /// <summary>
    /// Returns the trimmed text of the named child, or null when the child is absent, so callers
    /// can supply defaults with ??.
    /// </summary>
    private static string? text_of(xml_element inside, string name)
    {
        xml_element? found = inside.child(name);
        return found == null ? null : loose.trimmed(found.text);
    }

    public music_score read()
    {
        xml_element root = source.root;
        var listings = new Dictionary<string, part_listing>();
        foreach (xml_element listed in listed_parts.all(root))
        {
            xml_element? sound = instrument_sound.first(listed);
            string name = sound == null ? "" : loose.trimmed(sound.text);
            // The sound id is matched by prefix, so an id such as "keyboard.piano.grand" counts as
            // piano. A missing or unrecognised sound makes the part a voice.
            part_sound kind = name.StartsWith("keyboard.piano", System.StringComparison.Ordinal)
                ? part_sound.piano
                : name.StartsWith("pluck.guitar", System.StringComparison.Ordinal)
                    ? part_sound.guitar
                    : part_sound.voice;
            // Listings are keyed by id, and when two listings share an id the later one wins.
            listings[id_of(listed)] = new part_listing(text_of(listed, "part-name") ?? "", text_of(listed, "part-abbreviation") ?? "", kind);
        }
        foreach (xml_element element in root.children("part"))
        {
            // A part with no matching listing gets empty name and abbreviation and a voice sound,
            // and part() then builds numbered fallback names.
            listings.TryGetValue(id_of(element), out part_listing? found);
            score.parts.Add(part(element, score.parts.Count, found ?? new part_listing("", "", part_sound.voice)));
        }

        score_measure? first_with_tempo = score.measures.FirstOrDefault(measure => measure.tempos.Count > 0);
        // The starting tempo is the earliest change in the first measure that has any, or music_xml.default_tempo when
        // there is none.
        double running = first_with_tempo?.tempos.OrderBy(change => change.at).First().bpm ?? music_xml.default_tempo;
        score.tempo = running;
        // fifths, time and ending carry forward from measure to measure. Their starting values (no
        // accidentals, 4/4, no volta) apply until a measure supplies its own.
        int fifths = 0;
        time_signature time = new(4, 4);
        double measure_start = 0;
        List<int>? ending = null;
        for (int index = 0; index < score.measures.Count; index++)
        {
            score_measure measure = score.measures[index];
            // A measure without its own key takes the carried one. One with a key keeps it, but
            // its show flag survives only past the first measure and only when the key differs
            // from the carried one, so a restated unchanged key is not flagged.
            if (!measure.show_key) measure.fifths = fifths;
            else measure.show_key = index > 0 && measure.fifths != fifths;
            if (!measure.show_time) measure.time = time;
            fifths = measure.fifths;
            time = measure.time;
            // A non-null endings list marks a volta start in this measure. An empty list, which
            // comes from an ending number with no positive whole numbers, clears the open bracket
            // instead.
            if (measure.endings != null) ending = measure.endings.Count > 0 ? measure.endings : null;
            // Every measure inside an open ending gets a bracket: the second argument is true only
            // where the ending starts, and the third passes this measure's stop type.
            measure.volta = ending == null ? null : new volta_bracket(ending, measure.endings != null, measure.ending_stop);
            // The bracket closes after a measure that stops the ending or ends a repeat, so the
            // following measures get no volta.
            if (!string.IsNullOrEmpty(measure.ending_stop) || measure.repeat_end) ending = null;
            // The negated comparison also catches NaN. A measure with no length of its own falls
            // back to the time signature in quarter notes: 3/4 gives 3 * 4 / 4 = 3, and 6/8 gives
            // 6 * 4 / 8 = 3.
            if (!(measure.duration > 0)) measure.duration = time.beats * 4.0 / time.beat_type;
            // Start positions accumulate, so a measure's start is the sum of all earlier
            // durations, and the final sum becomes score.duration.
            measure.start = measure_start;
            measure_start += measure.duration;

            measure.tempos = measure.tempos.OrderBy(change => change.at).ToList();
            measure.chords = measure.chords.OrderBy(chord => chord.at).ToList();
            // tempo_start is the tempo in force when the measure begins, which is the last change
            // of any earlier measure. A measure's own changes only affect the measures after it.
            measure.tempo_start = running;
            if (measure.tempos.Count > 0) running = measure.tempos[^1].bpm;
            // The last measure is final unless it ends a repeat. A light-heavy barline read in
            // barline() may already have set final on any measure.
            if (index == score.measures.Count - 1 && !measure.repeat_end) measure.final = true;

            // A jump whose words gave no target (jump_to still null) aims at the coda if any
            // measure has a to-coda mark, else at fine if any measure has one, else at the empty
            // string.
            if (measure.jump != null && measure.jump_to == null)
                measure.jump_to = score.measures.Any(other => other.to_coda) ? "coda" : score.measures.Any(other => other.fine) ? "fine" : "";
        }
        score.duration = measure_start;

        // Labels sort by their leading whole number first and then by ordinal text, so "10"
        // follows "2" rather than "1".
        List<string> numbers = verse_numbers.OrderBy(label => loose.leading_whole(label)).ThenBy(label => label, System.StringComparer.Ordinal).ToList();
        bool both = spoken_mode == spoken_words.both;
        score.verses = both ? numbers.Count * 2 : numbers.Count;
        // With labels ["1","2"], both gives four verses named "p1","1","p2","2". The on mode gives
        // only "p1","p2", and any other mode keeps ["1","2"].
        score.verse_numbers = both ? numbers.SelectMany(label => new[] { "p" + label, label }).ToList() : spoken_mode == spoken_words.on ? numbers.Select(label => "p" + label).ToList() : numbers;
        score.phonetic = spoken_mode;

        foreach (score_part each_part in score.parts)
        {
            direction_mark? start = null;
            int start_measure = 0;
            for (int index = 0; index < each_part.measures.Count; index++)
            {
                foreach (note_event sung in each_part.measures[index].events)
                {
                    if (!sung.rest) each_part.has_notes = true;
                    // Spoken labels keep their leading `p`, so it is removed before the lookup to
                    // match the stored verse label.
                    foreach (lyric_syllable line in sung.lyrics) line.verse = numbers.IndexOf(line.number);
                    foreach (lyric_syllable spoken in sung.spoken) spoken.verse = numbers.IndexOf(spoken.number.Substring(1));
                    if (sung.spoken.Count > 0) score.has_phonetic = true;
                    if (both)
                    {
                        // In both mode, verse index i becomes 2i for the spoken line and 2i + 1
                        // for the written one, which lines up with the interleaved names. For
                        // example, written "2" with index 1 goes to slot 3, named "2".
                        foreach (lyric_syllable said in sung.spoken) said.verse *= 2;
                        foreach (lyric_syllable written in sung.lyrics) written.verse = written.verse * 2 + 1;
                        sung.lyrics = sung.spoken.Concat(sung.lyrics).OrderBy(syllable => syllable.verse).ToList();
                    }
                    else if (spoken_mode == spoken_words.on)
                    {
                        // In on mode each verse slot shows the spoken syllable where one exists;
                        // otherwise the written syllable fills that slot through lent().
                        sung.lyrics = sung.spoken.Concat(sung.lyrics.Where(written => !sung.spoken.Any(said => said.verse == written.verse)).Select(written => written.lent()).ToList()).OrderBy(syllable => syllable.verse).ToList();
                    }
                }

                // Marks are taken in order of position so that a start and its stop in the same
                // measure pair correctly. start and start_measure survive across measures, so a
                // wedge can span several measures.
                foreach (direction_mark new_mark in each_part.measures[index].marks.OrderBy(found => found.at).ToList())
                {
                    if (new_mark.kind != mark_kind.wedge) continue;
                    // Any wedge type other than "stop" opens a span, and a second opening before a
                    // stop replaces the first. A stop with nothing open is ignored.
                    if (new_mark.value != "stop") { start = new_mark; start_measure = index; }
                    else if (start != null)
                    {
                        each_part.wedges.Add(new wedge_span(start.value, start_measure, start.at, start.element, index, new_mark.at, new_mark.element));
                        start = null;
                    }
                }
            }
        }

        return score;
    }

    /// <summary>
    /// Elements without an id all share the key "\0", so an unnamed part picks up the listing of an
    /// unnamed score-part.
    /// </summary>
    private static string id_of(xml_element element) => element.attribute("id") ?? "\0";

    private score_part part(xml_element element, int index, part_listing listing)
    {
        // The abbreviation falls back to the name and then to the 1-based part number. One
        // trailing period is removed, so "Sop." becomes "Sop".
        string abbreviation = listing.abbreviation.Length > 0 ? listing.abbreviation : listing.name.Length > 0 ? listing.name : $"{index + 1}";
        score_part made = new(element, index, listing.name.Length > 0 ? listing.name : $"Stimme {index + 1}", abbreviation.EndsWith('.') ? abbreviation.Substring(0, abbreviation.Length - 1) : abbreviation, listing.sound);
        // divisions is the number of duration units per quarter note. It stays in force across
        // measures until an attributes element changes it.
        double divisions = 1;
        // The first voice seen in the part is the only one whose notes are kept. Notes in other
        // voices still move the time cursor.
        string? voice_one = null;
        bool clef_set = false;
        staff_clef held = made.clef;
        staff_clef? new_clef = null;
        // Open slurs are keyed by slur number for the whole part, so a slur can start in one
        // measure and stop in a later one.
        Dictionary<string, note_event> open_slurs = new();
        List<grace_note> pending = new();

        int measure_index = -1;
        foreach (xml_element mxml in element.children("measure"))
        {
            measure_index++;
            // The first part to reach a new measure index creates the shared measure, named by its
            // number attribute or else by its 1-based position.
            if (measure_index == score.measures.Count) score.measures.Add(new score_measure(mxml.attribute("number") ?? $"{measure_index + 1}"));
            score_measure measure = score.measures[measure_index];
            List<note_event> events = new();
            List<direction_mark> marks = new();
            // carried is the clef in force as the measure begins. A clef change deferred from the
            // previous measure takes effect here, and comparing carried with held at the end of
            // the measure shows whether the clef changed.
            staff_clef carried = held;
            if (new_clef != null) { held = new_clef; new_clef = null; }

            // cursor and high are counted in divisions. Positions are divided by divisions and
            // snapped only when stored, so they are in quarter notes.
            double cursor = 0;
            double high = 0;
            note_event? last = null;

            var children = mxml.elements.ToList();
            foreach (xml_element inside in children)
            {
                switch (inside.name)
                {
                    case "attributes":
                    {
                        string? divs = text_of(inside, "divisions");
                        // An empty or unreadable divisions value leaves or sets the factor 1,
                        // which avoids dividing by zero later.
                        if (!string.IsNullOrEmpty(divs)) divisions = loose.otherwise(loose.number(divs), 1);
                        xml_element? key = inside.child("key");
                        xml_element? time = inside.child("time");
                        xml_element? clef = inside.child("clef");
                        // Only the first part (index 0) sets key and time, because these live on
                        // the shared measure.
                        if (index == 0 && key != null) { measure.fifths = loose.whole(text_of(key, "fifths"), 0); measure.show_key = true; }
                        if (index == 0 && time != null) { measure.time = new time_signature(loose.whole(text_of(time, "beats"), 4), loose.whole(text_of(time, "beat-type"), 4)); measure.show_time = true; }
                        if (clef != null)
                        {
                            string sign = text_of(clef, "sign") ?? "G";
                            // The default staff line depends on the sign: F uses 4, C uses 3, and
                            // any other sign uses 2.
                            staff_clef now = new(sign, loose.whole(text_of(clef, "line"), sign == "F" ? 4 : sign == "C" ? 3 : 2), loose.whole(text_of(clef, "clef-octave-change"), 0));
                            // The part's first clef applies backwards to every measure already
                            // read and never counts as a change. A later clef that comes before
                            // any note applies to this measure, and one that comes mid-measure is
                            // deferred to the next measure.
                            if (!clef_set) { clef_set = true; made.clef = now; held = now; carried = now; for (int earlier = 0; earlier < made.measures.Count; earlier++) made.measures[earlier] = made.measures[earlier] with { clef = now }; }
                            else if (cursor == 0 && events.Count == 0) held = now;
                            else new_clef = now;
                        }
                        break;
                    }
                    case "note":
                    {
                        string voice = text_of(inside, "voice") ?? "1";
                        voice_one ??= voice;
                        xml_element? grace = inside.child("grace");
                        // Grace notes of the kept voice collect in pending. A chord grace adds its
                        // head to the latest grace note, and the slash attribute and type (default
                        // eighth) describe its look.
                        if (grace != null)
                        {
                            if (voice != voice_one) break;
                            if (inside.child("chord") != null && pending.Count > 0)
                                pending[^1].heads.Add(head(inside));
                            else
                                pending.Add(new grace_note(head(inside), grace.attribute("slash") == "yes", text_of(inside, "type") ?? "eighth"));
                            break;
                        }
                        // Chord members add no time of their own. They join the previous kept
                        // event only if that event is a pitched note in voice one, and their
                        // notations attach to that same event.
                        if (inside.child("chord") != null)
                        {
                            if (voice == voice_one && last != null && !last.rest && inside.child("pitch") != null)
                            {
                                last.heads.Add(head(inside));
                                notations(inside, last, made, open_slurs);
                            }
                            break;
                        }
                        // For example, with divisions 2, a note at cursor 4 with duration 3 starts
                        // at 2 quarters, lasts 1.5 and moves the cursor to 7. The cursor advances
                        // before the voice check so that other voices keep later backups aligned.
                        double span = loose.number(text_of(inside, "duration"));
                        double start = music_xml.snap(cursor / divisions);
                        cursor += span;
                        high = Math.Max(high, cursor);
                        if (voice != voice_one) break;
                        last = note(inside, start, music_xml.snap(span / divisions));
                        if (!last.rest)
                        {
                            // Pending grace notes attach to the next real note. A rest leaves them
                            // waiting for the note after it.
                            last.graces = pending;
                            pending = new();
                        }
                        notations(inside, last, made, open_slurs);
                        events.Add(last);
                        break;
                    }
                    case "backup":
                        // A backup never moves the cursor before the start of the measure.
                        cursor = Math.Max(0, cursor - loose.number(text_of(inside, "duration")));
                        break;
                    case "forward":
                        cursor += loose.number(text_of(inside, "duration"));
                        high = Math.Max(high, cursor);
                        break;
                    case "direction":
                    {
                        double ahead = loose.otherwise(loose.number(text_of(inside, "offset")), 0);
                        // The offset is in divisions, like the cursor. Only the first part passes
                        // the measure for heading text and tempo, while bar is always passed for
                        // jumps and sections.
                        direction(inside, Math.Max(0, music_xml.snap((cursor + ahead) / divisions)), marks, index == 0 ? measure : null, measure);
                        break;
                    }
                    case "harmony":
                    {
                        chord_symbol? read = chord_symbols.read(inside);
                        if (read == null) break;
                        read.at = Math.Max(0, music_xml.snap((cursor + loose.otherwise(loose.number(text_of(inside, "offset")), 0)) / divisions));
                        // Only one chord symbol is kept per position in the shared measure, so the
                        // first one read there wins, even across parts.
                        if (!measure.chords.Any(other => other.at == read.at)) measure.chords.Add(read);
                        break;
                    }
                    case "sound":
                        // Tempo from a sound element comes only from the first part, but jump and
                        // navigation attributes are read from every part.
                        if (index == 0) tempo(inside, music_xml.snap(cursor / divisions), measure);
                        jumps(inside, measure);
                        break;
                    case "barline":
                        if (index == 0) barline(inside, measure);
                        break;
                }
            }

            // Chord heads are ordered by diatonic step, so the lowest note comes first whatever
            // order the file lists them in.
            foreach (note_event note_found in events) note_found.heads = note_found.heads.OrderBy(found => found.step).ToList();
            // The shared measure takes the longest length reached by any part. A measure with no
            // timed content keeps 0, and read() then fills it from the time signature.
            measure.duration = Math.Max(measure.duration, music_xml.snap(high / divisions));
            bool ordinary = carried.sign == held.sign && carried.line == held.line && carried.octave == held.octave;
            // The clef-change flag is never set on the part's first measure.
            made.measures.Add(new part_measure(mxml, events, marks, held, measure_index > 0 && !ordinary));
        }

        return made;
    }

    private static note_head head(xml_element element)
    {
        xml_element? pitch = element.child("pitch");
        // A missing pitch defaults to C4 with no alteration, and an unknown letter uses position 0
        // while keeping its raw text as the name.
        string step = pitch != null ? text_of(pitch, "step") ?? "C" : "C";
        int octave = loose.whole(pitch != null ? text_of(pitch, "octave") : null, 4);
        int altered = (int)JsMath.round(loose.otherwise(loose.number(pitch != null ? text_of(pitch, "alter") : null), 0));
        int at = step.Length == 1 ? letters.IndexOf(step.ToUpperInvariant()[0]) : -1;
        int position = Math.Max(at, 0);
        string? accidental = text_of(element, "accidental");
        // The step counts diatonic positions (C4 = 4 * 7 + 0 = 28). The pitch uses 12 * (octave +
        // 1) + semitone + alter, so C4 = 60 and F#4 = 60 + 5 + 1 = 66. German names are used only
        // for alterations from -1 to 1, and only sharp, flat and natural accidentals are kept.
        note_head made = new(element, octave * 7 + position, 12 * (octave + 1) + semitones[position] + altered, at >= 0 && altered >= -1 && altered <= 1 ? german[altered + 1][at] : step, accidental is "sharp" or "flat" or "natural" ? accidental : null);
        // A note that both ends one tie and starts another has both flags set.
        foreach (xml_element tie in element.children("tie"))
        {
            if (tie.attribute("type") == "start") made.tie_start = true;
            if (tie.attribute("type") == "stop") made.tie_stop = true;
        }
        return made;
    }

    private note_event note(xml_element element, double at, double duration)
    {
        xml_element? rest = element.child("rest");
        string? type = text_of(element, "type");
        // A rest counts as a whole-measure rest when it says measure="yes" or has no type. A
        // missing type reads as "whole".
        note_event made = new(element, at, duration) { type = type ?? "whole", dots = element.children("dot").Count, rest = rest != null, measure_rest = rest != null && (rest.attribute("measure") == "yes" || string.IsNullOrEmpty(type)) };
        // Rests return here, so they get no heads, beams or lyrics.
        if (rest != null) return made;
        made.heads.Add(head(element));
        // Beams are keyed by beam level (default "1"), so each level keeps its own begin, continue
        // or end state.
        foreach (xml_element mark in element.children("beam")) made.beams[mark.attribute("number") ?? "1"] = loose.trimmed(mark.text);
        foreach (xml_element lyric in element.children("lyric"))
        {
            // Several text elements in one lyric are joined with an undertie to form one elided
            // syllable. An empty result adds no syllable.
            string said = loose.trimmed(string.Join("‿", lyric.children("text").Select(found => found.text)));
            if (said.Length == 0) continue;
            string number = lyric.attribute("number") ?? "1";
            // The spoken line carries the same number with a leading `p`.
            bool spoken = lyric.attribute("name") == "phonetic" && music_xml.says_spoken(number);
            string verse = spoken ? number.Substring(1) : number;
            // Spoken and written lines of the same verse share one label here, which read() later
            // splits into two slots or merges, depending on the phonetic mode.
            if (!verse_numbers.Contains(verse)) verse_numbers.Add(verse);
            (spoken ? made.spoken : made.lyrics).Add(new lyric_syllable(lyric, number, said, text_of(lyric, "syllabic") ?? "single", spoken, false));
        }
        return made;
    }

    private void notations(xml_element element, note_event sung, score_part made, Dictionary<string, note_event> open_slurs)
    {
        foreach (xml_element notation in element.children("notations"))
        {
            if (staccato.first(notation) != null) sung.staccato = true;
            if (accent.first(notation) != null) sung.accent = true;
            if (notation.child("fermata") != null) sung.fermata = true;
            xml_element? breath = breath_mark.first(notation);
            if (breath != null)
            {
                string shape = loose.trimmed(breath.text);
                // A breath mark with no text defaults to the comma shape.
                sung.breath = shape.Length > 0 ? shape : "comma";
                sung.breath_element = breath;
            }
            foreach (xml_element bracket in notation.children("tuplet"))
            {
                string? kind = bracket.attribute("type");
                if (kind != "start" && kind != "stop") continue;
                sung.tuplet ??= new tuplet_mark();
                // The tuplet's count is read from the note's own time-modification rather than the
                // bracket, with 3 as the default.
                if (kind == "start") sung.tuplet.start = loose.whole(actual_notes.first(element)?.text, 3);
                else sung.tuplet.stop = true;
            }
            foreach (xml_element bind in notation.children("slur"))
            {
                string id = bind.attribute("number") ?? "1";
                string? kind = bind.attribute("type");
                // A new start with the same number replaces any slur still open under it. A stop
                // with no open start is ignored, and a slur that starts and stops on the same
                // event is dropped.
                if (kind == "start") open_slurs[id] = sung;
                else if (kind == "stop" && open_slurs.ContainsKey(id))
                {
                    note_event begun = open_slurs[id];
                    open_slurs.Remove(id);
                    if (!ReferenceEquals(begun, sung)) made.slurs.Add(new slur_span(begun, sung));
                }
            }
        }
    }

    /// <summary>
    /// Appends with the separator only when text is non-empty, so the first piece is stored without
    /// a leading separator.
    /// </summary>
    private static string joined(string text, string between, string more) => text.Length > 0 ? text + between + more : more;

    /// <summary>
    /// Records segno, coda, jump, fine and to-coda on the measure from sound attributes,
    /// direction-type children and the words text. It returns whether any navigation was found,
    /// which direction() uses to keep those words from also appearing as marks.
    /// </summary>
    private static bool jumps(xml_element? sound, score_measure measure, string said = "", List<xml_element>? types = null)
    {
        bool has(string name) => sound != null && sound.has_attribute(name);
        bool found = false;
        if ((types != null && types.Any(inside => inside.name == "segno")) || has("segno")) { measure.segno = true; found = true; }
        if ((types != null && types.Any(inside => inside.name == "coda")) || has("coda")) { measure.coda = true; found = true; }
        bool capo_said = has("dacapo") || capo.test(said);
        bool d_s_said = has("dalsegno") || dal_segno.test(said);
        // Dal segno wins over da capo when both are present. This branch returns early, so fine
        // and to-coda are not recorded for a jump direction.
        if (capo_said || d_s_said)
        {
            measure.jump = d_s_said ? "ds" : "dc";
            // For example, "D.C. al Fine" gives target "fine". Words that name neither target give
            // "", while a jump from attributes alone (no words) leaves null for read() to resolve.
            measure.jump_to = says_fine.test(said) ? "fine" : says_coda.test(said) ? "coda" : said.Length > 0 ? "" : null;
            return true;
        }
        if (has("fine") || fine_word.test(said)) { measure.fine = true; found = true; }
        if (has("tocoda") || to_coda_words.test(said)) { measure.to_coda = true; found = true; }
        return found;
    }

    private static void direction(xml_element element, double at, List<direction_mark> marks, score_measure? measure, score_measure bar)
    {
        // Gathers the children of all direction-type elements, so the jump search sees every
        // words, segno and coda item together.
        var parts = element.children("direction-type").SelectMany(type => type.elements).ToList();
        bool navigation = jumps(element.child("sound"), bar, string.Join(" ", parts.Where(inside => inside.name == "words").Select(inside => loose.trimmed(inside.text))), parts);
        bool tempo_said = tempo_words.said_by(element);
        foreach (xml_element block in element.children("direction-type"))
            foreach (xml_element inside in block.elements)
            {
                string text = loose.trimmed(inside.text);
                string printed = measure != null && inside.name == "metronome" ? metronome_marks.shown(inside) : "";
                // When the direction is a navigation instruction, its words, segno and coda
                // children are not added again as marks or text.
                if (navigation && inside.name is "words" or "segno" or "coda") continue;
                // A dynamics mark takes the name of its first child element as its value, and a
                // wedge takes its type attribute.
                if (inside.name == "dynamics" && inside.first_element != null) marks.Add(new direction_mark(at, mark_kind.@dynamic, inside.first_element.name, inside));
                else if (inside.name == "wedge") marks.Add(new direction_mark(at, mark_kind.wedge, inside.attribute("type"), inside));
                else if (inside.name == "rehearsal" && digits.test(text)) marks.Add(new direction_mark(at, mark_kind.entry, text, inside));
                else if (inside.name == "rehearsal" && text.Length > 0) { bar.section ??= text; }
                else if (inside.name == "words" && text.Length > 0 && (measure == null || inside.attribute("font-style") == "italic"))
                    marks.Add(new direction_mark(at, mark_kind.words, text, inside));
                else if (measure != null && inside.name == "words" && text.Length > 0)
                {
                    if (tempo_said) measure.tempo_text = joined(measure.tempo_text, " ", text);
                    else measure.expression_text = joined(measure.expression_text, " ", text);
                }
                else if (measure != null && printed.Length > 0) measure.tempo_text = joined(measure.tempo_text, "  ", printed);
            }
        // Tempo changes are recorded only for the first part.
        if (measure == null) return;
        double bpm = loose.number(element.child("sound")?.attribute("tempo"));
        // A positive sound tempo takes priority. Otherwise the first metronome that yields a
        // positive tempo is used, and if none does no tempo change is added.
        if (!(bpm > 0)) bpm = parts.Where(inside => inside.name == "metronome").Select(metronome_marks.tempo).FirstOrDefault(found => found > 0);
        if (bpm > 0) measure.tempos.Add(new tempo_change(at, bpm));
    }

    private static void tempo(xml_element sound, double at, score_measure measure)
    {
        double bpm = loose.number(sound.attribute("tempo"));
        // Zero, negative or unreadable tempo attributes add no change.
        if (bpm > 0) measure.tempos.Add(new tempo_change(at, bpm));
    }

    private static void barline(xml_element element, score_measure measure)
    {
        xml_element? repeat = element.child("repeat");
        xml_element? end = element.child("ending");
        if (repeat != null && repeat.attribute("direction") == "forward") measure.repeat_start = true;
        // A backward repeat without a times attribute plays twice.
        if (repeat != null && repeat.attribute("direction") == "backward") { measure.repeat_end = true; measure.repeat_times = loose.whole(repeat.attribute("times"), 2); }
        if (end != null && end.attribute("type") == "start")
        {
            List<int> numbers = new();
            string word = "";
            // A comma is appended so the last word is also flushed. Words are split on commas and
            // whitespace, and only those that read as a positive whole number are kept, so "1, 2"
            // gives two endings.
            foreach (char found in end.attribute("number") + ",")
                if (found == ',' || loose.is_space(found)) { if (loose.whole(word, 0) > 0) numbers.Add(loose.whole(word, 0)); word = ""; }
                else word += found;
            measure.endings = numbers;
        }
        // Any ending type other than start, such as stop or discontinue, is stored as the stop
        // type, and a missing type is treated as "stop".
        if (end != null && end.attribute("type") != "start") measure.ending_stop = end.attribute("type") ?? "stop";
        // A light-heavy bar marks the end of the piece only when it carries no repeat sign.
        if (text_of(element, "bar-style") == "light-heavy" && repeat == null) measure.final = true;
        if (text_of(element, "bar-style") == "light-light") measure.double_bar = true;
    }
}
