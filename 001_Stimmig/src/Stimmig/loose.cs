using JavaScript;

namespace Stimmig;

// Text helpers with no music in them.
internal static class loose
{
    // Whitespace and line breaks, including the Unicode space characters
    // and the byte order mark.
    public static bool is_space (char letter)
    {
        int code = (int)letter;
        // Tab, line feed, vertical tab, form feed and carriage return.
        if (code == 9 || code == 10 || code == 11 || code == 12 || code == 13)
        {
            return true;
        }
        // Space, no-break space and Ogham space mark.
        if (code == 32 || code == 160 || code == 5760)
        {
            return true;
        }
        // En quad through hair space.
        if (code >= 8192 && code <= 8202)
        {
            return true;
        }
        // Line and paragraph separators, narrow no-break space, medium mathematical space,
        // ideographic space and the byte order mark.
        return code == 8232 || code == 8233 || code == 8239 || code == 8287 || code == 12288 || code == 65279;
    }

    public static string trimmed (string? text)
    {
        int start = 0;
        // The text must not be null.
        int end = text!.Length;
        while (start < end && loose.is_space(text[start]))
        {
            start++;
        }
        while (end > start && loose.is_space(text[end - 1]))
        {
            end--;
        }
        // Returns the same string when there is nothing to trim.
        return start == 0 && end == text!.Length ? text! : text!.Substring(start, end - start);
    }

    private static bool is_digit (char letter)
    {
        return letter >= '0' && letter <= '9';
    }

    // Null and empty text are zero.  Otherwise a sign, digits with at most
    // one point and an optional exponent, or "Infinity"; anything else is
    // NaN.
    public static double number (string text)
    {
        if (text == null) return 0;
        string trimmed = loose.trimmed(text);
        if (trimmed.Length == 0) return 0;
        // The sign also applies to "Infinity", so "-Infinity" gives negative infinity.
        int position = (trimmed[0] == '+' || trimmed[0] == '-') ? 1 : 0;
        if (trimmed.Substring(position) == "Infinity")
        {
            return trimmed[0] == '-' ? double.NegativeInfinity : double.PositiveInfinity;
        }
        int digits = 0;
        while (position < trimmed.Length && is_digit(trimmed[position]))
        {
            position++;
            digits++;
        }
        if (position < trimmed.Length && trimmed[position] == '.')
        {
            position++;
            while (position < trimmed.Length && is_digit(trimmed[position]))
            {
                position++;
                digits++;
            }
        }
        // Digits may sit on either side of the point, so ".5" and "5." pass, while "." or a lone
        // sign is NaN.
        if (digits == 0) return double.NaN;
        if (position < trimmed.Length && (trimmed[position] == 'e' || trimmed[position] == 'E'))
        {
            position++;
            if (position < trimmed.Length && (trimmed[position] == '+' || trimmed[position] == '-')) position++;
            int exponent = position;
            while (position < trimmed.Length && is_digit(trimmed[position])) position++;
            // "1e" and "1e+" are NaN because the exponent has no digits.
            if (position == exponent) return double.NaN;
        }
        // Trailing characters make the whole text NaN, so "12px" is rejected.
        if (position != trimmed.Length) return double.NaN;
        return JsNumber.parseFloat(trimmed);
    }

    // Neither NaN nor infinite.
    public static bool finite (double value) => !double.IsNaN(value) && value != double.PositiveInfinity && value != double.NegativeInfinity;

    // The value, or the fallback when it is zero or NaN.
    public static double otherwise (double value, double fallback)
    {
        // Infinity is kept; only NaN and zero fall back.
        if (!double.IsNaN(value) && value != 0) return value;
        return fallback;
    }

    // Zero, missing and non-finite values all give the caller's fallback.
    public static int whole (string text, int fallback)
    {
        double number = loose.number(text);
        // The cast truncates toward zero, so "2.7" gives 2 and "0.4" gives 0 rather than the
        // fallback.
        return loose.finite(number) && number != 0 ? (int)number : fallback;
    }

    // The leading integer of a string: leading whitespace is skipped, then
    // an optional sign and the decimal digits up to the first non-digit.
    // No digits give zero.
    public static double leading_whole (string text)
    {
        int position = 0;
        while (position < text.Length && is_space(text[position])) position++;
        // A minus makes the result negative and a plus is skipped; " -12ab" gives -12 and "abc"
        // gives 0.
        bool negative = position < text.Length && text[position] == '-';
        if (position < text.Length && (text[position] == '-' || text[position] == '+')) position++;
        double value = 0;
        while (position < text.Length && is_digit(text[position]))
        {
            // The value is kept as a double, so a long run of digits does not overflow an int.
            value = value * 10 + (text[position] - '0');
            position++;
        }
        return negative ? -value : value;
    }
}
