/*
 * Names the per-day counters and builds one day's tally from a count lookup.
 */
namespace Stimmig;

static class counter_names
{
    public const string hits = "hits";
    public const string windows = "windows";
    public const string mac = "mac";
    public const string player = "player";

    public static string started(string video) => $"started:{video}";

    public static string finished(string video) => $"finished:{video}";

    /// <summary>
    /// Calls count once per fixed counter and twice per video, e.g. "started:intro" and
    /// "finished:intro".
    /// </summary>
    public static counted_day day(string date, Func<string, int> count, IEnumerable<string> videos) => new(
        date, count(hits), count(windows), count(mac), count(player),
        videos.Select(video => new video_count(video, count(started(video)), count(finished(video)))).ToList());
}
