namespace Stimmig;

using System;

/// <summary>
/// A video's length, the way the studio types it and the lesson shows it:
/// minutes and seconds under an hour, the hours too once there is one.
/// </summary>
static class video_length
{
    /// <summary>
    /// The length as text: the hours if any, then minutes and two-digit
    /// seconds, separated by colons. Empty for no length.
    /// </summary>
    public static string shown(double seconds)
    {
        // Zero, negative and NaN all fail this test and give an empty string.
        if (!(seconds > 0)) return "";

        // Rounds to whole seconds first. For example, 3725 gives "1:02:05" and 125 gives "2:05".
        int rounded = (int)Math.Round(seconds);
        int hours = rounded / 3600;
        int minutes = rounded / 60 % 60;
        int secs = rounded % 60;

        return hours > 0
            ? $"{hours}:{pair(minutes)}:{pair(secs)}"
            : $"{minutes}:{pair(secs)}";
    }

    /// <summary>
    /// The value with at least two digits, padded with zeros.
    /// </summary>
    internal static string pair(int value)
    {
        return $"{value}".PadLeft(2, '0');
    }
}
