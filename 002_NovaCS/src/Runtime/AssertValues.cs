/*
 * Turns values into short, readable text for assertion messages. Shown and Element run Format
 * inside Guarded, so a throwing ToString or enumerator becomes a note instead of an exception.
 * Format caps strings at 120 characters, lists at ten elements and nesting at two sequence levels,
 * and quotes text through Literals. TextDifference and SequenceDifference find where two values
 * first part and return null when they have nothing to add.
 */
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace NovaCS.Runtime;

public static class AssertValues
{
    private const int LongestText = 120;
    private const int ShortText = 20;
    private const int MostElements = 10;
    private const int LongestCounted = 10000;

    /// <summary>
    /// Returns null for an object whose ToString is just its type name, since Format would print
    /// nothing more; the listed kinds are always formatted.
    /// </summary>
    public static string Shown(object value) =>
        Guarded(() =>
            value is null or string or char or bool or Enum or IFormattable or ITuple or IEnumerable ||
            value.ToString() != value.GetType().ToString()
                ? Format(value, 0)
                : null, "it was shown");

    /// <summary>
    /// Any exception from said is reported by its type name only, e.g. "(InvalidOperationException
    /// while it was shown)".
    /// </summary>
    public static string Guarded(Func<string> said, string? doing)
    {
        try {
            return said();
        } catch (Exception caught) {
            return $"({caught.GetType().Name} while {doing})";
        }
    }

    /// <summary>
    /// The string case must come before the sequence case, since string is IEnumerable. Depth grows
    /// by one inside each sequence or tuple. A sequence reached at depth 2 or more prints as
    /// "[...]", so the third level of a list of lists of lists is collapsed.
    /// </summary>
    public static string? Format(object? value, int depth) =>
        value switch
        {
            null => "null",
            string text when text.Length > LongestText => Literals.Text(text[..LongestText]) + "... (" + text.Length + " characters)",
            string text => Literals.Text(text),
            char character => Literals.Character(character),
            bool boolean => boolean ? "true" : "false",
            Enum => value.ToString() ?? "",
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            ITuple tuple => "(" + string.Join(", ", Enumerable.Range(0, tuple.Length).Select(index => Format(tuple[index], depth + 1))) + ")",
            IEnumerable sequence => depth >= 2 ? "[...]" : Listed(sequence, depth),
            _ => value.ToString() ?? "",
        };

    private static string Listed(IEnumerable sequence, int depth)
    {
        // Reads one element past the limit to learn there are more without walking the whole
        // sequence. For 25 items it shows the first ten and then ", ...", adding " (25 elements)"
        // only when the sequence is an ICollection.
        var shown = sequence.Cast<object>().Take(MostElements + 1).Select(element => Format(element, depth + 1)).ToList();
        if (shown.Count <= MostElements)
            return "[" + string.Join(", ", shown) + "]";
        var total = sequence is ICollection counted ? " (" + counted.Count + " elements)" : null;
        return "[" + string.Join(", ", shown.Take(MostElements)) + ", ..." + total + "]";
    }

    public static string TextDifference(object first, object second)
    {
        // Applies only to two unequal strings that are both longer than 20 characters. at ends at
        // the first differing index, or at the shorter length when one string is a prefix of the
        // other.
        if (first is string standing && second is string other && standing != other && Math.Min(standing.Length, other.Length) > ShortText) {
            var at = 0;
            while (at < standing.Length && at < other.Length && standing[at] == other[at])
                at++;
            return $"they differ at index {at}: {Around(standing, at)} and {Around(other, at)}";
        }
        return null;
    }

    private static string Around(string text, int at)
    {
        if (at >= text.Length)
            return "the end";
        // Shows up to ten characters before the difference and fifteen from it. For a 30-character
        // string differing at 25, this quotes text[15..30] after a leading "...".
        var start = Math.Max(0, at - MostElements);
        var finish = Math.Min(text.Length, at + 15);
        return (start > 0 ? "..." : "") + Literals.Text(text[start..finish]) + (finish < text.Length ? "..." : "");
    }

    public static string SequenceDifference(object first, object second, Func<object, object, bool> equality)
    {
        if (first is IEnumerable left && second is IEnumerable right) {
            var standing = left.GetEnumerator();
            var other = right.GetEnumerator();
            try {
                // Steps both enumerators together, and a mismatched pair is reported before any
                // length difference. When one side runs out first, its count is the loop index,
                // e.g. "3 and 2 elements".
                for (var index = 0; ; index++) {
                    var hasLeft = standing.MoveNext();
                    var hasRight = other.MoveNext();
                    if (!hasLeft && !hasRight)
                        return null;
                    if (hasLeft && hasRight && !equality(standing.Current, other.Current))
                        return $"they differ at index {index}: {Element(standing.Current)} and {Element(other.Current)}";
                    if (hasLeft != hasRight)
                        return $"they differ in length: {(hasLeft ? Length(left, standing, index) : index.ToString(CultureInfo.InvariantCulture))} and {(hasLeft ? index.ToString(CultureInfo.InvariantCulture) : Length(right, other, index))} elements";
                }
            } finally {
                (standing as IDisposable)?.Dispose();
                (other as IDisposable)?.Dispose();
            }
        }
        return null;
    }

    private static string Element(object value) => Guarded(() => Format(value, 1), "it was shown");

    private static string Length(IEnumerable sequence, IEnumerator standing, int index)
    {
        if (sequence is ICollection counted)
            return counted.Count.ToString(CultureInfo.InvariantCulture);
        // The enumerator has already yielded element number index, so counting starts at index +
        // 1. It stops past 10000, giving "more than 10000" for longer or endless sequences.
        var total = index + 1;
        while (total <= LongestCounted && standing.MoveNext())
            total++;
        return total <= LongestCounted ? total.ToString(CultureInfo.InvariantCulture) : "more than " + LongestCounted;
    }
}
