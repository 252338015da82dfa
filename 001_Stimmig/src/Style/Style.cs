using System;
using System.Collections.Generic;
using System.Linq;

namespace Style;

// The things that stand in a stylesheet: colours, lengths and the values of
// properties are in Style/Value.cs and Style/Value_forms.cs; the rules and the
// sheet itself are in Style/Rule.cs.
// Nothing here is HTML and nothing here is a page: a colour or a measure
// cannot carry text in it, and a keyword is checked letter by letter, so
// there is no passage a page could be smuggled through.

// What a stylesheet makes wrong, and says.
public sealed class style_error : Exception
{
    public style_error(string message) : base(message) { }
}

// What turns the values of a sheet into text: how a number is written and
// which text is left out as one that could end the text it stands in early.
static class css_text
{
    // The name a property or a keyword is written with: letters, digits,
    // hyphen and underscore, not starting with a digit.
    public static string name(string text, string what)
    {
        var ok = text.Length > 0;
        for (var i = 0; i < text.Length && ok; i++)
        {
            var character = text[i];
            ok = character is >= 'a' and <= 'z' || character is >= 'A' and <= 'Z' ||
                 character is '_' or '-' ||
                 (character is >= '0' and <= '9' && i > 0);
        }
        if (!ok)
            throw new style_error($"'{text}' is no {what}: it is letters, digits, '-' and '_'");
        return text;
    }

    // The units a stylesheet reads by name: absolute lengths in inches,
    // centimetres and points, screen lengths, relative lengths, times and
    // angles. What is not among them is written as verbatim text.
    public static readonly string[] units =
    {
        "px", "rem", "em", "%", "vw", "vh", "vmin", "vmax", "dvh", "dvw", "svh", "lvh",
        "ch", "ex", "pt", "pc", "cm", "mm", "in", "fr", "s", "ms", "deg", "turn", "rad",
    };

    // A number written the way CSS takes it: without a point when it is a
    // whole number, and never with an exponent.
    public static string number(double value)
    {
        // Thousandths, rounded half up, held in an int. finite keeps a number within a million,
        // and a million thousandths is 10^9, below the int limit. 1.5 becomes 1500, written as
        // 1.5.
        var thousandths = (int) Math.Floor(Math.Abs(value) * 1000 + 0.5);
        if (thousandths == 0)
            return "0";

        var whole = thousandths / 1000;
        var decimals = thousandths % 1000;
        var digits = decimals.ToString("D3");
        while (digits.EndsWith("0", StringComparison.Ordinal))
            digits = digits[..^1];
        var fraction = decimals == 0 ? "" : "." + digits;
        // A whole part of 0 is left out: 0.25 is written .25 and -0.5 is -.5. Anything under half
        // a thousandth is written 0, with no sign.
        return (value < 0 ? "-" : "") + (whole == 0 && decimals != 0 ? "" : $"{whole}") + fraction;
    }

    // Whether a number may go into a sheet: a finite one of at most a
    // million either way, so that the print of it comes to nothing strange.
    public static double finite(double value, string what)
    {
        // NaN is not finite, so it is refused here too.
        if (!double.IsFinite(value) || Math.Abs(value) > 1e6)
            throw new style_error($"{what} is a number of at most a million, and this one is none");
        return value;
    }

    // A share of a colour: a number from 0 to 100, anything else means
    // nothing a rendering shows.
    public static double percent(double value, string what)
    {
        if (!(value >= 0 && value <= 100))
            throw new style_error($"{what} is a percentage, from 0 to 100");
        return value;
    }

    // Text that may stand in a sheet as it is, because nothing in it could
    // end a declaration or a stylesheet: no control characters, braces,
    // semicolons, '<', backslashes or comments, and every quote and bracket
    // closed.
    public static string checked_text(string text, string what)
    {
        if (text.Trim().Length == 0)
            throw new style_error($"{what} is empty");
        var brackets = new List<string>();
        var quote = "";
        for (var i = 0; i < text.Length; i++)
        {
            var character = text[i].ToString();
            var code = text[i];
            // These are refused inside a quote as well.
            if (code < 32 || code == 127 || character is "{" or "}" or ";" or "<" or "\\")
                throw new style_error($"{what} has '{(code < 32 ? "a control character" : character)}', which would end what it stands in: {text}");
            // Checked before the quotes are, so a comment is refused even inside quoted text.
            if (character == "/" && i + 1 < text.Length && text[i + 1] == '*' ||
                character == "*" && i + 1 < text.Length && text[i + 1] == '/')
                throw new style_error($"{what} has a comment in it: {text}");
            // Inside a quote brackets are not counted, so `")"` stands.
            if (quote != "")
            {
                if (character == quote)
                    quote = "";
            }
            else if (character is "\"" or "'")
                quote = character;
            else if (character == "(")
                brackets.Add(")");
            else if (character == "[")
                brackets.Add("]");
            else if (character is ")" or "]")
            {
                // `(]` is refused, because each bracket must close the last one opened.
                if (brackets.Count == 0 || brackets[^1] != character)
                    throw new style_error($"{what} closes a bracket it did not open: {text}");
                brackets.RemoveAt(brackets.Count - 1);
            }
        }
        if (quote != "" || brackets.Count > 0)
            throw new style_error($"{what} leaves a quote or a bracket open: {text}");
        return text;
    }
}
