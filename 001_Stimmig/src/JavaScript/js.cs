using System.Text;
using System.Text.RegularExpressions;
using JavaScriptInterop;

namespace JavaScript;

/// A found match — js's first, always-present element; its capture groups follow, and nil marks an
/// optional deeper one that didn't take.
[External]
public sealed class RegExpMatch
{
    readonly Match found;

    internal RegExpMatch(Match found) => this.found = found;

    /// Where the match sits in the searched text.
    public int index => found.Index;

    /// The number of groups — the match itself and its captures, `arguments.length`.
    public int length => found.Groups.Count;

    /// A group by its js number, 0 being the whole match; nil when the group lies beyond the pattern's or didn't take.
    public string? this[int group] =>
        group < found.Groups.Count && found.Groups[group] is { Success: true } part
            ? part.Value
            : null;
}

/// js's String.prototype.replace, match, split and search, which alone accept a js pattern — a
/// RegExp brings its own pattern, so they stand here as its own methods rather than pretend to be on
/// string. .cs's String.Replace and string.Split remain for the literals ported .cs already has too.
[External]
public static class RegExpText
{
    /// js's replace with a pattern: the substitution as straight .cs models it — `$&` and `$`` and
    /// `$'` the match and its before and after, `$1` to `$99` and `$<name>` its groups, `$$` a
    /// literal dollar; a reference that names nothing inserts only its own characters.
    public static string replace(this string text, RegExp pattern, string with) =>
        replaced(text, pattern, (found, position) => substitution(with, found, text, position, pattern.group_names));

    /// The same, its substitution computed from the matched text by a function.
    public static string replace(this string text, RegExp pattern, Func<string, string> with) =>
        replaced(text, pattern, (found, _) => with(found[0]!));

    /// js's match: the whole match with its capture groups, or nil when nothing in the text fits. A
    /// pattern that isn't global gives that one match, js's RegExpBuiltinExec, lastIndex untouched;
    /// one that is, every match with no groups at all.
    public static string[]? match(this string text, RegExp pattern)
    {
        if (!pattern.global)
        {
            var first = pattern.exec(text);
            // A non-global pattern gives the whole match at index 0, then every capture group in
            // order.
            return first is null ? null : Enumerable.Range(0, first.length).Select(group => first[group]!).ToArray();
        }
        var found = all_of(text, pattern);
        // A global pattern keeps only each whole match. No match gives nil, never an empty array.
        return found.Count is 0 ? null : found.Select(one => one[0]!).ToArray();
    }

    /// js's split with a pattern: the pieces between matches in order, the pattern's capture groups
    /// spliced in between, and when the pattern can match nothing at all — the empty one — the
    /// individual characters too.
    public static string[] split(this string text, RegExp pattern) => split(text, pattern, -1);

    /// The same, the number of pieces within limit — js's ToUint32: zero nothing at all, a negative
    /// limit no limit.
    public static string[] split(this string text, RegExp pattern, int limit)
    {
        // The cast is js's ToUint32: -1 becomes 4294967295, so the default overload splits without
        // a limit.
        var most = (uint)limit;
        if (most is 0)
        {
            return [];
        }
        if (text.Length is 0)
        {
            // For empty text, a pattern that matches it yields no pieces, and any other pattern
            // yields the one empty string.
            return pattern.compiled.Match(text).Success ? [] : [text];
        }
        var pieces = new List<string>();
        var cut = 0;
        var at = 0;
        while (at < text.Length)
        {
            var found = pattern.compiled.Match(text, at);
            // A match starting at the text's end never cuts, so the trailing piece is added after
            // the loop.
            if (!found.Success || found.Index >= text.Length)
            {
                break;
            }
            at = found.Index;
            var after = found.Index + found.Length;
            if (after == cut)
            {
                // An empty match at the last cut can't split, so the text steps on.
                at++;
                continue;
            }
            pieces.Add(text[cut..at]);
            // The limit is checked after every piece and every group, so the result never holds
            // more than limit entries.
            if (pieces.Count == most)
            {
                return pieces.ToArray();
            }
            cut = after;
            for (var group = 1; group < found.Groups.Count; group++)
            {
                // A group that didn't take is spliced in as null, js's undefined, so later pieces
                // keep their positions.
                pieces.Add(found.Groups[group].Success ? found.Groups[group].Value : null!);
                if (pieces.Count == most)
                {
                    return pieces.ToArray();
                }
            }
            // The next search starts at the match's end. After an empty match that end is its own
            // index, so the next pass reaches the last-cut check and steps on.
            at = cut;
        }
        // The rest after the last cut always follows, empty when a match ended the text: splitting
        // "a," on a comma gives "a" and "".
        pieces.Add(text[cut..]);
        return pieces.ToArray();
    }

    /// js's search: the index of the first match, or -1 — lastIndex left where it stood.
    public static int search(this string text, RegExp pattern)
    {
        var held = pattern.lastIndex;
        // The search always covers the whole text, whatever an earlier global exec left behind. It
        // is restored after, so the caller's lastIndex is unchanged.
        pattern.lastIndex = 0;
        var found = pattern.exec(text);
        pattern.lastIndex = held;
        return found is null ? -1 : found.index;
    }

    /// Every match in js's terms, lastIndex driving the scan from its start.
    static List<RegExpMatch> all_of(string text, RegExp pattern)
    {
        // The scan always starts at the text's start, whatever lastIndex held before.
        pattern.lastIndex = 0;
        var found = new List<RegExpMatch>();
        for (var one = pattern.exec(text); one is not null; one = pattern.exec(text))
        {
            found.Add(one);
            if (one[0] == "")
            {
                // Pushing lastIndex one further keeps the loop from finding the same empty match
                // again and never ending.
                pattern.lastIndex = RegExp.length_of(pattern.lastIndex) + 1;
            }
        }
        return found;
    }

    /// js's RegExpBuiltinExec one match at a time, pieces stitched between.
    static string replaced(string text, RegExp pattern, Func<RegExpMatch, int, string> replacement)
    {
        // A global pattern replaces every match, otherwise only the first. No match leaves the
        // text as it is.
        var found = pattern.global ? all_of(text, pattern) : pattern.exec(text) is { } once ? [once] : [];
        var result = new StringBuilder();
        var cut = 0;
        foreach (var one in found)
        {
            var position = Math.Clamp(one.index, 0, text.Length);
            var chosen = replacement(one, position);
            // A match starting inside text already replaced is skipped, so output pieces are never
            // repeated or reordered.
            if (position >= cut)
            {
                result.Append(text, cut, position - cut).Append(chosen);
                cut = position + one[0]!.Length;
            }
        }
        // Text after the last match is copied through unchanged.
        return cut < text.Length ? result.Append(text, cut, text.Length - cut).ToString() : result.ToString();
    }

    /// js's GetSubstitution over `$` in its with-literally replacement text.
    static string substitution(string with, RegExpMatch found, string text, int position, IReadOnlyDictionary<string, int>? names)
    {
        var matched = found[0]!;
        // This counts the capture groups only, not the whole match.
        var groups = found.length - 1;
        var inserted = new StringBuilder();
        for (var at = 0; at < with.Length; at++)
        {
            var mark = with[at];
            // Any other character, or a '$' as the last character, passes through literally.
            if (mark != '$' || at + 1 >= with.Length)
            {
                inserted.Append(mark);
                continue;
            }
            var next = with[at + 1];
            switch (next)
            {
                case '$':
                    inserted.Append('$');
                    at++;
                    break;
                case '&':
                    inserted.Append(matched);
                    at++;
                    break;
                case '`':
                    inserted.Append(text, 0, position);
                    at++;
                    break;
                case '\'':
                    var after = position + matched.Length;
                    // A match that runs to the end leaves nothing to insert for $'.
                    if (after < text.Length)
                    {
                        inserted.Append(text, after, text.Length - after);
                    }
                    at++;
                    break;
                case >= '0' and <= '9':
                    // JavaScript takes a second digit only when the two make a group there is.
                    var digits = at + 2 < with.Length && with[at + 2] is >= '0' and <= '9' ? 2 : 1;
                    var number = digits is 2 ? ((next - '0') * 10) + (with[at + 2] - '0') : next - '0';
                    // With three groups, "$12" is group 1 followed by a literal '2'. With twelve
                    // groups it is group 12.
                    if (number > groups && digits is 2)
                    {
                        digits = 1;
                        number = next - '0';
                    }
                    // $0 and numbers past the last group aren't references, so they stay as
                    // written. A group that didn't take inserts nothing.
                    if (number is >= 1 && number <= groups)
                    {
                        inserted.Append(found[number] ?? "");
                    }
                    else
                    {
                        inserted.Append(with, at, 1 + digits);
                    }
                    at += digits;
                    break;
                // Without named groups, "$<" falls to the default and stays literal.
                case '<' when names is not null:
                    var close = with.IndexOf('>', at + 2);
                    // With no closing '>', "$<" is written literally and the rest is read on as
                    // ordinary text.
                    if (close < 0)
                    {
                        inserted.Append("$<");
                        at++;
                    }
                    else
                    {
                        if (names.TryGetValue(with[(at + 2)..close], out var named))
                        {
                            inserted.Append(found[named] ?? "");
                        }
                        // The whole "$<name>" is consumed, and the loop's increment steps past the
                        // '>'.
                        at = close;
                    }
                    break;
                default:
                    // Only the '$' is written here. The character after it is handled on the next
                    // pass.
                    inserted.Append('$');
                    break;
            }
        }
        return inserted.ToString();
    }
}
