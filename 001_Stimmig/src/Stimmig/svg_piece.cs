namespace Stimmig;

// The vector drawing for one system.
internal static class svg_piece
{
    // One digit after the point, or none when the number is whole, as TypeScript writes a number.
    public static string tenth(double value) { return JavaScript.JsText.number(JavaScript.JsMath.round(value * 10) / 10); }

    // Always one digit after the point, an exact half rounded away from zero.
    public static string one_decimal(double value)
    {
        // The sign is taken off here and put back in front, so negative values round away from
        // zero just as positive ones do.
        double magnitude = System.Math.Abs(value);
        // Twenty times the magnitude, held exactly as a sum and its rounding error, so a value
        // lying exactly on a half rounds up.
        double scaled = magnitude * 16;
        double large = magnitude * 4;
        double total = scaled + large;
        double tail = total - scaled;
        double carried = scaled - (total - tail) + (large - tail);
        double tenths = System.Math.Floor(magnitude * 10);
        // Raises tenths until twenty times the magnitude falls below 2·tenths+1, so tenths ends
        // as ten times the magnitude rounded, with a half going up. For 0.25 the sum is exactly 5,
        // which lifts floor(2.5)=2 to 3 and gives "0.3".
        while (total - (2 * tenths + 1) + carried >= 0)
        {
            tenths += 1;
        }
        // Lowers tenths when it came out one too high. It never goes below zero.
        while (tenths > 0 && total - (2 * tenths - 1) + carried < 0)
        {
            tenths -= 1;
        }
        // A tenths value of 123 splits into 12 and the digit 3, which reads "12.3".
        double whole = System.Math.Floor(tenths / 10);
        return (value < 0 ? "-" : "") + JavaScript.JsText.number(whole) + "." + JavaScript.JsText.number(tenths - whole * 10);
    }

    // Escapes text for SVG, the ampersand first.
    public static string escaped(string text)
    {
        return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
    }

    public static string line(double x1, double y1, double x2, double y2, string kind)
    {
        return "<line class=\"" + kind + "\" x1=\"" + tenth(x1) + "\" y1=\"" + tenth(y1) + "\" x2=\"" + tenth(x2)
            + "\" y2=\"" + tenth(y2) + "\"/>";
    }

    // A music font sign set exactly where the caller asks.
    public static string sign(double x, double y, string character, double size, string kind = "", string attributes = "")
    {
        // The attributes are inserted as given, so they must start with a space. The character is
        // not escaped.
        return "<text class=\"mus" + (kind.Length > 0 ? " " + kind : "") + "\"" + attributes + " x=\"" + tenth(x) + "\" y=\"" + tenth(y)
            + "\" font-size=\"" + tenth(size) + "\">" + character + "</text>";
    }

    public static string label(double x, double y, string text, string kind, int pixels, string anchor = "start")
    {
        return "<text class=\"" + kind + "\" x=\"" + tenth(x) + "\" y=\"" + tenth(y) + "\" font-size=\"" + pixels
            + "\" text-anchor=\"" + anchor + "\">" + escaped(text) + "</text>";
    }

    /// <summary>
    /// Without an expression this is a plain tempo label. Otherwise tempo and expression share one
    /// text, with a space between them only when the tempo is not empty.
    /// </summary>
    public static string words(double x, double y, string tempo, string expression, int pixels)
    {
        if (expression.Length == 0)
        {
            return label(x, y, tempo, "tempo", pixels);
        }
        return "<text class=\"tempo\" x=\"" + tenth(x) + "\" y=\"" + tenth(y) + "\" font-size=\"" + pixels
            + "\" text-anchor=\"start\">" + escaped(tempo) + (tempo.Length > 0 ? " " : "")
            + "<tspan class=\"expression\">" + escaped(expression) + "</tspan></text>";
    }
}
