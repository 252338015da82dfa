/*
 * Builds a choir_checker over a text range and returns its report.
 */
namespace Stimmig;

internal static class choir_check
{
    public static string report(string text, int from = 0, int to = -1)
    {
        choir_checker checker = new choir_checker(text, from, to);
        return checker.report();
    }
}
