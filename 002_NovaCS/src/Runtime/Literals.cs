/*
 * Renders a string or character as a quoted C#-style literal for messages. Quoted escapes
 * backslashes, common control characters and the chosen quote, so a double quote is escaped only
 * by Text and an apostrophe only by Character.
 */
using System.Globalization;
using System.Text;

namespace NovaCS.Runtime;

public static class Literals
{
    public static string Text(string text) =>
        Quoted(text, '"');

    public static string Character(char character) =>
        Quoted(character.ToString(), '\'');

    private static string Quoted(string text, char quote)
    {
        var result = new StringBuilder().Append(quote);
        for (var index = 0; index < text.Length; index++) {
            var character = text[index];
            var escape = character switch
            {
                '\\' => "\\\\",
                '\0' => "\\0",
                '\a' => "\\a",
                '\b' => "\\b",
                '\f' => "\\f",
                '\n' => "\\n",
                '\r' => "\\r",
                '\t' => "\\t",
                '\v' => "\\v",
                _ when character == quote => "\\" + quote,
                _ => null,
            };
            var pair = char.IsHighSurrogate(character) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]) ||
                char.IsLowSurrogate(character) && index > 0 && char.IsHighSurrogate(text[index - 1]);
            if (escape == null && !pair && NeedsEscape(character))
                escape = $"\\u{(int) character:x4}";
            result.Append(escape ?? character.ToString());
        }
        return result.Append(quote).ToString();
    }

    private static bool NeedsEscape(char character)
    {
        var category = char.GetUnicodeCategory(character);
        // Line and paragraph separators, other control characters, surrogates and unassigned code
        // points get the four-digit lowercase hex escape.
        return category is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator or UnicodeCategory.Control or UnicodeCategory.Surrogate or UnicodeCategory.OtherNotAssigned;
    }
}
