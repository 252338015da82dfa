/*
 * Keeps the German messages that score editing shows as named constants, so each wording lives
 * once and callers refer to it by name; they fall into refusals when a selection is missing or a
 * change cannot be made, and short reports of what was just set or removed.
 */
namespace Stimmig;

/// <summary>
/// The words editing says, in one place.
/// </summary>
static class edit_texts
{
    /// <summary>
    /// Refusals for when an action needs a selection that has not been made yet.
    /// </summary>
    public const string pick_note = "Bitte zuerst eine Note auswählen.";
    public const string pick_measure = "Bitte zuerst einen Takt auswählen.";
    public const string pick_two = "Bitte zwei Noten auswählen.";
    /// <summary>
    /// Shown when a note cannot be moved any higher or lower.
    /// </summary>
    public const string out_of_range = "Höher oder tiefer geht es nicht.";
    public const string in_chord = "Diesen Ton enthält der Akkord schon.";
    /// <summary>
    /// A tie or slur needs two distinct notes as its ends.
    /// </summary>
    public const string same_note = "Ein Bogen braucht zwei verschiedene Noten.";
    public const string tie_removed = "Haltebogen entfernt.";
    public const string tie_set = "Haltebogen gesetzt.";
    public const string slur_removed = "Legatobogen entfernt.";
    public const string slur_set = "Legatobogen gesetzt.";
    /// <summary>
    /// Refusal when too many slurs would be stacked at one spot.
    /// </summary>
    public const string too_many_slurs = "An dieser Stelle liegen schon zu viele Bögen übereinander.";
    public const string arc_gone = "Dieser Bogen ist nicht mehr da.";
    public const string same_place = "Anfang und Ende liegen an derselben Stelle.";
    public const string wedge_there = "An dieser Stelle steht schon ein Crescendo oder Decrescendo.";
    public const string crescendo_set = "Crescendo gesetzt.";
    public const string decrescendo_set = "Decrescendo gesetzt.";
    public const string mark_removed = "Zeichen entfernt.";
}
