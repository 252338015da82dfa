namespace JavaScript;

using System.Globalization;

/// The parts of Number the page definitions use.
[JavaScriptInterop.External("Number")]
public static class JsNumber
{
    /// The number a text begins with, or not a number at all: leading white space is passed over, and what follows is read as far as
    /// it makes a number, so "80a" is 80. A text that does not begin with a number is NaN, and "Infinity" after an optional sign is
    /// the infinity of that sign.
    public static double parseFloat(string text)
    {
        int start = skip_space(text);
        // begins sits before the sign, so the sign is part of the slice that is parsed.
        int begins = start;
        if (start < text.Length && (text[start] is '+' or '-')) start++;
        // The match is case-sensitive; "infinity" finds no digits and is NaN.
        if (string.CompareOrdinal(text, start, "Infinity", 0, 8) == 0)
            return text[begins] == '-' ? double.NegativeInfinity : double.PositiveInfinity;
        // Digits on either side of the point count, so "." alone is NaN and ".5" is 0.5.
        int digits = 0;
        while (start < text.Length && text[start] is >= '0' and <= '9') { start++; digits++; }
        if (start < text.Length && text[start] == '.')
        {
            start++;
            while (start < text.Length && text[start] is >= '0' and <= '9') { start++; digits++; }
        }
        if (digits == 0) return double.NaN;
        // And possibly an exponent, but only when it has its digits: "12e" is 12, with the "e" left over.
        if (start < text.Length && (text[start] == 'e' || text[start] == 'E'))
        {
            // The exponent is taken only when a digit follows its optional sign: "1e+" reads as 1.
            int sign = start + 1;
            if (sign < text.Length && text[sign] is '+' or '-') sign++;
            if (sign < text.Length && text[sign] is >= '0' and <= '9')
            {
                start = sign;
                while (start < text.Length && text[start] is >= '0' and <= '9') start++;
            }
        }
        string number = text[begins..start];
        // "5." becomes "5.0" and ".5" becomes "0.5", so the slice has a digit on each side of its
        // point.
        if (number.EndsWith('.')) number += '0';
        if (number.StartsWith('.') || number.StartsWith("-.") || number.StartsWith("+."))
            number = number.Replace(".", "0.");
        // The invariant culture keeps the point a point on any machine. Too large an exponent,
        // such as "1e999", gives Infinity.
        return double.Parse(number, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    /// parseInt with no radix: the digits a text begins with in base ten, where a text that does not begin with digits is a NaN the
    /// page cannot have, and one too big for an integer is not an integer either.
    public static int parseInt(string text) => parseInt(text, 0);

    /// parseInt with a radix, where 0 means none was given; with none or 16, a leading "0x" is passed over and the text read in
    /// base 16. What would be NaN is a FormatException and what an int cannot hold an OverflowException, both naming the text.
    public static int parseInt(string text, int radix)
    {
        int start = skip_space(text);
        bool negative = false;
        if (start < text.Length && text[start] is '+' or '-')
        {
            negative = text[start] == '-';
            start++;
        }
        // The base is checked before the "0x" prefix is considered.
        if (radix != 0 && (radix < 2 || radix > 36))
            throw new FormatException($"parseInt gives NaN for the base {radix}, which an int cannot be");
        // "0x1f" with no radix gives 31. A radix other than 0 or 16 reads the "x" as a digit or a
        // stop.
        if ((radix == 0 || radix == 16) && start + 1 < text.Length
            && text[start] == '0' && text[start + 1] is 'x' or 'X') { radix = 16; start += 2; }
        if (radix == 0) radix = 10;
        int digits_start = start;
        double value = 0;
        while (start < text.Length)
        {
            // 99 is never below a valid radix, so any non-digit stops the reading.
            int digit = digit_of(text[start]);
            if (digit >= radix) break;
            // Accumulating in a double means a long text cannot wrap around; the range check below
            // catches it instead.
            value = value * radix + digit;
            start++;
        }
        // "", "-" and a bare "0x" all end here.
        if (start == digits_start) throw new FormatException($"parseInt gives NaN for '{text}', which an int cannot be");
        // The sign is applied last, so "-2147483648" fits even though its magnitude does not.
        if (negative) value = -value;
        if (value < int.MinValue || value > int.MaxValue)
            throw new OverflowException($"parseInt gives {JsText.number(value)} for '{text}', which an int cannot hold");
        return (int)value;
    }

    /// A white space character as Javascript counts them, which parseFloat and parseInt pass over before they read.
    private static bool space(char c) =>
        c is ' ' or '\t' or '\n' or '\r' or '\v' or '\f' or '\x0A0' or '\x1680'
        || c is >= '\x2000' and <= '\x200A'
        || c is '\x2028' or '\x2029' or '\x202F' or '\x205F' or '\x3000' or '\xFEFF';

    /// The index of the first character that is not a white space character.
    private static int skip_space(string text)
    {
        int start = 0;
        while (start < text.Length && space(text[start])) start++;
        return start;
    }

    /// The value a base-36 digit character has, or 99 for a character that is none.
    private static int digit_of(char letter) => letter switch
    {
        >= '0' and <= '9' => letter - '0',
        >= 'a' and <= 'z' => letter - 'a' + 10,
        >= 'A' and <= 'Z' => letter - 'A' + 10,
        _ => 99,
    };
}
