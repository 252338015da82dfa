using System.Text.RegularExpressions;
using JavaScriptInterop;

namespace JavaScript;

/// js's RegExp: a pattern with its flags ("i" ignores case, "g" is global, "m" multiline, "s" dot-all),
/// and the lastIndex that a global pattern's exec moves on from match to match.
[External]
public sealed class RegExp
{
    /// The pattern as .NET runs it.
    internal readonly Regex compiled;

    /// Whether the pattern was made with "g": exec starts at lastIndex and moves it on.
    public readonly bool global;

    /// Where a global pattern's next exec starts; reset to zero when a search finds nothing.
    public int lastIndex;

    /// Group numbers by name, or null for a pattern without named groups.
    internal readonly IReadOnlyDictionary<string, int>? group_names;

    public RegExp(string pattern, string flags = "")
    {
        var options = RegexOptions.CultureInvariant;
        foreach (var flag in flags)
        {
            options |= flag switch
            {
                'i' => RegexOptions.IgnoreCase,
                'm' => RegexOptions.Multiline,
                's' => RegexOptions.Singleline,
                'g' or 'u' or 'y' or 'd' => RegexOptions.None,
                _ => throw new ArgumentException($"Invalid flags supplied to RegExp constructor '{flags}'"),
            };
        }
        global = flags.Contains('g');
        compiled = new Regex(pattern, options);
        var named = compiled.GetGroupNames().Where(name => !int.TryParse(name, out _)).ToDictionary(name => name, compiled.GroupNumberFromName);
        group_names = named.Count == 0 ? null : named;
    }

    /// js's ToLength: a position below zero counts as zero.
    internal static int length_of(int position) => Math.Max(position, 0);

    /// js's RegExpBuiltinExec: the next match, or null. A global pattern searches from lastIndex and
    /// leaves it after the match, or at zero when there is none; any other searches the whole text
    /// and leaves lastIndex alone.
    public RegExpMatch? exec(string text)
    {
        var from = global ? length_of(lastIndex) : 0;
        if (from > text.Length)
        {
            lastIndex = 0;
            return null;
        }
        var found = compiled.Match(text, from);
        if (!found.Success)
        {
            if (global) lastIndex = 0;
            return null;
        }
        if (global) lastIndex = found.Index + found.Length;
        return new RegExpMatch(found);
    }

    /// Whether the text holds a match, moving lastIndex as exec does.
    public bool test(string text) => exec(text) is not null;
}
