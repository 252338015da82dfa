using System;
using System.Collections.Generic;

namespace Stimmig;

/// The part and the run of measures, first to last, that an edit may change.
internal sealed record edit_reach(int part, int first, int last);

/// An edit, thought of as something to apply, so a gesture's whole plan can be checked against the
///  whole score before any of it is written.
internal abstract class score_edit
{
    /// Write the edit onto the score it is given.
    public abstract edit_outcome apply(music_score score);

    /// The measures an edit may change, so a change made by it can be told apart from a change made by something else.
    ///  Null where the edit does not name them.
    public virtual edit_reach reach(music_score score) { return null; }
}

/// Move a note (or a chord's one written note) up or down the staff.
internal sealed class pitch_edit : score_edit
{
    int part;
    int measure;
    int nth;
    int head;
    int direction;
    public pitch_edit(int part, int measure, int nth, int head, int direction)
    {
        this.part = part;
        this.measure = measure;
        this.nth = nth;
        this.head = head;
        this.direction = direction;
    }
    /// <summary>
    /// A pitch move never leaves its own measure, so the reach is that one bar.
    /// </summary>
    public override edit_outcome apply(music_score score) { return note_edits.move_pitch(score, part, measure, nth, head, direction); }
    public override edit_reach reach(music_score score) { return new edit_reach(part, measure, measure); }
}

/// Connect two notes with a slur, or sweep it away — the same gesture either way.
internal sealed class arc_edit : score_edit
{
    int part;
    /// <summary>
    /// The two ends may come in either order; reach sorts them by measure.
    /// </summary>
    note_place from;
    note_place to;
    public arc_edit(int part, note_place from, note_place to)
    {
        this.part = part;
        this.from = from;
        this.to = to;
    }
    /// <summary>
    /// The same call adds the slur or removes it, whichever the two notes currently have.
    /// </summary>
    public override edit_outcome apply(music_score score) { return note_edits.toggle_arc(score, part, from, to); }
    /// The slur may run anywhere between the two notes it joins — every measure it passes through, but no further.
    public override edit_reach reach(music_score score) { return new edit_reach(part, Math.Min(from.measure, to.measure), Math.Max(from.measure, to.measure)); }
}

/// Sweep away a slur, or a tie, by pointing at it: the two end notes whose choice resolves to that slur or tie.
internal sealed class arc_removal : score_edit
{
    int part;
    /// <summary>
    /// Picks whether the arc to remove is a tie or a slur between the same two notes.
    /// </summary>
    bool tie;
    note_place from;
    note_place to;
    public arc_removal(int part, bool tie, note_place from, note_place to)
    {
        this.part = part;
        this.tie = tie;
        this.from = from;
        this.to = to;
    }
    /// <summary>
    /// The ends may be given in either order, as for arc_edit.
    /// </summary>
    public override edit_outcome apply(music_score score) { return note_edits.remove_arc(score, part, tie, from, to); }
    /// The removal works inside the measures the mark runs through, from one end note to the other.
    public override edit_reach reach(music_score score) { return new edit_reach(part, Math.Min(from.measure, to.measure), Math.Max(from.measure, to.measure)); }
}

/// Writes one syllable onto a lyric line of the given verse.
internal sealed class lyric_edit : score_edit
{
    int part;
    int measure;
    int nth;
    int verse;
    string text;
    public lyric_edit(int part, int measure, int nth, int verse, string text)
    {
        this.part = part;
        this.measure = measure;
        this.nth = nth;
        this.verse = verse;
        this.text = text;
    }
    public override edit_outcome apply(music_score score)
    {
        return note_edits.set_lyric(score, part, measure, nth, verse, text);
    }
    /// The bar or its neighbour when another verse is there to be moved with it.
    public override edit_reach reach(music_score score) { return new edit_reach(part, measure, note_edits.lyric_reach(score, part, measure, nth, verse)); }
}

/// The whole of a bar's syllables at once — what the lyric strip writes,
///  one undo step.
internal sealed class bar_lyrics_edit : score_edit
{
    int part;
    int measure;
    /// <summary>
    /// The syllables replace everything the bar held on the verse, in one edit, so a single undo
    /// restores the bar.
    /// </summary>
    List<typed_syllable> syllables;
    /// The first written note continues a word carried in from the previous bar.
    bool in_word;
    /// The verse the bar's first band carries (0: the one being edited).
    int verse;
    /// <summary>
    /// Verse 0 stands for the verse being edited, as the field note says.
    /// </summary>
    public bar_lyrics_edit(int part, int measure, List<typed_syllable> syllables, bool in_word, int verse = 0)
    {
        this.part = part;
        this.measure = measure;
        this.syllables = syllables;
        this.in_word = in_word;
        this.verse = verse;
    }
    public override edit_outcome apply(music_score score)
    {
        note_edits.set_bar_lyrics(score, part, measure, syllables, in_word, verse);
        // The set_bar_lyrics call returns nothing to pass on; the edit reports itself as made,
        // with both outcome values null.
        return edit_outcome.made(null, null);
    }
    /// The one bar the syllables were typed into.
    public override edit_reach reach(music_score score) { return new edit_reach(part, measure, measure); }
}

/// A whole bar rewritten from its tools table — the bar editor's one put-back.
internal sealed class bar_notes_edit : score_edit
{
    int part;
    int measure;
    List<table_note> notes;
    List<bool> triplets;
    List<table_grace> graces;
    public bar_notes_edit(int part, int measure, List<table_note> notes, List<bool> triplets, List<table_grace> graces)
    {
        this.part = part;
        this.measure = measure;
        this.notes = notes;
        this.triplets = triplets;
        this.graces = graces;
    }
    public override edit_outcome apply(music_score score)
    {
        // The final argument is left null for this put-back.
        return measure_table.write(score, part, measure, notes, triplets, graces, null);
    }
    public override edit_reach reach(music_score score)
    {
        // The measure table reports how far rewriting this bar can spread, which may be more than
        // this bar alone.
        bar_reach full = measure_table.reach(score, part, measure);
        return new edit_reach(part, full.first, full.last);
    }
}
