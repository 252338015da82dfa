namespace JavaScript;

using System.Globalization;

/// The parts of Date a page uses. A Javascript date is milliseconds since 1970 in UTC, whatever the local time zone;
/// `getTimezoneOffset` below gives the minutes to subtract from UTC to get local time.
[JavaScriptInterop.External("Date")]
public sealed class JsDate
{
    /// <summary>
    /// The moment keeps whatever offset was parsed. getTime subtracts the epoch, so the zone never
    /// changes the milliseconds.
    /// </summary>
    private readonly DateTimeOffset moment;

    /// No time given: now.
    public JsDate() => moment = DateTimeOffset.UtcNow;

    /// A time in milliseconds since 1970 in UTC.
    public JsDate(double milliseconds) => moment = DateTimeOffset.UnixEpoch.AddMilliseconds(milliseconds);

    /// A date as text, read in the invariant culture: a text with a "T" in it that says no zone is local time, and one without a
    /// "T" that says no zone is UTC. A text that is no date is a FormatException.
    public JsDate(string text)
    {
        // A text with no "T" and no zone is read as UTC, while one with a "T" and no zone is read
        // in the machine's zone. Text that is not a date throws FormatException.
        moment = DateTimeOffset.Parse(text, CultureInfo.InvariantCulture,
            text.Contains('T') ? DateTimeStyles.AssumeLocal : DateTimeStyles.AssumeUniversal);
    }

    /// Date.now: milliseconds since 1970, which is what `+new Date()` is.
    public static double now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// Date.parse: the same text the constructor above takes, as milliseconds since 1970.
    public static double parse(string text) => new JsDate(text).getTime();

    /// `+date`: milliseconds since 1970.
    public double getTime() => (moment - DateTimeOffset.UnixEpoch).TotalMilliseconds;

    /// getTimezoneOffset: minutes, in Javascript's sign, for the machine at this moment.
    public int getTimezoneOffset() => -(int)TimeZoneInfo.Local.GetUtcOffset(moment).TotalMinutes;

    /// Not offered outside Javascript: no page says a date or a time in a locale's words here.
    public string toLocaleDateString() => throw JavaScriptInterop.only.in_javascript;

    public string toLocaleTimeString() => throw JavaScriptInterop.only.in_javascript;

    public string toLocaleString() => throw JavaScriptInterop.only.in_javascript;
}
