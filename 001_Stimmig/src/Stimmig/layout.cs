namespace Stimmig {
    /// <summary>
    /// Beams runs of eighths and shorter notes. A run is a chain of such notes
    /// in which each starts where the one before it ends, all within the beat
    /// given by floor(start / beat). Rests and longer values break a run. The
    /// second and third beam levels join members short enough for them, and a
    /// lone member gets a hook.
    /// </summary>
    internal static class bar_beams {
        /// <summary>
        /// Each beam element goes on the note passed in, and callers pass only the first note of a
        /// chord, so a chord carries its beams once.
        /// </summary>
        private static void beam(xml_element note, int number, string value) {
            xml_element mark = xml.element("beam", value);
            mark.set_attribute("number", $"{number}");
            note_writing.place(note, mark);
        }

        private static void flush(List<built_value> run) {
            // A lone short note gets no beams at all, not even a flag hook, because level 1 needs
            // a partner.
            if (run.Count < 2) return;
            for (int i = 0; i < run.Count; i++)
                beam(run[i].notes[0], 1, i == 0 ? "begin" : i == run.Count - 1 ? "end" : "continue");
            for (int number = 2; number <= 3; number++)
                for (int i = 0; i < run.Count; i++) {
                    // Level 2 takes rank 4 and up, level 3 rank 5 and up. For ranks [3,4,4,3,4],
                    // level 2 joins members 1 and 2, and member 4 alone gets a backward hook.
                    if (run[i].rank < number + 2) continue;
                    int end = i;
                    while (end + 1 < run.Count && run[end + 1].rank >= number + 2) end++;
                    // A sub-run of one gets a hook. It points forward only when it opens the whole
                    // run, since it has no earlier partner.
                    if (end == i)
                        beam(run[i].notes[0], number, i == 0 ? "forward hook" : "backward hook");
                    else
                        for (int j = i; j <= end; j++)
                            beam(run[j].notes[0], number, j == i ? "begin" : j == end ? "end" : "continue");
                    // Skips past the sub-run just beamed so its members are not visited again at
                    // this level.
                    i = end;
                }
        }

        public static void assign(List<built_value> built, double beat) {
            List<built_value> run = [];
            foreach (built_value value in built) {
                // The beat test compares with the run's first member, so a run never crosses a
                // beat. With beat 1, contiguous eighths at 0.5 and 1.0 fall into separate runs.
                if (run.Count > 0 && (value.rest || value.rank < 3
                    || run[run.Count - 1].start + run[run.Count - 1].duration != value.start
                    || Math.Floor(value.start / beat) != Math.Floor(run[0].start / beat))) {
                    flush(run);
                    run = [];
                }
                // Rests and values with rank below 3 never join a run, including a rank of -1 for
                // an unknown type.
                if (value.rest || value.rank < 3) continue;
                run.Add(value);
            }
            // Beams whatever run is still open at the end of the bar.
            flush(run);
        }
    }

    /// <summary>
    /// Rewrites the notes of one voice in one bar of one part from a plan. A
    /// tie stays only where the planned note still reaches the barline, and
    /// the neighbour's half of a broken tie is removed. Grace notes, lyrics and
    /// notations go with the group they belong to; the bar's other elements
    /// stay in place and its harmonies keep their beats.
    /// </summary>
    internal sealed class bar_writer {
        private readonly score_part part;
        private readonly int measure;
        private readonly scanned_bar bar;
        private readonly double length;
        private readonly int fifths;
        private string voice;
        private string staff;

        public bar_writer(music_score score, score_part part, int measure, scanned_bar bar, double length) {
            this.part = part;
            this.measure = measure;
            this.bar = bar;
            this.length = length;
            fifths = score.measures[this.measure].fifths;
            voice = "1";
            staff = "";
        }

        public void write(List<planned_note> notes, List<note_group> groups, List<plan_item> plan,
            List<table_grace> graces, double beat) {
            xml_element first = bar.element.child("note");
            string said = note_writing.said(first, "voice");
            // An empty or missing voice keeps the default "1".
            if (said is { Length: > 0 }) voice = said;
            // An empty staff means no staff element is written on new notes.
            staff = note_writing.said(first, "staff") ?? "";
            // Must come before build, which reads the tie flags set here.
            keep_ties(notes);
            // Runs before drop_slurs, whose set of kept notes includes the grace notes attached
            // here.
            lead(groups, graces);
            // Runs before carry_over so that slur marks removed here are not collected onto the
            // new groups.
            drop_slurs(notes, groups);
            foreach (note_group group in groups) carry_over(group);
            List<built_value> built = [];
            // With no groups the bar becomes one whole-bar rest. It is marked as a rest so it is
            // never beamed.
            if (groups.Count == 0)
                built.Add(new built_value([whole_rest()], [], 0, 0, -1, true));
            foreach (plan_item item in plan) {
                // A rest item writes one node; a sounding item writes one node per chord note.
                List<xml_element> nodes = item.group == null
                    ? [build(item, null)]
                    : item.group.notes.Select(note => build(item, note)).ToList();
                // Grace notes lead only the first piece of a group, so a group split into tied
                // pieces gets them once.
                built.Add(new built_value(nodes,
                    item.group != null && item.first ? item.group.leading : [],
                    item.piece.start, item.piece.duration, note_values.types.IndexOf(item.piece.type),
                    item.group == null));
            }
            bar_beams.assign(built, beat);
            insert(built);
            note_writing.renotate(bar.element, fifths, null, null);
        }

        /// A written tie into the bar stays only if the planned note still
        /// starts the bar, and a tie out only if it still ends it. Where a tie
        /// is given up, the matching half in the neighbouring bar is removed.
        private void keep_ties(List<planned_note> notes) {
            note_event before = measure > 0 ? part.measures[measure - 1].events.LastOrDefault() : null;
            note_event after = measure + 1 < part.measures.Count ? part.measures[measure + 1].events.FirstOrDefault() : null;
            foreach (scanned_note old in bar.notes) {
                // A note counts as the same only if it comes from this scanned note and keeps its
                // pitch. A repitched note loses its ties.
                planned_note fresh = notes.Find(note => ReferenceEquals(note.from, old) && note.midi == old.midi);
                bool in_ok = old.tie_in && fresh != null && fresh.start == 0;
                // Holds only when the planned end equals the bar length exactly.
                bool out_ok = old.tie_out && fresh != null && fresh.start + fresh.duration == length;
                // The neighbour's half is matched by pitch alone among heads that carry that half
                // of a tie.
                if (old.tie_in && !in_ok && before != null) {
                    note_head end = before.heads.Find(head => head.tie_start && head.midi == old.midi);
                    if (end != null) note_writing.remove_tie(end.element, "start");
                }
                if (old.tie_out && !out_ok && after != null) {
                    note_head end = after.heads.Find(head => head.tie_stop && head.midi == old.midi);
                    if (end != null) note_writing.remove_tie(end.element, "stop");
                }
                // Planned notes with no written counterpart keep the tie flags they already had.
                if (fresh != null) {
                    fresh.tie_in = in_ok;
                    fresh.tie_out = out_ok;
                }
            }
        }

        /// A grace note leads the group that starts where it stands. A grace
        /// already in the bar is kept and repitched if needed; a new one is an
        /// eighth with a slash.
        private void lead(List<note_group> groups, List<table_grace> graces) {
            foreach (table_grace grace in graces) {
                // A grace whose position matches no group start is dropped.
                note_group group = groups.Find(found => found.start == grace.at);
                if (group == null) continue;
                // The grace's source is reused only if it was scanned in this bar; any other
                // source gets a fresh note.
                xml_element old = grace.source != null && this.bar.graces.Any(scanned => ReferenceEquals(scanned.source, grace.source))
                    ? grace.source : null;
                if (old != null && note_writing.midi_of(old) != grace.midi)
                    note_writing.write_pitch(old, note_writing.spell(grace.midi, fifths, 1));
                if (old == null) {
                    xml_element mark = xml.element("grace", "");
                    mark.set_attribute("slash", "yes");
                    old = xml.element("note", "");
                    old.append(mark);
                    old.append(pitch(note_writing.spell(grace.midi, fifths, 1)));
                    old.append(xml.element("voice", voice));
                    old.append(xml.element("type", "eighth"));
                    // A new grace gets no duration element, as a MusicXML grace note takes no
                    // time.
                    if (staff.Length > 0) old.append(xml.element("staff", staff));
                }
                group.leading.Add(old);
            }
        }

        /// A slur that starts or ends in this bar is removed, both halves,
        /// when either half sits on a note the plan no longer writes.
        private void drop_slurs(List<planned_note> notes, List<note_group> groups) {
            HashSet<xml_element> kept = notes
                .SelectMany(note => note.from != null ? note.from.pieces : [])
                .Concat(groups.SelectMany(group => group.leading).ToList())
                .ToHashSet();
            bool lost(xml_element sign) {
                // A half outside this bar never counts as lost, since its note is not rewritten
                // here.
                if (!ReferenceEquals(sign.closest("measure"), bar.element)) return false;
                xml_element note = sign.closest("note");
                // A slur sign not inside any note is treated as lost.
                return note == null || !kept.Contains(note);
            }
            List<note_event> events = part.measures[measure].events;
            foreach (slur_span slur in part.slurs) {
                if (!events.Contains(slur.first) && !events.Contains(slur.last)) continue;
                List<xml_element> stops = note_writing.slur_marks(slur.last, "stop");
                // Only the first start paired by number with a stop is judged; the break ends the
                // search for this slur.
                foreach (xml_element start in note_writing.slur_marks(slur.first, "start")) {
                    xml_element stop = stops.Find(found => note_writing.slur_number(found) == note_writing.slur_number(start));
                    if (stop == null) continue;
                    if (lost(start) || lost(stop)) {
                        note_writing.remove_mark(start);
                        note_writing.remove_mark(stop);
                    }
                    break;
                }
            }
        }

        /// Lyrics and notations of the written pieces a group came from carry
        /// over to the group: one lyric per verse number, slur stops to its
        /// last piece and the other marks to its first. Ties and tuplets are
        /// dropped, since the new rhythm writes its own.
        private static void carry_over(note_group group) {
            HashSet<string> lyrics = [];
            foreach (xml_element note in group.notes
                .SelectMany(note => note.from != null ? note.from.pieces : [])
                .ToList()) {
                foreach (xml_element lyric in note.children("lyric")) {
                    // A lyric without a number counts as verse "1". The first piece holding a
                    // verse wins.
                    string number = lyric.attribute("number") ?? "1";
                    if (!lyrics.Contains(number)) {
                        lyrics.Add(number);
                        group.lyrics.Add(lyric);
                    }
                }
                foreach (xml_element notations in note.children("notations"))
                    foreach (xml_element mark in notations.elements) {
                        string tag = mark.name;
                        if (tag == "tied" || tag == "tuplet")
                            continue;
                        (tag == "slur" && mark.attribute("type") == "stop" ? group.ends : group.marks).Add(mark);
                    }
            }
        }

        private static xml_element typed(string tag, string type) {
            xml_element marked = xml.element(tag, "");
            marked.set_attribute("type", type);
            return marked;
        }

        private static xml_element pitch(written_pitch to) {
            xml_element spelled = xml.element("pitch", "");
            spelled.append(xml.element("step", to.letter));
            // Alter is written only when it is non-zero, so a natural has none.
            if (to.alter != 0) spelled.append(xml.element("alter", $"{to.alter}"));
            spelled.append(xml.element("octave", $"{to.octave}"));
            return spelled;
        }

        private xml_element whole_rest() {
            xml_element node = xml.element("note", "");
            xml_element rest = xml.element("rest", "");
            // A measure rest lasting the bar's length, with no type element.
            rest.set_attribute("measure", "yes");
            node.append(rest);
            node.append(xml.element("duration", JavaScript.JsText.number(length)));
            node.append(xml.element("voice", voice));
            if (staff.Length > 0) node.append(xml.element("staff", staff));
            return node;
        }

        private xml_element build(plan_item item, planned_note sung) {
            note_piece piece = item.piece;
            xml_element node = xml.element("note", "");
            bool continues = sung != null && !ReferenceEquals(sung, item.group.notes[0]);
            // Chord members after the first are marked as chord notes and take no time of their
            // own.
            if (continues) node.append(xml.element("chord", ""));
            // Pieces after a group's first are tied to the one before. The first piece is tied
            // only if keep_ties kept the tie into the bar, and the last piece likewise for the tie
            // out.
            bool tied_in = sung != null && (!item.first || sung.tie_in);
            bool tied_out = sung != null && (!item.last || sung.tie_out);
            if (sung == null) node.append(xml.element("rest", ""));
            else if (sung.from is { midi: var old }
                   && sung.from.source.child("pitch") is { } old_pitch && old == sung.midi) {
                xml_element spelled = xml.element("pitch", "");
                spelled.append(xml.element("step", note_writing.said(old_pitch, "step") ?? ""));
                if (note_writing.read_alter(sung.from.source) != 0)
                    spelled.append(xml.element("alter", $"{note_writing.read_alter(sung.from.source)}"));
                spelled.append(xml.element("octave", note_writing.said(old_pitch, "octave") ?? ""));
                node.append(spelled);
            } else node.append(pitch(note_writing.spell(sung.midi, fifths, 1)));
            // Children are appended in the order MusicXML requires within a note.
            node.append(xml.element("duration", JavaScript.JsText.number(piece.duration)));
            // Tie gives the sound and tied the notation, so each tie is written as both.
            if (tied_in) node.append(typed("tie", "stop"));
            if (tied_out) node.append(typed("tie", "start"));
            node.append(xml.element("voice", voice));
            node.append(xml.element("type", piece.type));
            for (int dots = 0; dots < piece.dots; dots++)
                node.append(xml.element("dot", ""));
            if (piece.triplet) {
                xml_element modify = xml.element("time-modification", "");
                modify.append(xml.element("actual-notes", "3"));
                modify.append(xml.element("normal-notes", "2"));
                node.append(modify);
            }
            if (staff.Length > 0) node.append(xml.element("staff", staff));
            List<xml_element> marks = [];
            // Tuplet brackets and group marks go only on a chord's first note.
            if (piece.triplet && !continues && piece.opens) {
                xml_element opened = typed("tuplet", "start");
                opened.set_attribute("bracket", "yes");
                marks.Add(opened);
            }
            if (piece.triplet && !continues && piece.closes) marks.Add(typed("tuplet", "stop"));
            if (tied_in) marks.Add(typed("tied", "stop"));
            if (tied_out) marks.Add(typed("tied", "start"));
            // Group marks sit on the group's first piece and slur stops on its last, matching
            // carry_over.
            if (sung != null && !continues && item.first) marks.AddRange(item.group.marks);
            if (sung != null && !continues && item.last) marks.AddRange(item.group.ends);
            if (marks.Count > 0) {
                xml_element holder = xml.element("notations", "");
                foreach (xml_element mark in marks) holder.append(mark);
                node.append(holder);
            }
            // Lyrics are written on the group's first piece only.
            if (sung != null && !continues && item.first)
                foreach (xml_element lyric in item.group.lyrics)
                    node.append(lyric);
            return node;
        }

        /// Only the notes are replaced; the bar's other elements stay. Each
        /// value goes before the first other element that stands later than
        /// its start, and harmonies get the offset that keeps them on their
        /// beat, counted from the notes written before them.
        private void insert(List<built_value> built) {
            xml_element holder = bar.element;
            foreach (xml_element note in holder.children("note")) note.remove();
            foreach (built_value value in built)
                foreach (xml_element node in value.leading.Concat(value.notes)) {
                    // An element standing at the value's start is not picked, so it stays ahead of
                    // the value.
                    bar_other other = bar.others.Find(other => other.at > value.start && ReferenceEquals(other.element.parent, holder));
                    holder.insert_before(node, other?.element);
                }
            double beat = 0;
            foreach (xml_element inside in holder.elements)
                if (inside.name == "note") {
                    // Grace notes and chord members add no time.
                    if (inside.child("grace") == null && inside.child("chord") == null)
                        beat += note_writing.number_of(inside, "duration", 0);
                } else if (inside.name == "harmony"
                    && bar.others.Find(other => ReferenceEquals(other.element, inside)) is { } there) {
                    // The old offset is removed first so it is never counted twice.
                    inside.child("offset")?.remove();
                    // Offset is the harmony's beat minus the notes before it. A harmony at 2 after
                    // 1.5 beats of notes gets 0.5; at exactly 2, no offset is written.
                    if (there.at != beat) inside.append(xml.element("offset", JavaScript.JsText.number(there.at - beat)));
                }
        }
    }
}
