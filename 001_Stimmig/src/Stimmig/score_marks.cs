using System;

namespace Stimmig;

/// Switch an articulation mark on a note — added if it is not there, taken off if it is.
internal sealed class articulation_edit : score_edit
{
    int part;
    int measure;
    int nth;
    string tag;
    public articulation_edit(int part, int measure, int nth, string tag)
    {
        this.part = part;
        this.measure = measure;
        this.nth = nth;
        this.tag = tag;
    }
    public override edit_outcome apply(music_score score)
    {
        // Only a breath mark passes a second tag, "upbow"; every other articulation passes the
        // empty string.
        return mark_edits.toggle_articulation(score, part, measure, nth, tag, tag == "breath-mark" ? "upbow" : "");
    }
    /// A single note's mark — only its own bar can change.
    public override edit_reach reach(music_score score) { return new edit_reach(part, measure, measure); }
}

/// Switch a fermata on a note — added if it is not there,
///  taken off if it is.
internal sealed class fermata_edit : score_edit
{
    int part;
    int measure;
    int nth;
    public fermata_edit(int part, int measure, int nth)
    {
        this.part = part;
        this.measure = measure;
        this.nth = nth;
    }
    public override edit_outcome apply(music_score score) { return mark_edits.toggle_fermata(score, part, measure, nth); }
    /// <summary>
    /// A fermata belongs to one note, so only its own bar can change.
    /// </summary>
    public override edit_reach reach(music_score score) { return new edit_reach(part, measure, measure); }
}

/// A dynamic on a note — a written value sits there, any other is replaced, the empty value is no dynamic.
internal sealed class dynamic_edit : score_edit
{
    int part;
    int measure;
    int nth;
    string value;
    public dynamic_edit(int part, int measure, int nth, string value)
    {
        this.part = part;
        this.measure = measure;
        this.nth = nth;
        this.value = value;
    }
    public override edit_outcome apply(music_score score)
    {
        // The empty value removes the dynamic; any other replaces what is there.
        return mark_edits.set_dynamic(score, part, measure, nth, value);
    }
    public override edit_reach reach(music_score score) { return new edit_reach(part, measure, measure); }
}

/// A written entry on a note, or rewriting it; the empty value takes the written one off again.
internal sealed class entry_edit : score_edit
{
    int part;
    int measure;
    int nth;
    string value;
    public entry_edit(int part, int measure, int nth, string value)
    {
        this.part = part;
        this.measure = measure;
        this.nth = nth;
        this.value = value;
    }
    /// <summary>
    /// The empty value removes the written entry instead of writing an empty one.
    /// </summary>
    public override edit_outcome apply(music_score score) { return mark_edits.set_entry(score, part, measure, nth, value); }
    public override edit_reach reach(music_score score) { return new edit_reach(part, measure, measure); }
}

/// Words above a note, or rewriting them.
internal sealed class words_edit : score_edit
{
    int part;
    int measure;
    int nth;
    string text;
    public words_edit(int part, int measure, int nth, string text)
    {
        this.part = part;
        this.measure = measure;
        this.nth = nth;
        this.text = text;
    }
    public override edit_outcome apply(music_score score) { return mark_edits.set_words(score, part, measure, nth, text); }
    public override edit_reach reach(music_score score) { return new edit_reach(part, measure, measure); }
}

/// A hairpin between two notes — a crescendo or a diminuendo.
internal sealed class wedge_edit : score_edit
{
    int part;
    int first_measure;
    /// <summary>
    /// The at values are places within their bars, alongside each end's measure.
    /// </summary>
    double first_at;
    int last_measure;
    double last_at;
    string type;
    public wedge_edit(int part, int first_measure, double first_at, int last_measure, double last_at, string type)
    {
        this.part = part;
        this.first_measure = first_measure;
        this.first_at = first_at;
        this.last_measure = last_measure;
        this.last_at = last_at;
        this.type = type;
    }
    public override edit_outcome apply(music_score score)
    {
        return mark_edits.add_wedge(score, part, first_measure, first_at, last_measure, last_at, type);
    }
    /// <summary>
    /// The two ends may come in either order; reach sorts them so first never exceeds last.
    /// </summary>
    public override edit_reach reach(music_score score) { return new edit_reach(part, Math.Min(first_measure, last_measure), Math.Max(first_measure, last_measure)); }
}

/// Sweep away an element the tap's choice resolved onto — a mark on the note, or both ends of a wedge.
internal sealed class mark_removal : score_edit
{
    int part;
    int first_measure;
    int last_measure;
    xml_element element;
    /// <summary>
    /// The second element is the far end of a wedge, removed together with the first.
    /// </summary>
    xml_element second;
    public mark_removal(int part, int first_measure, int last_measure, xml_element element, xml_element second)
    {
        this.part = part;
        this.first_measure = first_measure;
        this.last_measure = last_measure;
        this.element = element;
        this.second = second;
    }
    /// <summary>
    /// The score passed in is not used; the elements were resolved beforehand, so this edit only
    /// fits the score they came from.
    /// </summary>
    public override edit_outcome apply(music_score score) { return mark_edits.delete_mark(element, second); }
    /// A mark on one note is its own bar's; a wedge reaches from the measure of one end to that of the other.
    public override edit_reach reach(music_score score) { return new edit_reach(part, first_measure, last_measure); }
}
