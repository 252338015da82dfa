using System.Text;

namespace NovaCS;

/// <summary>The failure: Message is what the C# exception says, and the tree is the formula's subexpressions in evaluation order, each with what it was; null on C#, where no formula is there to have read.</summary>
public sealed class AssertionFailedException(SourceLocation location, string condition, string said, IReadOnlyList<AssertionNode> tree = null, string detail = null) : Exception($"{location}: expected {said}{DetailLine(detail)}")
{
    public SourceLocation Location { get; } = location;
    /// <summary>The source text of the condition, as written.</summary>
    public string Condition { get; } = condition;
    public string Detail { get; } = detail;
    internal IReadOnlyList<AssertionNode> Tree { get; } = tree;
    static string DetailLine(string detail)
    {
        if (detail == null) return "";
        var line = new StringBuilder("\n  message: ");
        for (var index = 0; index < detail.Length; index++)
        {
            var character = detail[index];
            // Every line break form, including the Unicode ones, starts a new line, so detail text
            // cannot break the message's layout.
            if (character is '\n' or '\r' or '\u0085' or '\u2028' or '\u2029')
            {
                // A CR directly followed by LF counts as one break.
                if (character == '\r' && index + 1 < detail.Length && detail[index + 1] == '\n') index++;
                // That is 11 spaces, so continued lines start under the first character after
                // "message: ".
                line.Append('\n').Append(' ', "\n  message: ".Length - 1);
            }
            else line.Append(character);
        }
        return line.ToString();
    }
    /// <summary>
    /// Here the text shown after "expected" is the condition's own source.
    /// </summary>
    public AssertionFailedException(string condition, SourceLocation location) : this(location, condition, condition) { }
}
