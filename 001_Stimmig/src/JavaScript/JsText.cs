namespace JavaScript;

using System.Globalization;

/// Naming a number the way Javascript does, which is not how .NET names it.
[JavaScriptInterop.Globals]
public static class JsText
{
    /// String(number): nearest round trip, which is .NET's `R`, written in fixed notation where Javascript does (up to 21 digits
    /// before the point, down to 0.000001 after it) and in exponent notation elsewhere, with a sign on the exponent and no padding.
    /// `double.Epsilon` is 5e-324 to both, and `double.MaxValue` is 1.7976931348623157e+308 in both.
    [JavaScriptInterop.External("String")]
    public static string number(double value)
    {
        if (double.IsNaN(value)) return "NaN";
        // 0 and -0 compare equal, so both print as "0".
        if (value == 0) return "0"; // the sign does not survive 0, nor -0
        if (value < 0) return "-" + number(-value);
        if (double.IsPositiveInfinity(value)) return "Infinity";
        string round_trip = value.ToString("R", CultureInfo.InvariantCulture);
        int exponent_at = round_trip.IndexOf('E');
        string mantissa = exponent_at < 0 ? round_trip : round_trip[..exponent_at];
        int at = mantissa.IndexOf('.');
        // The point's place counts digits before the decimal point, moved by the exponent.
        // "1.5E+300" gives 301, and "1E-06" gives -5.
        int point = (at < 0 ? mantissa.Length : at)
            + (exponent_at < 0 ? 0 : int.Parse(round_trip[(exponent_at + 1)..], CultureInfo.InvariantCulture));
        string digits = mantissa.Replace(".", "");
        int leading = digits.Length - digits.TrimStart('0').Length;
        digits = digits[leading..].TrimEnd('0');
        point -= leading;
        // 1e21 has point 22, so it falls to exponent notation as "1e+21". 100 gives the digits "1"
        // padded to "100".
        if (point > 0 && point <= 21)
            return digits.Length <= point ? digits + new string('0', point - digits.Length) : digits[..point] + "." + digits[point..];
        // -5 prints "0.000001", while 1e-7 (point -6) is written "1e-7".
        if (point > -6 && point <= 0)
            return "0." + new string('0', -point) + digits;
        return $"{digits[..1]}{(digits.Length > 1 ? "." + digits[1..] : "")}e{(point > 0 ? "+" : "-")}{System.Math.Abs(point - 1)}";
    }
}
