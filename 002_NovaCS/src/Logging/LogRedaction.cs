using System;
using System.Diagnostics.CodeAnalysis;

namespace NovaCS.Logging;

/// <summary>
/// The rules that every marking is checked against. They decide whether a marking is valid and which
/// of two markings is the stricter.
/// </summary>
public static class LogMarkingRules
{
    /// <summary>
    /// The most characters that a <see cref="Sensitivity.Mask"/>ed value may show at either end.
    /// </summary>
    public const int MostShown = 64;

    /// <summary>
    /// Brings one marking into range. An unknown sensitivity becomes <see cref="Sensitivity.Censor"/>.
    /// The same happens to counts out of range, to shown characters on anything but a mask, and to a
    /// mask that shows nothing. A <see cref="Sensitivity.Never"/> stays as it is.
    /// </summary>
    public static (Sensitivity Rule, int First, int Last) Valid(Sensitivity sensitivity, int first, int last)
    {
        // Only values from zero up to Never are known. Any other value, such as a cast integer, is
        // censored with nothing shown.
        if ((int)sensitivity < 0 || (int)sensitivity > (int)Sensitivity.Never)
            return (Sensitivity.Censor, 0, 0);
        // Each count must lie in 0..MostShown, only a mask may show characters, and a mask must
        // show at least one. (Mask, 4, 0) passes, while (Mask, 65, 0) and (None, 3, 0) both become
        // (Censor, 0, 0).
        var valid = first >= 0 && last >= 0 && first <= MostShown && last <= MostShown
            && (sensitivity == Sensitivity.Mask || first <= 0 && last <= 0)
            // a mask with nothing shown at either end is a censoring
            && !(sensitivity == Sensitivity.Mask && first == 0 && last == 0);
        // A failed check never weakens Never: it keeps its rule and loses its counts.
        return !valid
            ? (sensitivity == Sensitivity.Never ? Sensitivity.Never : Sensitivity.Censor, 0, 0) : (sensitivity, first, last);
    }

    /// <summary>
    /// The stricter of two whole rulings. When both are masks, the one kept shows the fewer characters
    /// at each end. A <see cref="Sensitivity.Mask"/>ed value with nothing shown is not a masking but a
    /// censoring.
    /// </summary>
    public static (Sensitivity, int, int) Stricter(
        (Sensitivity Sensitivity, int First, int Last) one,
        (Sensitivity Sensitivity, int First, int Last) other)
    {
        // Both sides are checked first, so a side out of range takes part as a censoring.
        var (oneRule, oneFirst, oneLast) = Valid(one.Sensitivity, one.First, one.Last);
        var (otherRule, otherFirst, otherLast) = Valid(other.Sensitivity, other.First, other.Last);
        // When the rules differ, the higher enum value wins, so the order of Sensitivity's members
        // is the order of strictness.
        if (oneRule != otherRule)
            return ((int)oneRule > (int)otherRule ? (oneRule, oneFirst, oneLast) : (otherRule, otherFirst, otherLast));
        if (oneRule != Sensitivity.Mask)
            return (oneRule, 0, 0);
        var first = Math.Min(oneFirst, otherFirst);
        var last = Math.Min(oneLast, otherLast);
        // Each end is narrowed on its own, so two masks can cancel out: (Mask, 4, 0) with (Mask,
        // 0, 4) gives (0, 0), which is a censoring.
        return first == 0 && last == 0
            ? (Sensitivity.Censor, 0, 0) : (Sensitivity.Mask, first, last);
    }
}

/// <summary>
/// Applies a hole's marking to a value as it is written, under the hub's current settings.
/// </summary>
public static class LogRedact
{
    /// <summary>
    /// The value as it may be written. The marking is brought into range, combined with what the
    /// value's own type declares, and then applied.
    /// </summary>
    public static object? Text(object? value, Sensitivity sensitivity, int showFirstChars, int showLastChars, string? category)
    {
        var (rule, first, last) = LogMarkingRules.Valid(sensitivity, showFirstChars, showLastChars);
        // The settings are read once, so the key, mode and clock used below come from one snapshot
        // even if Configure runs meanwhile.
        var hub = LogHub.Shared;
        var settings = hub.Current;

        var hole = new LogHole(category!, Sensitivity: rule, ShowFirstChars: first, ShowLastChars: last, Category: category);
        // A null value has no type to consult, so only the passed marking applies.
        if (value != null) hole = Redaction.Effective(hole, value.GetType());
        return Redaction.Redact(hole, value, settings, hub, settings.Clock.GetUtcNow());
    }

    /// <summary>
    /// The same, for a value of any type.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static object? Value<T>(T value, Sensitivity sensitivity, int showFirstChars, int showLastChars, string? category)
        => Text(value, sensitivity, showFirstChars, showLastChars, category);
}

/// <summary>
/// Combines the markings of a message's holes with the markings declared for their values.
/// </summary>
public static class LogHoleTable
{
    /// <summary>
    /// Each hole, given the stricter of its own marking and the one declared at the same index. If the
    /// declared marking is stricter, the category declared with it is used. Otherwise the hole's own
    /// category is used, and the declared one only when the hole has none. If the tables do not match
    /// the holes in length, every hole is censored.
    /// </summary>
    public static LogHole[] Marked(
        LogHole[] holes,
        Sensitivity[] sensitivities,
        int[] showFirstChars,
        int[] showLastChars,
        string?[] categories)
    {
        var marked = new LogHole[holes.Length];
        // All four tables must match the holes in length. One wrong length censors every hole, not
        // only the unmatched ones.
        var tablesMatch = sensitivities.Length == holes.Length && showFirstChars.Length == holes.Length
            && showLastChars.Length == holes.Length && categories.Length == holes.Length;

        for (var h = 0; h < holes.Length; h++)
        {
            var hole = holes[h];
            if (!tablesMatch) // a table that does not match the holes is not trusted
            {
                marked[h] = hole with { Sensitivity = Sensitivity.Censor, ShowFirstChars = 0, ShowLastChars = 0 };
                continue;
            }
            // These validated rules only choose the category below; the counts come from Stricter.
            var perReference = LogMarkingRules.Valid(hole.Sensitivity, hole.ShowFirstChars, hole.ShowLastChars).Item1;
            var declared = LogMarkingRules.Valid(sensitivities[h], showFirstChars[h], showLastChars[h]).Item1;
            var (rule, first, last) = LogMarkingRules.Stricter(
                (hole.Sensitivity, hole.ShowFirstChars, hole.ShowLastChars),
                (sensitivities[h], showFirstChars[h], showLastChars[h]));
            // The category follows the rule alone. With two masks, a declaration that shows fewer
            // characters is not counted as stricter, so the hole's own category stays.
            marked[h] = hole with
            {
                Sensitivity = rule, ShowFirstChars = first, ShowLastChars = last,
                // a stricter declaration names the category, otherwise a name attached at the place of use decides
                Category = (int)declared > (int)perReference ? categories[h] : hole.Category ?? categories[h]
            };
        }
        return marked;
    }
}

/// <summary>
/// Lets a value through unmarked where the program says that it may be logged.
/// </summary>
public static class LogDeclassified
{
    /// <summary>
    /// The value as it was passed, with the reason for letting it through given beside it.
    /// </summary>
    public static T Value<T>(T value, string reason)
        // the reason is the caller's comment, recorded where a reviewer reads a call, and nowhere a
        // value is written out
        => value;
}
