/*
 * Holds score edits that change a music_score in place and report an edit_outcome, plus an undo
 * and redo history around them. Three edits put prepared XML into the score: a new part's content,
 * chosen bars of one part, or the children of every part; transposition hands off to
 * signature_edits. edit_history.apply saves a snapshot of the area an edit reaches before running
 * it. undo and redo then move snapshots between two stacks, restoring one per step and returning
 * the selection saved with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Stimmig;

sealed class part_from_draft : score_edit
{
    int after;
    string name;
    string abbreviation;
    string clef;
    xml_element written;
    string done;

    public part_from_draft(int after, string name, string abbreviation, string clef, xml_element written, string done)
    {
        this.after = after;
        this.name = name;
        this.abbreviation = abbreviation;
        this.clef = clef;
        this.written = written;
        this.done = done;
    }

    public override edit_outcome apply(music_score score)
    {
        var outcome = part_edits.add_part(score, after, name, abbreviation, clef);
        if (outcome.error != null) return outcome;
        // The new part is read back at after + 1, the slot just past after; a failed add has
        // already returned before this lookup.
        score.document.root.children("part")[after + 1].replace_children(written.elements.Select(inside => inside.copy()).ToList<xml_node>());
        return edit_outcome.made(null, done);
    }
}

sealed class bars_replacement : score_edit
{
    int part;
    List<int> measures;
    List<xml_element> written;
    string done;

    public bars_replacement(int part, List<int> measures, List<xml_element> written, string done)
    {
        this.part = part;
        this.measures = measures;
        this.written = written;
        this.done = done;
    }

    public override edit_outcome apply(music_score score)
    {
        // measures and written are read at the same index; measure numbers past the end of this
        // part are skipped without any error.
        for (int index = 0; index < measures.Count; index++)
            if (measures[index] < score.parts[part].measures.Count)
                score.parts[part].measures[measures[index]].element.replace_children(written[index].elements.Select(inside => inside.copy()).ToList<xml_node>());
        return edit_outcome.made(null, done);
    }
}

sealed class words_replacement : score_edit
{
    List<xml_element> written;
    string done;

    public words_replacement(List<xml_element> written, string done)
    {
        this.written = written;
        this.done = done;
    }

    public override edit_outcome apply(music_score score)
    {
        // Parts past the shorter of the two lists are left untouched, e.g. three parts and two
        // written elements change only parts 0 and 1.
        for (int index = 0; index < score.parts.Count && index < written.Count; index++)
            score.parts[index].element.replace_children(written[index].nodes.Select(inside => inside.clone()).ToList<xml_node>());
        return edit_outcome.made(null, done);
    }
}

sealed class transposition : score_edit
{
    int semitones;

    public transposition(int semitones) { this.semitones = semitones; }

    public override edit_outcome apply(music_score score) { return signature_edits.transpose(score, semitones); }
}

sealed record edit_selection(int part, int measure, int nth, int head) { };

sealed record history_entry(edit_snapshot shots, edit_selection selection) { };

sealed class edit_history
{
    readonly List<history_entry> made = new List<history_entry>();
    readonly List<history_entry> taken_back = new List<history_entry>();

    public bool can_undo { get { return made.Count > 0; } }
    public bool can_redo { get { return taken_back.Count > 0; } }

    public edit_outcome apply(music_score score, score_edit edit, edit_selection selection)
    {
        var reach = edit.reach(score);
        // Without a reach the whole score is saved; otherwise only the reached bars of one part,
        // widened to take in the selected measure when it is in that part, e.g. reach part 2 bars
        // 4 to 6 with selection bar 9 saves bars 4 to 9.
        edit_snapshot before = reach == null ? snapshots.all(score) : snapshots.of(score, reach.part, reach.part == selection.part ? Math.Min(reach.first, selection.measure) : reach.first, reach.part == selection.part ? Math.Max(reach.last, selection.measure) : reach.last);
        var outcome = edit.apply(score);
        if (outcome.error != null)
        {
            if (reach == null) snapshots.restore(score, before);
            return outcome;
        }
        made.Add(new history_entry(before, selection));
        // A successful edit starts a new branch, so nothing undone earlier can be redone.
        taken_back.Clear();
        return outcome;
    }

    /// <summary>
    /// Pops the newest entry from from, restores its snapshot and pushes what restore returns onto
    /// to with the same selection, so the opposite step can go back; returns null when from is
    /// empty.
    /// </summary>
    static edit_selection step(music_score score, List<history_entry> from, List<history_entry> to)
    {
        if (from.Count == 0) return null;
        var entry = from[from.Count - 1];
        from.RemoveAt(from.Count - 1);
        to.Add(new history_entry(snapshots.restore(score, entry.shots), entry.selection));
        return entry.selection;
    }

    public edit_selection undo(music_score score) { return step(score, made, taken_back); }

    public edit_selection redo(music_score score) { return step(score, taken_back, made); }
}
