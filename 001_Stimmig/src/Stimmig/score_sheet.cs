namespace Stimmig;

/// A clef on one part at one bar.
internal sealed class clef_edit : score_edit
{
    int part;
    int measure;
    string clef;
    public clef_edit(int part, int measure, string clef)
    {
        this.part = part;
        this.measure = measure;
        this.clef = clef;
    }
    public override edit_outcome apply(music_score score) { return signature_edits.set_clef(score, part, measure, clef); }
    /// <summary>
    /// The reach is only this one bar of this one part.
    /// </summary>
    public override edit_reach reach(music_score score) { return new edit_reach(part, measure, measure); }
}

/// A bar added before or after a bar, in every part.
internal sealed class measure_insertion : score_edit
{
    int measure;
    /// <summary>
    /// When true the new bar goes after the given one, otherwise before it.
    /// </summary>
    bool after;
    public measure_insertion(int measure, bool after)
    {
        this.measure = measure;
        this.after = after;
    }
    /// <summary>
    /// Bar insertion and removal touch every part, so these edits keep the default null reach.
    /// </summary>
    public override edit_outcome apply(music_score score) { return bar_edits.insert_measure(score, measure, after); }
}

/// A bar deleted in every part.
internal sealed class measure_removal : score_edit
{
    int measure;
    public measure_removal(int measure) { this.measure = measure; }
    public override edit_outcome apply(music_score score) { return bar_edits.delete_measure(score, measure); }
}

/// A key signature on one bar — every part's.
internal sealed class key_edit : score_edit
{
    int measure;
    int fifths;
    public key_edit(int measure, int fifths)
    {
        this.measure = measure;
        this.fifths = fifths;
    }
    /// <summary>
    /// Key, time and bar-length changes apply to every part and name no reach.
    /// </summary>
    public override edit_outcome apply(music_score score) { return signature_edits.set_key(score, measure, fifths); }
}

/// A time signature on one bar — every part's.
internal sealed class time_edit : score_edit
{
    int measure;
    int beats;
    int beat_type;
    public time_edit(int measure, int beats, int beat_type)
    {
        this.measure = measure;
        this.beats = beats;
        this.beat_type = beat_type;
    }
    public override edit_outcome apply(music_score score) { return signature_edits.set_time(score, measure, beats, beat_type); }
}

/// A bar of irregular length, every part at once.
internal sealed class bar_length_edit : score_edit
{
    int measure;
    int beats;
    int beat_type;
    public bar_length_edit(int measure, int beats, int beat_type)
    {
        this.measure = measure;
        this.beats = beats;
        this.beat_type = beat_type;
    }
    /// <summary>
    /// Unlike time_edit, this sets the length of the one bar only.
    /// </summary>
    public override edit_outcome apply(music_score score) { return signature_edits.set_bar_length(score, measure, beats, beat_type); }
}

/// A tempo mark on a bar, or its clearing.
internal sealed class tempo_edit : score_edit
{
    int measure;
    double bpm;
    /// <summary>
    /// When true the tempo mark is cleared instead of being set to bpm.
    /// </summary>
    bool clear;
    public tempo_edit(int measure, double bpm, bool clear)
    {
        this.measure = measure;
        this.bpm = bpm;
        this.clear = clear;
    }
    /// <summary>
    /// Tempo, repeat, barline, section, jump and volta edits act on the bar across the whole score
    /// and give no reach.
    /// </summary>
    public override edit_outcome apply(music_score score) { return tempo_edits.set_tempo(score, measure, bpm, clear); }
}

/// A tempo word on a bar.
internal sealed class tempo_word_edit : score_edit
{
    int measure;
    string text;
    public tempo_word_edit(int measure, string text)
    {
        this.measure = measure;
        this.text = text;
    }
    public override edit_outcome apply(music_score score) { return tempo_edits.set_tempo_word(score, measure, text); }
}

/// A repeat sign at the start or the end of a bar — on or off.
internal sealed class repeat_edit : score_edit
{
    int measure;
    bool start;
    /// <summary>
    /// on adds the sign, off takes it away; start picks which side of the bar.
    /// </summary>
    bool on;
    public repeat_edit(int measure, bool start, bool on)
    {
        this.measure = measure;
        this.start = start;
        this.on = on;
    }
    public override edit_outcome apply(music_score score) { return bar_edits.set_repeat(score, measure, start, on); }
}

/// A final barline on a bar — on or off.
internal sealed class final_edit : score_edit
{
    int measure;
    bool on;
    public final_edit(int measure, bool on)
    {
        this.measure = measure;
        this.on = on;
    }
    public override edit_outcome apply(music_score score) { return bar_edits.set_final(score, measure, on); }
}

/// A double barline on a bar — on or off.
internal sealed class double_edit : score_edit
{
    int measure;
    bool on;
    public double_edit(int measure, bool on)
    {
        this.measure = measure;
        this.on = on;
    }
    public override edit_outcome apply(music_score score) { return bar_edits.set_double(score, measure, on); }
}

/// A section mark on a bar.
internal sealed class section_edit : score_edit
{
    int measure;
    string text;
    public section_edit(int measure, string text)
    {
        this.measure = measure;
        this.text = text;
    }
    public override edit_outcome apply(music_score score) { return bar_edits.set_section(score, measure, text); }
}

/// A jump mark on one side of a bar.
internal sealed class jump_edit : score_edit
{
    int measure;
    string side;
    string value;
    public jump_edit(int measure, string side, string value)
    {
        this.measure = measure;
        this.side = side;
        this.value = value;
    }
    public override edit_outcome apply(music_score score) { return bar_edits.set_jump(score, measure, side, value); }
}

/// The ending number on a bar.
internal sealed class volta_edit : score_edit
{
    int measure;
    int number;
    public volta_edit(int measure, int number)
    {
        this.measure = measure;
        this.number = number;
    }
    public override edit_outcome apply(music_score score) { return bar_edits.set_volta(score, measure, number); }
}

/// A chord symbol on a bar — the text as written, at its place in the bar.
internal sealed class chord_edit : score_edit
{
    int measure;
    /// <summary>
    /// The place of the chord symbol within the bar.
    /// </summary>
    double at;
    string text;
    public chord_edit(int measure, double at, string text)
    {
        this.measure = measure;
        this.at = at;
        this.text = text;
    }
    /// <summary>
    /// Chord symbols sit on the bar, not on a part, so there is no part to reach.
    /// </summary>
    public override edit_outcome apply(music_score score) { return chord_edits.set_chord(score, measure, at, text); }
}
