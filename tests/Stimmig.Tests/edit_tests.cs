/*
 * Checks score editing end to end on a three-bar, two-voice score parsed from the cue text. Each
 * edit goes through one edit_history with a selection of part and measure. After every edit, undo
 * or redo the score is read again from its MusicXML document, so the assertions see what the
 * document holds and not objects from before the edit. The tests cover undo and redo, refused
 * edits, pitches, arcs, lyrics, bar contents, marks, parts, bars, keys, times, tempi and chords.
 * One test then saves the edited MusicXML to a running server and reads it back unchanged.
 */
using System.Text.RegularExpressions;

namespace Stimmig.Tests;

public class edit_tests
{
    /// Three bars for two voices in G major, written from cue text.
    const string cues = """
        title: Lied
        parts: S=Sopran, A=Alt
        key: 1
        time: 4/4
        m1
        S: D5/4"Lo-" B4/4"-bet" G4/2"den"
        A: B4/4"Lo-" G4/4"-bet" G4/2"den"
        m2
        S: A4/4"Herrn" B4/4"der" C5/2"Welt"
        A: F#4/4"Herrn" G4/4"der" A4/2"Welt"
        m3
        S: G4/1"A-"
        A: D4/1"A-"
        """;

    /// The page's part: a score read for editing, each edit applied through the history and the score read again from
    /// its document.
    sealed class editing
    {
        /// <summary>
        /// Reassigned after every edit, undo and redo, so note objects fetched before an edit
        /// belong to an older read and go stale.
        /// </summary>
        public music_score score = music_xml.parse(choir_notation.written(cues));
        public readonly edit_history history = new();
        /// <summary>
        /// Runs once on the freshly parsed score before any edit; the later reads through
        /// music_xml.read do not repeat it.
        /// </summary>
        public editing() => measure_table.prepare(score);
        public edit_outcome apply(score_edit edit, int part = 0, int measure = 0)
        {
            // The selection carries only part and measure, with the last two fields zero, and undo
            // later hands back this same selection.
            var outcome = history.apply(score, edit, new edit_selection(part, measure, 0, 0));
            // Reading the document again makes notes() and the model fields reflect what the edit
            // wrote, not the objects it changed.
            score = music_xml.read(score.document);
            return outcome;
        }
        public edit_outcome made(score_edit edit)
        {
            // For edits that must succeed: a refused edit fails the test here instead of at a
            // later, less clear assertion.
            var outcome = apply(edit);
            Assert.Null(outcome.error);
            return outcome;
        }
        /// <summary>
        /// Returns the selection the undone edit was applied with, or null once the history has
        /// nothing left to undo.
        /// </summary>
        public edit_selection? undo() { var selection = history.undo(score); score = music_xml.read(score.document); return selection; }
        public edit_selection? redo() { var selection = history.redo(score); score = music_xml.read(score.document); return selection; }
        /// The MusicXML the server keeps, without the layout between elements, which a whole-score undo does not restore.
        public string text => Regex.Replace(score.document.write(), @">\s+<", "><");
        /// <summary>
        /// Events of one bar of one part, indexed from zero; an index past the score's bars or
        /// parts throws.
        /// </summary>
        public List<note_event> notes(int part, int measure) => score.parts[part].measures[measure].events;
    }

    [Fact]
    public async Task an_edit_is_undone_and_redone_and_the_server_keeps_the_edited_music_xml()
    {
        var editing = new editing();
        // Raw document text before any edit, kept as the base the server piece is created from and
        // saved against.
        var started = editing.score.document.write();
        var before = editing.text;
        // Raises the first soprano note by one semitone: D5 is MIDI 74, so it becomes 75, as
        // checked after the redos.
        Assert.Null(editing.apply(new pitch_edit(0, 0, 0, 0, 1), part: 0, measure: 0).error);
        var pitched = editing.text;
        // Selection part 1, measure 1: the flat key reaches bar index 2 as well, which later shows
        // fifths of -1.
        Assert.Null(editing.apply(new key_edit(1, -1), part: 1, measure: 1).error);
        var keyed = editing.text;
        // A refused edit is not kept.
        Assert.Equal("Höher oder tiefer geht es nicht.", editing.apply(new pitch_edit(0, 0, 0, 0, 40)).error);
        // Undo works newest first and returns the key edit's selection; the refused edit was never
        // added to the history.
        Assert.Equal(new edit_selection(1, 1, 0, 0), editing.undo());
        Assert.Equal(pitched, editing.text);
        Assert.Equal(new edit_selection(0, 0, 0, 0), editing.undo());
        Assert.Equal(before, editing.text);
        // Only two edits were kept, so a third undo finds nothing and returns null.
        Assert.Null(editing.undo());
        Assert.False(editing.history.can_undo);
        editing.redo();
        editing.redo();
        Assert.Equal(keyed, editing.text);
        // Both redos replayed, so the raised D5 is back at 74 + 1 = 75.
        Assert.Equal(75, editing.notes(0, 0)[0].heads[0].midi);
        Assert.Equal(-1, editing.score.measures[2].fifths);
        // A new edit after an undo drops what could be redone.
        editing.undo();
        // Applied after one undo, with the pitch edit still in the history; the key edit it could
        // have redone is dropped.
        editing.apply(new fermata_edit(0, 2, 0));
        Assert.False(editing.history.can_redo);
        // The page saves the edited score as the piece's score, from the one it started with.
        await using var server = await running_server.start();
        using var transport = await server.admin();
        var site = new site_requests(transport);
        // The piece starts from the unedited text, so the save below sends its hash as the base.
        var piece = await site.create("Lied", started);
        var edited = editing.score.document.write();
        // Saving against the hash of started returns the hash of the new text, which matches
        // notes_hash.of computed here.
        Assert.Equal(notes_hash.of(edited), (await site.save(piece.id, notes_hash.of(started), edited)).hash);
        Assert.Equal(edited, await (await site.content(piece.id, "score.musicxml")).text());
    }

    [Fact]
    public void pitches_follow_the_key_and_arcs_tie_equal_neighbours_and_slur_the_rest()
    {
        var editing = new editing();
        // Soprano bar 1, note 1 is B4 (71). One step up gives 72, named C because G major has no C
        // sharp.
        editing.made(new pitch_edit(0, 1, 1, 0, 1));
        // Alto bar 1, note 1 is G4 (67). One step down gives 66, named Fis. The key signature
        // already holds the sharp, so no accidental is written.
        editing.made(new pitch_edit(1, 1, 1, 0, -1));
        Assert.Equal(["C", "Fis"], new[] { editing.notes(0, 1)[1], editing.notes(1, 1)[1] }.Select(sung => sung.heads[0].name));
        Assert.Null(editing.notes(1, 1)[1].heads[0].accidental);
        // Alto bar 0 holds G4 at notes 1 and 2. Equal neighbours get a tie even though the arc is
        // given end first, and the tie still starts on the earlier note.
        Assert.Equal("Haltebogen gesetzt.", editing.made(new arc_edit(1, new(0, 2, 0), new(0, 1, 0))).done);
        Assert.True(editing.notes(1, 0)[1].heads[0].tie_start && editing.notes(1, 0)[2].heads[0].tie_stop);
        // D5 in bar 0 to C5 in bar 1 differ in pitch, so this arc becomes a slur.
        editing.made(new arc_edit(0, new(0, 0, 0), new(1, 2, 0)));
        var slur = Assert.Single(editing.score.parts[0].slurs);
        // Same instance, because slurs and events come from the same read of the document.
        Assert.Same(editing.notes(0, 1)[2], slur.last);
        // The false flag goes with the slur removal that the message reports.
        Assert.Equal("Legatobogen entfernt.", editing.made(new arc_removal(0, false, new(0, 0, 0), new(1, 2, 0))).done);
        Assert.Empty(editing.score.parts[0].slurs);
        // The same note as start and end is refused.
        Assert.Equal("Ein Bogen braucht zwei verschiedene Noten.", editing.apply(new arc_edit(0, new(0, 0, 0), new(0, 0, 0))).error);
    }

    [Fact]
    public void words_and_notes_of_a_bar_are_rewritten()
    {
        var editing = new editing();
        // A trailing "-" joins a syllable to the next one.
        editing.made(new lyric_edit(0, 1, 1, 0, "die-"));
        // Herrn stays single, while die- begins a word that Welt ends.
        Assert.Equal(["single", "begin", "end"], editing.notes(0, 1).Select(sung => sung.lyrics[0].syllabic));
        // The true flag on Dank marks it as joined to the next syllable, so it gets begin although
        // it is the bar's last word.
        editing.made(new bar_lyrics_edit(1, 1, [new("Gott", false), new("sei", false), new("Dank", true)], false));
        Assert.Equal(["Gott", "sei", "Dank"], editing.notes(1, 1).Select(sung => sung.lyrics[0].text));
        Assert.Equal("begin", editing.notes(1, 1)[2].lyrics[0].syllabic);
        // The soprano's bar 1 as a table. quarter is the table's length of a quarter, in which
        // starts and durations are given.
        var table = measure_table.read(editing.score, 0, 1);
        var quarter = table.quarter;
        // Copies the notes so that changing durations does not touch the table read from the
        // score.
        var notes = table.notes.Select(note => new table_note(note.start, note.duration, note.midi, note.source)).ToList();
        // Shortens the half note C5 to a quarter and adds D5 (74) on beat four, at 3 × quarter.
        // The null source marks it as a new note.
        notes[2].duration = quarter;
        notes.Add(new table_note(3 * quarter, quarter, 74, null!));
        editing.made(new bar_notes_edit(0, 1, notes, table.triplets, table.graces));
        Assert.Equal([69, 71, 72, 74], editing.notes(0, 1).Select(sung => sung.heads[0].midi));
        // Only A4 and B4 remain. The freed half bar is filled by one rest of duration 2, in the
        // units where 4/4 is 4.
        editing.made(new bar_notes_edit(0, 1, notes.Take(2).ToList(), table.triplets, table.graces));
        Assert.Equal([false, false, true], editing.notes(0, 1).Select(sung => sung.rest));
        Assert.Equal(2, editing.notes(0, 1)[2].duration);
    }

    [Fact]
    public void marks_on_notes_switch_on_and_off_and_hairpins_do_not_overlap()
    {
        var editing = new editing();
        editing.made(new articulation_edit(0, 0, 1, "staccato"));
        editing.made(new fermata_edit(0, 2, 0));
        // Two dynamics on the same note: the second replaces the first, so only f remains.
        editing.made(new dynamic_edit(1, 0, 0, "p"));
        editing.made(new dynamic_edit(1, 0, 0, "f"));
        editing.made(new words_edit(0, 1, 0, "dolce"));
        editing.made(new entry_edit(1, 1, 0, "2"));
        Assert.True(editing.notes(0, 0)[1].staccato && editing.notes(0, 2)[0].fermata);
        Assert.Equal([(mark_kind.dynamic, "f")], editing.score.parts[1].measures[0].marks.Select(mark => (mark.kind, mark.value)));
        Assert.Equal([(mark_kind.words, "dolce")], editing.score.parts[0].measures[1].marks.Select(mark => (mark.kind, mark.value)));
        Assert.Equal([(mark_kind.entry, "2")], editing.score.parts[1].measures[1].marks.Select(mark => (mark.kind, mark.value)));
        // The same mark again takes it off, leaving no empty notations behind.
        editing.made(new articulation_edit(0, 0, 1, "staccato"));
        editing.made(new dynamic_edit(1, 0, 0, "f"));
        Assert.False(editing.notes(0, 0)[1].staccato);
        // Removing the only mark also removes the now empty notations element.
        Assert.Null(editing.notes(0, 0)[1].element.child("notations"));
        Assert.Empty(editing.score.parts[1].measures[0].marks);
        // The crescendo runs from position 1 of bar 0 to position 1 of bar 1, as the tuple below
        // shows.
        Assert.Equal("Crescendo gesetzt.", editing.made(new wedge_edit(0, 1, 1, 0, 1, "crescendo")).done);
        var wedge = Assert.Single(editing.score.parts[0].wedges);
        Assert.Equal((0, 1d, 1, 1d), (wedge.first_measure, wedge.first_at, wedge.last_measure, wedge.last_at));
        // This wedge's range meets the crescendo just set, so it is refused.
        Assert.Equal("An dieser Stelle steht schon ein Crescendo oder Decrescendo.", editing.apply(new wedge_edit(0, 1, 0, 2, 0, "diminuendo")).error);
        Assert.Equal("Anfang und Ende liegen an derselben Stelle.", editing.apply(new wedge_edit(0, 2, 1, 2, 1, "diminuendo")).error);
        // Removed by naming the wedge's own start and end elements, read from the current score.
        editing.made(new mark_removal(0, 0, 1, wedge.first_element, wedge.last_element));
        Assert.Empty(editing.score.parts[0].wedges);
    }

    [Fact]
    public void parts_are_added_changed_moved_removed_and_given_clefs()
    {
        var editing = new editing();
        var before = editing.text;
        // A refused part addition returns the pick_clef message and leaves the MusicXML text
        // unchanged.
        Assert.Equal(part_edits.pick_clef, editing.apply(new part_addition(1, "Tenor", "T", "violin", part_sound.voice)).error);
        Assert.Equal(before, editing.text);
        editing.made(new part_addition(1, "Tenor", "T", "tenor", part_sound.voice));
        var tenor = editing.score.parts[2];
        Assert.Equal(("Tenor", new staff_clef("G", 2, -1)), (tenor.name, tenor.clef));
        // A new part holds one whole-bar rest in each bar of the score.
        Assert.All(tenor.measures, measure => Assert.True(Assert.Single(measure.events).measure_rest));
        editing.made(new part_change(2, "Klavier", "Kl", part_sound.piano));
        // Moving part 2 by -1 puts it at index 1, between Sopran and Alt.
        editing.made(new part_move(2, -1));
        Assert.Equal([("Sopran", part_sound.voice), ("Klavier", part_sound.piano), ("Alt", part_sound.voice)], editing.score.parts.Select(part => (part.name, part.sound)));
        editing.made(new part_removal(1));
        // From the alto's bar 1 the clef is F. Only bar 1 carries the clef change; bar 2 inherits
        // it.
        editing.made(new clef_edit(1, 1, "bass"));
        Assert.Equal(["Sopran", "Alt"], editing.score.parts.Select(part => part.name));
        Assert.Equal([("G", false), ("F", true), ("F", false)], editing.score.parts[1].measures.Select(measure => (measure.clef.sign, measure.clef_change)));
    }

    [Fact]
    public void bars_are_inserted_removed_and_marked_with_repeats_endings_sections_and_jumps()
    {
        var editing = new editing();
        // Adds a bar after index 2, giving four bars. The final barline moves to the new last bar,
        // and each part gets a whole-bar rest there.
        editing.made(new measure_insertion(2, true));
        Assert.Equal((4, false, true), (editing.score.measures.Count, editing.score.measures[2].final, editing.score.measures[3].final));
        Assert.All(editing.score.parts, part => Assert.True(part.measures[3].events[0].measure_rest));
        // After bar 0 is removed, the old bar 1 comes first, still carrying 4/4 and one sharp from
        // the removed bar.
        editing.made(new measure_removal(0));
        Assert.Equal(["Herrn", "A"], editing.score.parts[0].measures.Take(2).Select(measure => measure.events[0].lyrics[0].text));
        Assert.Equal((new time_signature(4, 4), 1), (editing.score.measures[0].time, editing.score.measures[0].fifths));
        editing.made(new repeat_edit(0, true, true));
        editing.made(new repeat_edit(1, false, true));
        editing.made(new volta_edit(1, 1));
        editing.made(new volta_edit(2, 2));
        editing.made(new double_edit(0, true));
        editing.made(new section_edit(2, "B"));
        var bars = editing.score.measures;
        Assert.True(bars[0].repeat_start && bars[1].repeat_end && bars[0].double_bar);
        Assert.Equal([[], [1], [2]], bars.Select(bar => bar.volta?.numbers ?? []));
        Assert.Equal("B", bars[2].section);
        // Bar 1 already ends with a repeat sign, so a double barline there is refused.
        Assert.Equal("Nach diesem Takt steht schon ein Wiederholungszeichen oder der Schlussstrich.", editing.apply(new double_edit(1, true)).error);
        Assert.Equal("Dieses Zeichen gibt es an dieser Stelle nicht.", editing.apply(new jump_edit(0, "end", "segno")).error);
        // The message counts bars from 1, so index 2 is Takt 3. It lists the segno and Fine that
        // the jump still lacks.
        Assert.Equal("D.S. al Fine am Ende von Takt 3. Es fehlt noch: das Segno, zu dem gesprungen wird; «Fine», wo das Stück dann endet.",
            editing.made(new jump_edit(2, "end", "dsfine")).done);
        editing.made(new jump_edit(0, "start", "segno"));
        // The Fine at index 1 is reported as Takt 2.
        Assert.Equal("Fine am Ende von Takt 2.", editing.made(new jump_edit(1, "end", "fine")).done);
        bars = editing.score.measures;
        Assert.Equal((true, true, "ds", "fine"), (bars[0].segno, bars[1].fine, bars[2].jump, bars[2].jump_to));
        // A bar put in front of a first bar numbered 0 takes that number, and the rest count on.
        foreach (var part in editing.score.parts) part.measures[0].element.set_attribute("number", "0");
        // With false, the bar goes in front of index 0. It takes the number 0, and the following
        // bars become 1 to 3.
        editing.made(new measure_insertion(0, false));
        Assert.Equal(["0", "1", "2", "3"], editing.score.measures.Select(bar => bar.number));
    }

    [Fact]
    public void keys_times_bar_lengths_tempi_and_chords_rewrite_the_bars_they_reach()
    {
        var editing = new editing();
        editing.made(new key_edit(1, -1));
        // In F major the alto's F sharp keeps MIDI 66 but now needs a written sharp.
        Assert.Equal(("sharp", 66), (editing.notes(1, 1)[0].heads[0].accidental, editing.notes(1, 1)[0].heads[0].midi));
        // From bar 1 on the time is 3/4. Bar durations become 4, 3 and 3, the half note on Welt
        // shrinks to 1 and the whole note in bar 2 to 3.
        editing.made(new time_edit(1, 3, 4));
        Assert.Equal([4d, 3, 3], editing.score.measures.Select(measure => measure.duration));
        Assert.Equal([1d, 1, 1], editing.notes(0, 1).Select(sung => sung.duration));
        Assert.Equal(3, Assert.Single(editing.notes(0, 2)).duration);
        // A bar length longer than the bar's time signature is refused, with the signature named
        // in the message.
        Assert.Equal("Der Takt kann nicht länger sein als die Taktart (4/4).", editing.apply(new bar_length_edit(0, 5, 4)).error);
        editing.made(new bar_length_edit(0, 2, 4));
        // A shortened first bar keeps its end, as a pickup.
        Assert.Equal((67, 2d), (Assert.Single(editing.notes(0, 0)).heads[0].midi, editing.notes(0, 0)[0].duration));
        Assert.Equal("0", editing.score.measures[0].number);
        // A tempo of 10 lies outside 20 to 300 and is refused.
        Assert.Equal("Das Tempo muss zwischen 20 und 300 liegen.", editing.apply(new tempo_edit(1, 10, false)).error);
        editing.made(new tempo_edit(1, 72, false));
        editing.made(new tempo_word_edit(1, "Andante"));
        // The tempo word is put before the metronome mark in the bar's tempo text, with two spaces
        // between them.
        Assert.Equal((72, "Andante  ♩ = 72"), (editing.score.measures[1].tempos[0].bpm, editing.score.measures[1].tempo_text));
        // The lower-case root a7 is read as the minor chord Am7, and Bb/D is shown with a flat
        // sign.
        editing.made(new chord_edit(0, 0, "a7"));
        editing.made(new chord_edit(1, 1, "Bb/D"));
        Assert.Equal(["Am7", "B♭/D"], editing.score.measures.Take(2).Select(measure => measure.chords[0].name));
        Assert.Equal(1, editing.score.measures[1].chords[0].at);
        Assert.StartsWith("Diesen Akkord verstehe ich nicht.", editing.apply(new chord_edit(0, 0, "X7")).error);
        // Text that is only blank removes the chord instead of being parsed.
        Assert.Equal("Akkord entfernt.", editing.made(new chord_edit(0, 0, " ")).done);
        Assert.Empty(editing.score.measures[0].chords);
        // Up two semitones: B♭/D becomes C/E, and the key moves from -1 to 1 fifths, F major to G
        // major.
        editing.made(new transposition(2));
        Assert.Equal(("C/E", 1), (editing.score.measures[1].chords[0].name, editing.score.measures[1].fifths));
    }
}
