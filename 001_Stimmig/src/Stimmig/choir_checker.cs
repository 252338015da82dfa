/*
 * Checks a MusicXML text against what Stimmig can read and writes a plain-text report about it.
 * report() parses the text into an xml_document and a music_score, then runs raw_checks,
 * measure_checks and note_checks in that order. The three checks add to the shared errors and
 * warnings lists, and the raw checks often compare the raw XML with what the parsed score kept.
 * The report then shows a summary, the collected messages, a bar-by-bar listing limited to the
 * measures from..to, and each verse's words. Every private method reads document and score, so it
 * only works after report() has set them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JavaScript;

namespace Stimmig
{
    // Checks a music file, printing notes and lyrics as Stimmig reads them.

    sealed class choir_checker
    {
        /// <summary>
        /// from and to bound the measure numbers that listing() prints; when to is below from,
        /// every measure is printed.
        /// </summary>
        public choir_checker(string text, int from, int to)
        {
            this.text   = text;
            this.from   = from;
            this.to     = to;
            // Both lists start empty for each checker, so the result line of a report counts only
            // that report's findings.
            this.errors   = new List<string>();
            this.warnings = new List<string>();
        }

        /// <summary>
        /// The source text is kept until report() parses it.
        /// </summary>
        private string text;
        private int from, to;
        /// <summary>
        /// The checks fill these lists and report() prints them; any error turns the final RESULT
        /// line into a refusal, while warnings never change it.
        /// </summary>
        private List<string> errors, warnings;
        /// <summary>
        /// document and score stay null until report() parses the text, and every other member
        /// depends on them.
        /// </summary>
        private music_score score;
        private xml_document document;

        // All checks at once.  Every line ends with a line end.
        public string report()
        {
            // The heading is always the first line, even when parsing fails.
            var lines = new List<string> { "STIMMIG CHECK" };

            // Both reads sit in one try, so a failure in either one ends the report here with only
            // the heading and the refusal.
            try
            {
                this.document = xml.read(this.text);
                this.score = music_xml.read(this.document, spoken_words.off);
            }
            catch (Exception error)
            {
                lines.Add("RESULT: Stimmig refuses this file: " + error.Message);
                // This early return skips every check, so nothing below runs on a half-read file.
                return string.Join("\n", lines) + "\n";
            }

            // All three checks must run before summary() and the message lists are written,
            // because they only append to errors and warnings.
            this.raw_checks();
            this.measure_checks();
            this.note_checks();

            // The summary comes before the messages, so a reader sees what was read before being
            // told what is wrong with it.
            lines.AddRange(this.summary());
            lines.Add(
                this.errors.Count == 0 ? "Errors: none"
                    : "Errors: " + this.errors.Count
                );
            foreach (string found in this.errors)
            {
                lines.Add("  - " + found);
            }
            lines.Add(
                this.warnings.Count == 0 ? "Warnings: none"
                    : "Warnings: " + this.warnings.Count
                );
            foreach (string found in this.warnings)
            {
                lines.Add("  - " + found);
            }

            lines.Add("");
            lines.Add("== Notes as Stimmig reads them ==");
            lines.AddRange(this.listing());

            lines.Add("");
            lines.Add("== Words as they are sung ==");
            lines.AddRange(this.words());

            lines.Add("");
            // Only errors decide the verdict; a file with warnings alone is still reported as
            // read.
            lines.Add(
                this.errors.Count == 0
                    ? "RESULT: Stimmig reads this file as above."
                    : "RESULT: fix the errors: Stimmig refuses the file or loses what they name."
                );
            return string.Join("\n", lines) + "\n";
        }

        // What music_score would pass over in silence, on the file as written.
        private void raw_checks()
        {
            // Parts in document order; the loops below look one up by part.index, so each score
            // part's index must be its position among the <part> elements.
            var part_elements = this.document.root.children("part");
            var counts = part_elements.Select(part => part.children("measure").Count).ToList();
            // Any two differing counts trigger this; for example, counts 32, 32, 31 give two
            // distinct values and one error that lists every part with its count.
            if (counts.Distinct().Count() > 1)
            {
                this.errors.Add(
                    "the parts have different numbers of measures (" +
                    string.Join(", ", this.score.parts.Select(part => this.label(part) + " " + counts[part.index])) +
                    "): Stimmig refuses to practise such a piece"
                    );
            }

            // The voices a part's notes belong to, in document order.
            List<string> voices(xml_element part_element)
            {
                // A note without <voice> counts as voice "1". Distinct keeps the order of first
                // appearance, so element 0 is the voice of the part's first note.
                return part_element.descendants("note")
                    .Select(note => note.child("voice") == null
                        ? "1" : loose.trimmed(note.child("voice").text))
                    .Distinct().ToList();
            }

            // The <staves> a part declares, other than one.
            List<string> staves(xml_element part_element)
            {
                // Only declarations other than "1" are kept, so <staves>1</staves> raises nothing.
                return part_element.descendants("staves")
                    .Select(found => loose.trimmed(found.text)).Where(found => found != "1").ToList();
            }

            foreach (score_part part in this.score.parts)
            {
                var part_element = part_elements[part.index];

                // The file's own name: the score falls back to "Stimme" and the number where it has none.
                var listed = this.document.root.query_all("part-list > score-part").Find(entry => entry.attribute("id") == part_element.attribute("id"));
                if (loose.trimmed(listed?.child("part-name")?.text ?? "").Length == 0)
                {
                    this.warnings.Add(
                        "part " + (part.index + 1) + " has no name (<part-name>)"
                        );
                }

                // Every <note> under the part, including grace and chord notes; the checks below
                // filter them as each one needs.
                var notes = part_element.descendants("note");
                var found_voices = voices(part_element);
                if (found_voices.Count > 1)
                {
                    this.errors.Add(
                        this.label(part) + " has " + found_voices.Count +
                        " voices (" + string.Join(", ", found_voices) + "): Stimmig reads voice " +
                        found_voices[0] + " only. Give every sung voice a part of its own"
                        );
                }
                var found_staves = staves(part_element);
                // Staff numbers as the notes give them, with "1" for a note that has none; two or
                // more distinct values mean notes on more than one staff.
                var found_staffs = notes.Select(note =>
                    note.child("staff") == null
                        ? "1" : loose.trimmed(note.child("staff").text))
                    .Distinct().ToList();
                // A piano part's treble on one staff and its bass on another:
                // each staff a part of its own, as everywhere else.
                if (found_staves.Count > 0 || found_staffs.Count > 1)
                {
                    this.errors.Add(
                        this.label(part) + " has more than one staff: Stimmig reads one. Give every staff a part of its own, and every voice on it too"
                        );
                }
                // Grace notes and chord notes are exempt; any other note without <duration> is an
                // error.
                if (notes.Any(note =>
                    note.child("grace") == null && note.child("chord") == null
                    && note.child("duration") == null))
                {
                    this.errors.Add(this.label(part) + " has notes without <duration>");
                }
                if (notes.Any(note =>
                    note.child("rest") != null && note.child("lyric") != null))
                {
                    this.warnings.Add(
                        this.label(part) + " has words under rests, which Stimmig drops"
                        );
                }
                // The distinct accidental names other than sharp, flat and natural, e.g.
                // double-sharp; blank ones are dropped.
                var accidentals = notes
                    .Select(note => note.child("accidental") == null
                        ? "" : loose.trimmed(note.child("accidental").text))
                    .Where(sign => sign.Length > 0 &&
                        sign != "sharp" && sign != "flat" && sign != "natural")
                    .Distinct().ToList();
                if (accidentals.Count > 0)
                {
                    this.warnings.Add(
                        this.label(part) + " has accidentals Stimmig shows no sign for (" +
                        string.Join(", ", accidentals) + "); it plays their pitch"
                        );
                }
                if (notes.Any(note => note.descendants("ornaments").Count > 0))
                {
                    this.warnings.Add(
                        this.label(part) + " has ornaments, which Stimmig neither shows nor plays"
                        );
                }
                // Any <forward> in the part, in any measure, gives this one warning.
                if (part_element.descendants("forward").Count > 0)
                {
                    this.warnings.Add(
                        this.label(part) + " has gaps (<forward>), which the notes written back do not show: write them as rests"
                        );
                }
                // Counts the crescendo and diminuendo marks the score kept in its measures,
                // against the hairpins it built in part.wedges; with 3 such marks and 2 hairpins,
                // the message names 1.
                var written_wedges = part.measures.Sum(measure => measure.marks.Count(
                    mark => mark.kind == mark_kind.@wedge &&
                            (mark.value == "crescendo" || mark.value == "diminuendo")));
                if (written_wedges > part.wedges.Count)
                {
                    this.errors.Add(
                        this.label(part) + " has " + (written_wedges - part.wedges.Count) +
                        " hairpin(s) that Stimmig leaves out: not ended, or begun again before the end"
                        );
                }
                if (notes.Any(note => note.descendants("tenuto").Count > 0))
                {
                    this.warnings.Add(
                        this.label(part) + " has tenuto marks, which Stimmig neither shows nor plays"
                        );
                }
                if (notes.Any(note =>
                    note.child("grace") != null && note.descendants("slur").Count > 0))
                {
                    this.warnings.Add(
                        this.label(part) + " has slurs on grace notes, which Stimmig leaves out"
                        );
                }
                // Slur starts on notes that are not grace notes, compared with the slur spans the
                // score built; with 5 starts and 4 spans, 1 is reported. Grace-note slurs are left
                // out here because the warning above already names them.
                var written_slur_starts = notes
                    .Where(note => note.child("grace") == null)
                    .Sum(note => note.descendants("slur")
                        .Count(slur => slur.attribute("type") == "start"));
                if (written_slur_starts > part.slurs.Count)
                {
                    this.errors.Add(
                        this.label(part) + " has " + (written_slur_starts - part.slurs.Count) +
                        " slur(s) that Stimmig leaves out: not ended, ended on the note they begin at, or begun again before the end"
                        );
                }
                if (part_element.descendants("wedge")
                                .Any(wedge => wedge.attribute("type") == "continue"))
                {
                    this.warnings.Add(
                        this.label(part) + " has hairpin continuations (wedge type continue), which Stimmig does not read as MusicXML means them: end the hairpin and begin a new one"
                        );
                }
                // A grace chord counts once, since only grace notes without <chord> are counted,
                // which matches the grace groups attached to the score's events.
                var grace_notes = notes.Count(
                    note => note.child("grace") != null && note.child("chord") == null);
                var played_graces = part.measures.Sum(measure => measure.events.Sum(sung => sung.graces.Count));
                if (grace_notes > played_graces)
                {
                    this.warnings.Add(
                        this.label(part) + " has " + (grace_notes - played_graces) +
                        " grace note(s) Stimmig leaves out: those behind the last note of the part, or in another voice"
                        );
                }
                if (notes.Any(note =>
                    note.child("grace") != null && note.descendants("fermata").Count > 0))
                {
                    this.warnings.Add(
                        this.label(part) + " has fermatas on grace notes, which Stimmig leaves out"
                        );
                }
                // In each measure, the elements after the first <note> are searched for an
                // <attribute> block with a <clef>; a clef before any note is not a change inside
                // the measure. Measures are counted, so two changes in one measure count once.
                var mid_measure_changes = part_element.children("measure").Count(measure =>
                    measure.elements.SkipWhile(found => found.name != "note").ToList()
                        .Any(found => found.name == "attributes" && found.child("clef") != null));
                if (mid_measure_changes > 0)
                {
                    this.warnings.Add(
                        this.label(part) + " changes clef inside a measure " + mid_measure_changes +
                        " time(s); Stimmig changes it from the next measure"
                        );
                }
            }
        }

        // The notes, against the barlines.
        private void measure_checks()
        {
            // Compares each part's measure with its time signature and with the other parts; the
            // score's measures give the time signature and the duration of each measure in
            // quarters.
            var measures = this.score.measures;
            for (var index = 0; index < measures.Count; ++index)
            {
                var measure = measures[index];
                // Capacity in quarters: 3/4 gives 3*4/3... that is, 3*4/4 = 3, and 6/8 gives 6*4/8
                // = 3.
                var capacity = measure.time.beats * 4d / measure.time.beat_type;
                // The first measure, and any measure the first part marks implicit, may be short
                // without a warning.
                var pickup = index == 0 || this.implicit_measure(index);
                foreach (var part in this.score.parts)
                {
                    // A part with fewer measures than the score is simply not checked past its
                    // end; raw_checks already reports the mismatch.
                    if (index >= part.measures.Count)
                    {
                        continue;
                    }

                    // The length is the latest end of any event, at plus duration, so overlapping
                    // voices do not add up; measure rests count 0 and an empty measure is 0 long.
                    double length = part.measures[index].events.Count == 0 ? 0
                        : part.measures[index].events.Max(
                            sung => sung.measure_rest ? 0 : sung.at + sung.duration);
                    var has_measure_rest = part.measures[index].events
                                      .Any(sung => sung.measure_rest);
                    // A measure rest fills whatever the measure needs, so such a part is not
                    // measured here.
                    if (!has_measure_rest)
                    {
                        // The tolerance keeps sums of thirds and other tuplet values from passing
                        // capacity by rounding alone.
                        if (length > capacity + 0.000000001)
                        {
                            this.errors.Add(
                                "m" + measure.number + " is " + choir_checker.quarters(length) +
                                " quarters long in " + this.label(part) + ", the time " +
                                measure.time.beats + "/" + measure.time.beat_type +
                                " has " + choir_checker.quarters(capacity)
                                );
                        }
                        else if (length < measure.duration - 0.000000001)
                        {
                            this.errors.Add(
                                "m" + measure.number + " is " + choir_checker.quarters(length) +
                                " quarters long in " + this.label(part) +
                                ", other voices have " + choir_checker.quarters(measure.duration)
                                );
                        }
                    }
                }

                // A measure short in every part gives only a warning, and not for a pickup or for
                // the last measure, which may complete the pickup.
                if (measure.duration < capacity - 0.000000001 && !pickup &&
                    index < measures.Count - 1)
                {
                    this.warnings.Add(
                        "m" + measure.number + " is " + choir_checker.quarters(measure.duration) +
                        " quarters long, the time " + measure.time.beats + "/" +
                        measure.time.beat_type + " has " + choir_checker.quarters(capacity) +
                        ": is a note missing?"
                        );
                }
            }
        }

        /// <summary>
        /// Reads the implicit="yes" flag from the first part only; with no parts, or an index past
        /// that part's measures, the answer is false.
        /// </summary>
        private bool implicit_measure(int index)
        {
            var part_elements = this.document.root.children("part");
            if (part_elements.Count == 0)
            {
                return false;
            }
            var elements = part_elements[0].children("measure");
            return index < elements.Count &&
                   elements[index].attribute("implicit") == "yes";
        }

        // The sung notes: where ties and hyphens cannot be followed.
        private void note_checks()
        {
            // Every check below works on one part at a time, on its events flattened across
            // measures in order.
            foreach (var part in this.score.parts)
            {
                var events = new List<checked_event>();
                for (var index = 0; index < part.measures.Count; ++index)
                {
                    foreach (var sung in part.measures[index].events)
                    {
                        // Each event keeps its measure index so that messages can name the bar
                        // through score.measures.
                        events.Add(new checked_event(sung, index));
                    }
                }
                var heads = new List<checked_head>();
                foreach (var each in events)
                {
                    if (each.sung.rest)
                    {
                        continue;
                    }
                    foreach (var head in each.sung.heads)
                    {
                        // Heads of rests are skipped, so heads holds only sounding pitches;
                        // range_check reads them.
                        heads.Add(new checked_head(head, each.index));
                    }
                }

                // A part with no sounding notes gets one warning, and its lyric, tie, range and
                // accidental checks are all skipped.
                if (heads.Count == 0)
                {
                    this.warnings.Add(this.label(part) + " has no notes");
                    continue;
                }

                // A written note of a recognized value as long as its sound.
                for (var index = 0; index < events.Count; ++index)
                {
                    var sung = events[index].sung;
                    // Example: a dotted quarter is written as 1.5 quarters; if the file gives it 1
                    // quarter, this warns. Measure rests and types of no known value, whose
                    // written length is 0, are not compared.
                    var written = choir_checker.written_length(sung);
                    if (!sung.measure_rest && written > 0 &&
                        Math.Abs(written - sung.duration) > 0.000001)
                    {
                        this.warnings.Add(
                            this.label(part) + ", m" +
                            this.score.measures[events[index].index].number + ": a " +
                            (sung.dots > 0 ? "dotted " : "") + sung.type + " " +
                            (sung.rest ? "rest" : "note") + " lasts " +
                            choir_checker.quarters(sung.duration) +
                            " quarters in the file, its written value " +
                            choir_checker.quarters(written)
                            );
                    }

                    if (sung.rest)
                    {
                        continue;
                    }
                    foreach (var head in sung.heads)
                    {
                        // A tie start must land on the very next event in the flattened list, even
                        // when that event is in the next measure.
                        if (!head.tie_start)
                        {
                            continue;
                        }
                        // The next event must be a note, not a rest, with a head of the same MIDI
                        // pitch that stops a tie.
                        note_event next = index + 1 < events.Count
                            ? events[index + 1].sung : null;
                        if (next == null || next.rest ||
                            !next.heads.Any(other => other.midi == head.midi && other.tie_stop))
                        {
                            this.errors.Add(
                                this.label(part) + ": the tie from " +
                                choir_checker.pitch(head) + " in m" +
                                this.score.measures[events[index].index].number +
                                " does not reach the same pitch on the next note"
                                );
                        }
                    }
                }

                // A note tied from before the endings into a later ending,
                // and a fermata on a rest.
                var tied_into_endings = new List<checked_event>();
                // Starts at 1 because every test looks at the event before.
                for (var index = 1; index < events.Count; ++index)
                {
                    var before = events[index - 1].sung;
                    var now = events[index];
                    // A note at the start of an ending measure that stops a tie which the previous
                    // event in the list did not start, i.e. a tie coming from before the first
                    // ending rather than from the bar just before.
                    var fresh = !now.sung.rest && now.sung.at == 0 &&
                        this.score.measures[now.index].volta != null &&
                        now.sung.heads.Any(head =>
                            head.tie_stop &&
                            !before.heads.Any(other => other.tie_start && other.midi == head.midi));
                    if (fresh)
                    {
                        tied_into_endings.Add(now);
                    }
                }
                // Only the first such note is named; the rest are counted into the same warning.
                if (tied_into_endings.Count > 0)
                {
                    this.warnings.Add(
                        this.label(part) + ", m" + this.score.measures[tied_into_endings[0].index].number +
                        ": a note tied from before the endings into a later ending; " +
                        "Stimmig neither draws nor holds that tie and sings the note again there"
                        );
                }

                // All fermatas on rests are counted, and the first one's measure is named.
                var holds = events.Where(each => each.sung.rest && each.sung.fermata).ToList();
                if (holds.Count > 0)
                {
                    this.warnings.Add(
                        this.label(part) + ", m" +
                        this.score.measures[holds[0].index].number + ": " + holds.Count +
                        " fermata(s) on rests, which Stimmig does not show; it shows fermatas on notes only"
                        );
                }

                // Words on a part that carries none at all.
                if (!events.Any(each => each.sung.lyrics.Count > 0))
                {
                    this.warnings.Add(
                        this.label(part) +
                        " has no words: every sung voice carries its words, also where the PDF prints them once between the staves"
                        );
                }

                // Each verse's hyphens, followed from note to note.
                foreach (var number in this.score.verse_numbers)
                {
                    // open holds the last syllable of this verse that left a word open (begin or
                    // middle), and open_bar its measure.
                    lyric_syllable open = null;
                    string open_bar = "";

                    // The word open before the first ending is open again at
                    // each later ending.
                    lyric_syllable ending_was = null;
                    string ending_was_bar = "";
                    var ending_all = false;
                    int ending_frame = -1;

                    foreach (var each in events)
                    {
                        // The ending state is checked only when the first event of a new measure
                        // is reached.
                        if (each.index != ending_frame)
                        {
                            ending_frame = each.index;
                            var measure = this.score.measures[ending_frame];
                            // Entering ending 1 saves the open word. Example: "Hal-" open before
                            // the endings, "le" in ending 1 closes it, and entering ending 2
                            // restores "Hal-", so the "le" in ending 2 is not taken as a word that
                            // did not begin.
                            if (measure.endings != null && measure.endings.Contains(1))
                            {
                                ending_was = open;
                                ending_was_bar = open_bar;
                                ending_all = true;
                            }
                            else if (measure.endings != null && ending_all)
                            {
                                open = ending_was;
                                open_bar = ending_was_bar;
                            }
                        }
                        foreach (var found in each.sung.lyrics)
                        {
                            if (found.number != number)
                            {
                                continue;
                            }
                            var bar = this.score.measures[each.index].number;
                            bool continues = found.syllabic == "middle" || found.syllabic == "end";
                            // A begin or single syllable (or one with no syllabic) while a word is
                            // open means the open word never ended.
                            if (open != null && !continues)
                            {
                                this.warnings.Add(this.label(part) + ", verse " + number + ": '" + open.text + "' (m" + open_bar + ") ends with '-', and '" + found.text + "' (m" + bar + ") begins a new word");
                            }
                            else if (open == null && continues)
                            {
                                this.warnings.Add(this.label(part) + ", verse " + number + ": '" + found.text + "' (m" + bar + ") continues a word that did not begin");
                            }

                            // Only begin and middle leave a word open; end and single close it.
                            open = found.syllabic == "begin" || found.syllabic == "middle"
                                ? found : null;
                            open_bar = bar;

                            // A lone "-" is not flagged; only text longer than one character that
                            // ends in a hyphen.
                            if (found.text.EndsWith("-", StringComparison.Ordinal) &&
                                found.text.Length > 1)
                            {
                                this.warnings.Add(
                                    this.label(part) + ", verse " + number + ": '"
                                    + found.text + "' (m" + bar
                                    + ") has its hyphen in the text; it belongs in <syllabic>"
                                    );
                            }
                        }
                    }
                    // A word still open when the verse runs out warns once, per verse.
                    if (open != null)
                    {
                        this.warnings.Add(this.label(part) + ", verse " + number + ": the last syllable '" + open.text + "' ends with '-'");
                    }
                }

                // Both checks run only for parts that reached here, i.e. parts with at least one
                // sounding head.
                this.range_check(part, heads);
                this.printed_check(part, events);
            }
        }

        // A note's written length in quarters, from its type, its dots and
        // its tuplet; 0 for a type of no known value.
        private static double written_length(note_event sung)
        {
            // The base value in quarters, from breve (8) down to 64th (1/16).
            double value;
            switch (sung.type)
            {
            case "breve": value = 8; break;
            case "whole": value = 4; break;
            case "half": value = 2; break;
            case "quarter": value = 1; break;
            case "eighth": value = 0.5; break;
            case "16th": value = 0.25; break;
            case "32nd": value = 0.125; break;
            case "64th": value = 0.0625; break;
            default: value = 0; break;
            }
            // Dots multiply by 2 - 0.5^dots: none gives 1, one gives 1.5, two give 1.75, so a
            // dotted half is 3 quarters.
            double length = value * (2 - Math.Pow(0.5, sung.dots));

            // A tuplet scales by normal-notes over actual-notes: an eighth in a 3:2 triplet is
            // 0.5*2/3 = 1/3 quarter. A type of no known value stays 0 whatever the tuplet.
            var modification = sung.element.query("time-modification");
            if (modification != null)
            {
                length = length * loose.whole(modification.child("normal-notes")?.text, 2)
                    / loose.whole(modification.child("actual-notes")?.text, 3);
            }
            return length;
        }

        // The notes, as the fifths of a bar's key signature and the bars
        // before them decide: a note that sounds an accidental the file does
        // not print.
        private void printed_check(score_part part, List<checked_event> events)
        {
            // counted and first collect all unprinted accidentals in the part, so the warning
            // names the total and the first one.
            var counted = 0;
            var first = "";
            // The last sounding alteration per exact step (letter and octave) in the current
            // measure; it is cleared at each new measure, as printed accidentals are.
            var last_by_step = new Dictionary<int, int>();
            var previous = -1;
            // True until the first event of the measure has been handled, so only a note tied over
            // the barline at the measure's start is skipped.
            var first_sounding = true;

            foreach (var each in events)
            {
                if (each.index != previous)
                {
                    previous = each.index;
                    last_by_step.Clear();
                    first_sounding = true;
                }
                if (each.sung.rest)
                {
                    first_sounding = false;
                    continue;
                }
                // Grace heads come first, then the note's own heads, in the order they sound.
                var notes = each.sung.graces.SelectMany(grace => grace.heads)
                    .ToList();
                notes.AddRange(each.sung.heads);
                foreach (var head in notes)
                {
                    // Keeps the letter in 0..6 for negative steps too: step 30 gives letter 2 and
                    // octave 4; step -3 gives letter 4 and octave -1.
                    var letter = ((head.step % 7) + 7) % 7;
                    var octave = (head.step - letter) / 7;
                    // sounding_alter is the sounding alteration: the MIDI pitch minus that of the unaltered
                    // letter in its octave, as notation_rules.semitones gives it.
                    var sounding_alter = head.midi
                        - (12 * (octave + 1) + notation_rules.semitones[letter]);
                    // A tied continuation of the bar before is not checked and does not set the
                    // alteration for the measure; its grace notes are still checked.
                    if (first_sounding && each.index > 0 && head.tie_stop &&
                        each.sung.heads.Contains(head))
                    {
                        continue;
                    }
                    // With no earlier note on this step in the measure, the key signature of this
                    // measure decides what sounds without a sign.
                    if (!last_by_step.TryGetValue(head.step, out int till_now))
                    {
                        till_now = notation_rules.key_alter(
                            this.score.measures[each.index].fifths, letter);
                    }
                    // Only single sharps, flats and naturals are counted: a note without a printed
                    // accidental that differs from the key or an earlier note by more than one
                    // semitone is not reported.
                    if (sounding_alter != till_now && head.accidental == null
                        && sounding_alter >= -1 && sounding_alter <= 1)
                    {
                        ++counted;
                        if (first.Length == 0)
                        {
                            first = "m" + this.score.measures[each.index].number
                                + " " + choir_checker.pitch(head);
                        }
                    }
                    // Recorded whether or not it was flagged, so a repeat of the same unprinted
                    // note in the bar is counted only once.
                    last_by_step[head.step] = sounding_alter;
                }
                first_sounding = false;
            }

            if (counted > 0)
            {
                this.warnings.Add(
                    this.label(part) + ": " + counted + " note(s) sound with an accidental the file does not print (first " +
                    first + "); Stimmig shows only printed accidentals"
                    );
            }
        }

        private void range_check(score_part part, List<checked_head> heads)
        {
            // Only the lowercase letters a-z of the name are kept: "Tenor 2" becomes "tenor" and
            // "Sopran I" becomes "sopranі"... that is, "sopranі" without the space.
            string name = "";
            foreach (char letter in part.name.ToLowerInvariant())
            {
                if (letter >= 'a' && letter <= 'z')
                {
                    name += letter;
                }
            }
            choir_range range = null;
            // The first range in table order wins. A word of one or two letters must match the
            // whole name, longer words also match a beginning, so "tenorii" is a tenor while "s"
            // matches only a name that is exactly "s". A part matching no range is not checked.
            foreach (var found in ranges)
            {
                if (range == null && found.names.Any(
                    word => name == word || (word.Length > 2 && name.StartsWith(word, StringComparison.Ordinal))))
                {
                    range = found;
                }
            }
            if (range == null)
            {
                return;
            }

            // Strictly outside the range: a note at exactly range.high or range.low is fine.
            var high = heads.Where(found => found.head.midi > range.high).ToList();
            var low = heads.Where(found => found.head.midi < range.low).ToList();
            string first(List<checked_head> found)
            {
                return "first in m" + this.score.measures[found[0].index].number + ", " + choir_checker.pitch(found[0].head);
            }
            if (high.Count > 0)
            {
                // The clef hint is added only for a tenor part whose notes lie too high.
                var octave = range.names[0] == "tenor"
                    ? ". A tenor written in the treble clef sounds an octave lower: clef G8, and its notes an octave down" : "";
                this.warnings.Add(
                    this.label(part) + ": " + high.Count + " of " + heads.Count + " notes above " +
                    range.highest + " (" + first(high) + ")" + octave
                    );
            }
            if (low.Count > 0)
            {
                this.warnings.Add(
                    this.label(part) + ": " + low.Count + " of " + heads.Count + " notes below " +
                    range.lowest + " (" + first(low) + ")"
                    );
            }
        }

        // The score as Stimmig reads it, and its measures between them.
        private List<string> summary()
        {
            var lines = new List<string>();
            // work-title comes first, movement-title second.
            string title = this.document.root.query("work > work-title")?.text
                ?? this.document.root.child("movement-title")?.text ?? "";
            lines.Add("Title: " + (loose.trimmed(title).Length > 0
                ? loose.trimmed(title) : "(none: <work-title> is missing)"));

            var measures = this.score.measures;
            var keys = new List<string>();
            var times = new List<string>();
            for (var index = 0; index < measures.Count; ++index)
            {
                // The first measure always lists its key and time; later measures only where the
                // score shows a change.
                if (index == 0 || measures[index].show_key)
                {
                    keys.Add(choir_checker.fifths_text(measures[index].fifths) + " from m" + measures[index].number);
                }
                if (index == 0 || measures[index].show_time)
                {
                    times.Add(measures[index].time.beats + "/" + measures[index].time.beat_type +
                              " from m" + measures[index].number);
                }
            }
            // First and last measure numbers are added only when there are measures, so an empty
            // score prints just "Measures: 0".
            lines.Add("Measures: " + measures.Count + (measures.Count > 0
                          ? ", m" + measures[0].number + " to m" + measures[measures.Count - 1].number : "") +
                      "; key " + string.Join(", ", keys) + "; time " + string.Join(", ", times));

            lines.Add("Verses: " + (this.score.verse_numbers.Count == 0
                ? "none" : string.Join(", ", this.score.verse_numbers)));
            lines.Add("Parts: " + this.score.parts.Count);
            foreach (var part in this.score.parts)
            {
                var part_heads = part.measures
                                     .SelectMany(measure => measure.events)
                                     .Where(sung => !sung.rest)
                                     .SelectMany(sung => sung.heads)
                                     .ToList();
                // Sorting by MIDI gives the lowest and highest sounding head; the part's range is
                // shown as pitch text of those two.
                var sorted = part_heads.OrderBy(head => head.midi).ToList();
                var range = part_heads.Count == 0
                    ? "no notes"
                    : choir_checker.pitch(sorted[0]) + " to " + choir_checker.pitch(sorted[sorted.Count - 1]);
                var syllables = part.measures.Sum(measure => measure.events.Sum(sung => sung.lyrics.Count));
                lines.Add("  " + this.label(part) + ": clef " + choir_checker.clef_text(part.clef) +
                          ", " + part_heads.Count + " notes, " + range + ", " +
                          syllables + " syllables");
            }
            return lines;
        }

        /// <summary>
        /// Negative fifths count flats: -3 gives "-3 (flats)", 2 gives "2 (sharps)".
        /// </summary>
        private static string fifths_text(int fifths)
        {
            if (fifths == 0)
            {
                return "0 (no sharps or flats)";
            }
            return fifths > 0 ? fifths + " (sharps)" : fifths + " (flats)";
        }

        private static string clef_text(staff_clef clef)
        {
            // A G clef one octave down reads "G8"; G and F are named without their line; any other
            // sign gets its line, e.g. "C3".
            return clef.sign == "G" && clef.octave == -1
                ? "G8" : (clef.sign == "G" ? "G" : (clef.sign == "F" ? "F" : clef.sign + clef.line));
        }

        // A part's name beside its token, since the tokens are mostly
        // <instrument-abbreviation> and readers should not have to guess that
        // S stands for Sopran: "Sopran (S)", or the token alone when the
        // name is missing or the same.
        private string label(score_part part)
        {
            string id = id_of(part);
            return part.name.Length > 0 && part.name != id
                ? part.name + " (" + id + ")"
                : id;
        }

        // A part's token: its abbreviation, where that is one word no other
        // part uses, else P and the part's number.
        private string id_of(score_part part)
        {
            // Dots are removed, so "S." and "S" are the same token.
            string short_name = loose.trimmed(part.abbreviation).Replace(".", "");
            bool good = short_name.Length > 0 && !short_name.Contains(' ') &&
                !short_name.Contains(':') && !short_name.Contains(',') && !short_name.Contains('=') &&
                // A printed bar number must not turn into a part that is always wrong.
                !(short_name[0] == 'm' && short_name.Length > 1 && short_name[1] >= '0' && short_name[1] <= '9') &&
                // Two parts with the same word would point by it at whichever came first.
                this.score.parts.Count(other =>
                    loose.trimmed(other.abbreviation).Replace(".", "") == short_name) == 1;
            return good ? short_name : "P" + (part.index + 1);
        }

        /// <summary>
        /// Finds the smallest denominator from 1 to 64 that makes the value whole: 2 gives "2", 1.5
        /// gives "3/2", 1/3 gives "1/3". The smallest such scale already gives lowest terms. A
        /// value no denominator up to 64 fits is printed as a plain number.
        /// </summary>
        private static string quarters(double value)
        {
            for (var scale = 1; scale <= 64; ++scale)
            {
                if (Math.Abs(value * scale - JsMath.round(value * scale)) < 0.000001)
                {
                    return scale == 1 ? "" + (long) JsMath.round(value)
                        : (long) JsMath.round(value * scale) + "/" + scale;
                }
            }

            return "" + value;
        }

        /// <summary>
        /// Indexed by the step's letter, 0 for C up to 6 for B, the same index printed_check uses.
        /// </summary>
        private static readonly string[] letters =
            { "C", "D", "E", "F", "G", "A", "B" };

        private static string pitch(note_head head)
        {
            // The same letter and octave split as printed_check: the letter stays in 0..6 for
            // negative steps.
            var letter = (((head.step % letters.Length) + letters.Length) % letters.Length);
            var octave = (head.step - letter) / letters.Length;
            // The alteration is the MIDI pitch minus the natural letter in that octave; its text
            // comes from notation_rules.alter_text, followed by the octave number.
            int alter = head.midi - (12 * (octave + 1) + notation_rules.semitones[letter]);
            return letters[letter] + notation_rules.alter_text(alter) + octave;
        }

        // What Stimmig would build the score from, barline by barline, for
        // reading the file against the sheet.
        private List<string> listing()
        {
            var lines = new List<string>();
            var measures = this.score.measures;

            var root = this.document.root;
            // Unlike summary(), a missing or blank title prints no line here.
            string title = root.query("work > work-title")?.text ?? root.child("movement-title")?.text;
            if (title != null && loose.trimmed(title).Length > 0)
            {
                lines.Add("title: " + loose.trimmed(title));
            }
            foreach (var creator in root.query_all("identification > creator"))
            {
                var type = creator.attribute("type");
                // Only composer, lyricist and arranger are printed, each only when it has text.
                if (type == "composer" || type == "lyricist" || type == "arranger")
                {
                    if (loose.trimmed(creator.text).Length > 0)
                    {
                        lines.Add(creator.attribute("type") + ": " + loose.trimmed(creator.text));
                    }
                }
            }
            // Commas in a name become spaces so that a name cannot add an entry to the
            // comma-separated list.
            lines.Add("parts: " + string.Join(", ", this.score.parts.Select(
                part => id_of(part) + "=" + (part.name.Length > 0
                    ? part.name.Replace(",", " ") : id_of(part)))));
            // G is taken as the default, so only parts with another clef are listed.
            var clefs = this.score.parts.Where(part => clef_text(part.clef) != "G")
                .Select(part => id_of(part) + "=" + clef_text(part.clef)).ToList();
            if (clefs.Count > 0)
            {
                lines.Add("clefs: " + string.Join(", ", clefs));
            }
            if (measures.Count > 0)
            {
                lines.Add("key: " + measures[0].fifths);
                lines.Add("time: " + (measures[0].time.beats + "/" + measures[0].time.beat_type));
            }
            // Slurs per part, looked up below by part.index.
            var slurs = this.score.parts.Select(part => part.slurs).ToList();

            for (var index = 0; index < measures.Count; ++index)
            {
                // The measure number as loose.leading_whole reads it is what from and to are
                // compared with.
                int number = (int) loose.leading_whole(measures[index].number);
                // Measures outside from..to are skipped only when to >= from; otherwise every
                // measure is listed.
                if (this.to >= this.from && (number < this.from || number > this.to))
                {
                    continue;
                }
                lines.Add(this.header(index));
                foreach (var part in this.score.parts)
                {
                    // A part with fewer measures simply has no line here.
                    if (index >= part.measures.Count)
                    {
                        continue;
                    }
                    lines.Add(this.id_of(part) + ": " + this.voice_line(part, index, slurs[part.index]));
                }
            }

            return lines;
        }

        private string header(int index)
        {
            var measure = this.score.measures[index];
            var words = new List<string> { "m" + measure.number };
            var capacity = measure.time.beats * 4d / measure.time.beat_type;
            // An implicit measure is always labeled pickup; any other measure shorter than its
            // time signature is labeled short.
            if (this.implicit_measure(index))
            {
                words.Add("pickup");
            }
            else if (measure.duration < capacity - 0.000000001)
            {
                words.Add("short");
            }
            // key= and time= are not shown for the first measure; the listing's opening lines
            // already give them.
            if (index > 0 && measure.show_key)
            {
                words.Add("key=" + measure.fifths);
            }
            if (index > 0 && measure.show_time)
            {
                words.Add("time=" + measure.time.beats + "/" + measure.time.beat_type);
            }
            if (measure.repeat_start)
            {
                words.Add("|:");
            }
            if (measure.endings != null)
            {
                words.Add("ending=" + string.Join(",", measure.endings));
            }
            if (measure.repeat_end)
            {
                // Two plays, the usual repeat, read ":|"; any other count is shown, e.g. ":|x3".
                words.Add(measure.repeat_times == 2 ? ":|" : ":|x" + measure.repeat_times);
            }
            if (measure.ending_stop != null)
            {
                words.Add(measure.ending_stop == "discontinue" ? "/ending-open" : "/ending");
            }
            // A repeat end already marks the barline, so "||" and "|." only appear without one,
            // and "|." never appears on the last measure.
            if (measure.double_bar && !measure.repeat_end)
            {
                words.Add("||");
            }
            else if (measure.final && index < this.score.measures.Count - 1 && !measure.repeat_end)
            {
                words.Add("|.");
            }
            if (measure.section != null)
            {
                words.Add("mark=" + measure.section);
            }
            return string.Join(" ", words);
        }

        // One voice's measure, marks first (tempo and signs stand above the
        // staff), then pitch, length and words note by note.
        private string voice_line(score_part part, int index, List<slur_span> slurs)
        {
            var measure = this.score.measures[index];
            var measure_notes = part.measures[index];
            var tokens = new List<checked_token>();
            // Tempo, segno, coda, chord symbols and jumps belong to the whole score, so they
            // appear only on the first part's line.
            if (part.index == 0)
            {
                // Only the first tempo joins the spoken tempo and expression words and the
                // metronome; later tempos get plain tokens below.
                var tempo = measure.tempos.Count > 0 ? measure.tempos[0] : null;
                if (measure.tempo_text.Length > 0 || measure.expression_text.Length > 0 || tempo != null)
                {
                    var spoken = measure.tempo_text + " " + measure.expression_text;
                    string mark = null;
                    foreach (var metronome in measure_notes.element.descendants("metronome"))
                    {
                        var shown = metronome_marks.shown(metronome);
                        if (shown.Length > 0)
                        {
                            // The metronome's own shown text is removed from the words so that it
                            // does not appear twice.
                            spoken = spoken.Replace(shown, "");
                        }
                        var unit = loose.trimmed((metronome.child("beat-unit") != null ? metronome.child("beat-unit").text : ""));
                        // Only whole, half, quarter and eighth beat units get a letter; a
                        // metronome with another unit or no per-minute gives no mark.
                        string symbol = unit == "whole" ? "w" : unit == "half" ? "h" : unit == "quarter" ? "q" : unit == "eighth" ? "e" : "";
                        string per_minute = loose.trimmed((metronome.child("per-minute") != null ? metronome.child("per-minute").text : ""));
                        // The first usable metronome wins, with one dot per <beat-unit-dot>, e.g.
                        // "q.=60".
                        if (mark == null && symbol.Length > 0 && per_minute.Length > 0)
                        {
                            mark = symbol +
                                   new string('.', metronome.children("beat-unit-dot").Count) +
                                   "=" + per_minute;
                        }
                    }
                    // Without a usable metronome, the mark comes from the score's tempo, rounded
                    // and given per quarter.
                    if (mark == null && tempo != null)
                    {
                        mark = "q=" + JsMath.round(tempo.bpm);
                    }
                    var written = new List<string>();
                    if (loose.trimmed(spoken).Length > 0)
                    {
                        // Splitting and dropping empty pieces collapses the spaces left by the
                        // join and by removing the metronome text.
                        written.Add(string.Join(" ", loose.trimmed(spoken).Split(' ').Where(
                            word => word.Length > 0)));
                    }
                    if (mark != null)
                    {
                        written.Add(mark);
                    }
                    // The token stands at the first tempo's position, or at the start of the
                    // measure when only words were given.
                    tokens.Add(new checked_token(
                        tempo != null ? tempo.at : 0, 0, "[tempo " + string.Join(" ", written) + "]"));
                }
                for (var tempo_index = 1; tempo_index < measure.tempos.Count; ++tempo_index)
                {
                    tokens.Add(new checked_token(
                        measure.tempos[tempo_index].at, 0,
                        "[tempo q=" + JsMath.round(measure.tempos[tempo_index].bpm) + "]"
                    ));
                }
                if (measure.segno)
                {
                    tokens.Add(new checked_token(0, 0, "[segno]"));
                }
                if (measure.coda)
                {
                    tokens.Add(new checked_token(0, 0, "[coda]"));
                }
                foreach (var chord in measure.chords)
                {
                    tokens.Add(new checked_token(
                        chord.at, 1,
                        "[chord " + chord.name.Replace("♯", "#").Replace("♭", "b") + "]"
                    ));
                }
                // One quarter past the end of the measure puts fine, to-coda and jump tokens after
                // every note.
                double end_of_measure = measure.duration + 1;
                if (measure.fine)
                {
                    tokens.Add(new checked_token(end_of_measure, 0, "[fine]"));
                }
                if (measure.to_coda)
                {
                    tokens.Add(new checked_token(end_of_measure, 0, "[tocoda]"));
                }
                if (measure.jump != null)
                {
                    tokens.Add(new checked_token(
                        end_of_measure, 0,
                        "[" + measure.jump +
                        (measure.jump_to == "fine" ? " al Fine"
                            : (measure.jump_to == "coda" ? " al Coda" : "")) + "]"
                    ));
                }
            }
            // A clef change stands at the start of the measure, before any note.
            if (measure_notes.clef_change)
            {
                tokens.Add(new checked_token(
                    0, 0, "[clef " + clef_text(measure_notes.clef) + "]"));
            }
            foreach (var mark in measure_notes.marks)
            {
                string token;
                switch (mark.kind)
                {
                case mark_kind.@dynamic:
                    token = "[" + mark.value + "]";
                    break;
                case mark_kind.@wedge:
                    // Crescendo gives "[<]", diminuendo "[>]", any other wedge value "[/]".
                    token = mark.value == "crescendo" ? "[<]"
                        : mark.value == "diminuendo" ? "[>]" : "[/]";
                    break;
                case mark_kind.entry:
                    token = "[entry " + mark.value + "]";
                    break;
                // Marks of any other kind are shown as words.
                default:
                    token = "[w " + mark.value + "]";
                    break;
                }
                tokens.Add(new checked_token(mark.at, 1, token));
            }
            foreach (var sung in measure_notes.events)
            {
                tokens.Add(new checked_token(
                    sung.at, 2, this.event_text(sung, slurs)
                ));
            }
            // Tokens sort by position, then by order: at the same position, order 0 (tempo, signs,
            // clef) comes before 1 (chords, marks) and 2 (notes). Note at 1.5 has the key 1500002.
            // OrderBy is stable, so tokens with equal keys keep the order they were added in.
            return string.Join(" ", tokens
                .OrderBy(token => token.at * 1000000d + token.order)
                .Select(token => token.text)
                .ToList());
        }

        private string event_text(note_event sung, List<slur_span> slurs)
        {
            // A measure rest is just "R", without type, marks or words.
            if (sung.measure_rest)
            {
                return "R";
            }

            // Each grace group is "g", or "gs" when slashed, its heads joined by "+", then "/" and
            // its type, and it comes before the main note.
            var grace_list = string.Join(" ", sung.graces.Select(grace =>
                (grace.slash ? "gs" : "g") +
                string.Join("+", grace.heads.Select(head => choir_checker.pitch(head)).ToList()) +
                "/" + choir_checker.type_number(grace.type)).ToList());

            // When every head of the note starts a tie, one "~" after the duration marks the tie;
            // otherwise each tied head gets its own "~".
            bool whole_tie = sung.heads.Count > 0 &&
                             sung.heads.All(head => head.tie_start);
            var text = sung.rest ? "r"
                : string.Join("+", sung.heads.Select(head =>
                    choir_checker.pitch(head) + (!whole_tie && head.tie_start ? "~" : "")).ToList());
            // Type number and dots: a dotted quarter reads "/4.".
            text += "/" + choir_checker.type_number(sung.type) +
                new string('.', sung.dots);

            var modification = sung.element.query("time-modification");
            if (modification != null)
            {
                var actual = loose.whole(modification.child("actual-notes")?.text, 3);
                var normal = loose.whole(modification.child("normal-notes")?.text, 2);
                // A 3:2 tuplet is a plain "t"; any other ratio is written out, e.g. "t5:4".
                text += actual == 3 && normal == 2 ? "t" : "t" + actual + ":" + normal;
            }

            if (whole_tie)
            {
                text += "~";
            }
            // Closing slurs come before opening ones, so a note that ends one slur and begins the
            // next reads ")(".
            foreach (var span in slurs)
            {
                if (ReferenceEquals(span.last, sung))
                {
                    text += ")";
                }
            }
            foreach (var span in slurs)
            {
                if (ReferenceEquals(span.first, sung))
                {
                    text += "(";
                }
            }
            if (sung.staccato)
            {
                text += "!staccato";
            }
            if (sung.accent)
            {
                text += "!accent";
            }
            if (sung.breath != null)
            {
                text += "!breath";
            }
            if (sung.fermata)
            {
                text += "!fermata";
            }

            if (sung.lyrics.Count > 0)
            {
                var words = new List<string>();
                // Verse numbers "1" to "99" keep their own slots; if any verse number is not such
                // a number, the verses use slots by their order instead.
                var plain = this.score.verse_numbers.All(verse => int_in_range(verse));
                var slots = new List<int>();
                for (var v = 0; v < this.score.verse_numbers.Count; ++v)
                {
                    slots.Add(plain ? (int) loose.leading_whole(this.score.verse_numbers[v]) : v + 1);
                }
                // The list is padded to the highest slot, so with verses "1" and "3", a note sung
                // only in verse 3 gives "||Hal-".
                while (words.Count < (slots.Count == 0 ? 0 : slots.Max()))
                {
                    words.Add("");
                }
                for (int index = 0; index < this.score.verse_numbers.Count; ++index)
                {
                    var found = sung.lyrics.FirstOrDefault(
                        syllable => syllable.number == this.score.verse_numbers[index]);
                    if (found != null)
                    {
                        var extended = found.element.child("extend") != null;
                        var slot = slots[index] - 1;
                        // A middle or end syllable gets a leading "-", a begin or middle syllable
                        // a trailing "-", and a syllable with <extend> a trailing "_".
                        words[slot] = (found.syllabic == "middle" || found.syllabic == "end" ? "-" : "") +
                                       found.text +
                                       (found.syllabic == "begin" || found.syllabic == "middle"
                                            ? "-" : "") +
                                       (extended ? "_" : "");
                    }
                }
                // Empty slots at the end are dropped, while empty slots before a filled one stay
                // to keep verse positions.
                while (words.Count > 0 && words[words.Count - 1].Length == 0)
                {
                    words.RemoveAt(words.Count - 1);
                }

                text += "\"" + string.Join("|", words.ToList()) + "\"";
            }

            return grace_list.Length > 0 ? grace_list + " " + text : text;
        }

        private static string type_number(string type)
        {
            switch (type)
            {
            case "breve": return "0";
            case "whole": return "1";
            case "half": return "2";
            case "quarter": return "4";
            case "eighth": return "8";
            case "16th": return "16";
            case "32nd": return "32";
            case "64th": return "64";
            }
            // An unknown type is printed with a question mark, so it stands out in the listing.
            return "?" + type;
        }

        // The music's words, each verse by itself, as they are written: one
        // line per part and verse, for judging the underlay's hyphens by ear
        // instead of only by the check's rules.
        private List<string> words()
        {
            var lines = new List<string>();
            foreach (var part in this.score.parts)
            {
                foreach (var number in this.score.verse_numbers)
                {
                    string spoken = "";
                    var begun = false;
                    for (var index = 0; index < part.measures.Count; ++index)
                    {
                        foreach (var sung in part.measures[index].events)
                        {
                            // Syllables of this verse are joined in order: after a begin or middle
                            // syllable with "-", otherwise with a space. "Hal"(begin) "le"(middle)
                            // "lu"(end) "ja"(single) becomes "Hal-le-lu ja".
                            foreach (var syllable in sung.lyrics)
                            {
                                if (syllable.number != number)
                                {
                                    continue;
                                }
                                spoken += (spoken.Length != 0 ? (begun ? "-" : " ") : "")
                                    + syllable.text;
                                begun = syllable.syllabic == "begin" ||
                                        syllable.syllabic == "middle";
                            }
                        }
                    }
                    // A verse a part has no syllables for gets no line.
                    if (spoken.Length > 0)
                    {
                        lines.Add(this.id_of(part) + " " + number + ": " + spoken);
                    }
                }
            }
            // With no words in any part, one line says so, so the section is never empty.
            if (lines.Count == 0)
            {
                lines.Add("(no words)");
            }
            return lines;
        }

        // A verse number of one or two digits that does not begin with 0.
        private bool int_in_range(string verse)
        {
            // "1" and "12" pass; "", "0", "01", "100" and "1a" do not.
            var characters = verse.Length;
            if (characters == 0 || characters >= 3)
            {
                return false;
            }
            bool digits = verse.All(letter => letter >= '0' && letter <= '9');
            return digits && verse[0] != '0';
        }

        /// <summary>
        /// Each range gives its names, its lowest and highest MIDI pitches, and the same two as
        /// text. The order matters, since range_check takes the first range whose name fits; short
        /// names such as "s", "a", "t", "b", "ms" and "bar" must match the whole name, while longer
        /// ones also match a name that begins with them.
        /// </summary>
        private static readonly choir_range[] ranges = new choir_range[]
        {
            new choir_range(
                new[] { "sopran", "soprano", "s" }, 57, 86,
                "A3", "D6"),
            new choir_range(
                new[] { "mezzo", "mezzosopran", "mezzosoprano", "ms" }, 55, 81,
                "G3", "A5"),
            new choir_range(
                new[] { "alt", "alto", "contralto", "a" }, 52, 77,
                "E3", "F5"),
            new choir_range(
                new[] { "tenor", "t" }, 45, 69,
                "A2", "A4"),
            new choir_range(
                new[] { "bariton", "baritone", "bar" }, 40, 65,
                "E2", "F4"),
            new choir_range(
                new[] { "bass", "basso", "b" }, 33, 64,
                "A1", "E4"),
        };
    }
}
