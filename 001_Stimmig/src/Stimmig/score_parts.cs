/*
 * Edits the list of parts: adding, renaming with a new sound, moving and removing. Each edit hands
 * its stored arguments to part_edits. None of these classes overrides reach, so each returns null,
 * meaning they name no measures. The two combined edits stop at the first step that reports an
 * error. Otherwise they return the first step's outcome.
 */
using JavaScript;

namespace Stimmig;

/// Edits of the part list and of each stave's sound.
internal sealed class part_addition : score_edit
{
    int after;
    string name;
    string abbreviation;
    string clef;
    part_sound sound;
    public part_addition(int after, string name, string abbreviation, string clef, part_sound sound)
    {
        this.after = after;
        this.name = name;
        this.abbreviation = abbreviation;
        this.clef = clef;
        this.sound = sound;
    }
    public override edit_outcome apply(music_score score)
    {
        edit_outcome made = part_edits.add_part(score, after, name, abbreviation, clef);
        // If the addition fails, no sound is set.
        if (made.error != null) return made;
        // The score object was read before the part was added, so it is read again from its
        // document. That way the new part can be addressed at index after + 1.
        music_score reread = music_xml.read(score.document, spoken_words.off);
        edit_outcome sounded = part_edits.set_part_sound(reread, after + 1, sound);
        // A failure to set the sound is returned instead of the addition's outcome, but the added
        // part stays in the document.
        return sounded.error == null ? made : sounded;
    }
}

/// Renames a part and sets its sound in one edit — one undo step, however many of the two the inspector changed.
internal sealed class part_change : score_edit
{
    int index;
    string name;
    string abbreviation;
    part_sound sound;
    public part_change(int index, string name, string abbreviation, part_sound sound)
    {
        this.index = index;
        this.name = name;
        this.abbreviation = abbreviation;
        this.sound = sound;
    }
    public override edit_outcome apply(music_score score)
    {
        // The rename comes first. If it fails, the sound is left unchanged and the rename's error
        // is returned.
        edit_outcome renamed = part_edits.rename_part(score, index, name, abbreviation);
        if (renamed.error != null) return renamed;
        edit_outcome sounded = part_edits.set_part_sound(score, index, sound);
        return sounded.error == null ? renamed : sounded;
    }
}

internal sealed class part_move : score_edit
{
    int index;
    int direction;
    public part_move(int index, int direction)
    {
        this.index = index;
        this.direction = direction;
    }
    /// <summary>
    /// The direction goes to move_part unchanged.
    /// </summary>
    public override edit_outcome apply(music_score score) { return part_edits.move_part(score, index, direction); }
}

internal sealed class part_removal : score_edit
{
    int index;
    public part_removal(int index) { this.index = index; }
    public override edit_outcome apply(music_score score) { return part_edits.remove_part(score, index); }
}
