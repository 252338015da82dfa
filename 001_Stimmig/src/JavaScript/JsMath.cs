namespace JavaScript;

/// The parts of Math that nova's target API gets wrong or does not have.
///
/// NovaInterop.Math maps `Math.round` straight onto `Math.Round`, whose default rounds half to even, so 2.5 came out as 2 where
/// Javascript says 3.
[JavaScriptInterop.External(nameof(Math))]
public static class JsMath
{
    /// Javascript's rounding: the nearest integer, and where two are equally near, the larger. Which is not what `Math.Round` does
    /// and not what rounding the magnitude and keeping the sign does either (that puts -2.5 at -3).
    public static double round(double value)
    {
        // 2.5 gives floor 2 and 3; -2.5 gives floor -3 and, with a difference of exactly 0.5, -2.
        // NaN and infinities come back as they were, because the comparison with NaN fails.
        double down = System.Math.Floor(value);
        return value - down >= 0.5 ? down + 1 : down;
    }

    /// Math.random: between zero and one.
    public static double random() => System.Random.Shared.NextDouble();

    /// Math.fround: the nearest value a 32-bit float can hold.
    public static double fround(double value) => (float)value;

    /// Math.hypot, over the two operands the page uses.
    public static double hypot(double a, double b) => System.Math.Sqrt(a * a + b * b);

    /// Math.max: the largest of the values, NaN when any is NaN, and -Infinity when there are none.
    public static double max(params double[] values)
    {
        double largest = double.NegativeInfinity;
        foreach (double value in values)
        {
            if (double.IsNaN(value)) return double.NaN;
            if (value > largest) largest = value;
        }
        return largest;
    }
}
