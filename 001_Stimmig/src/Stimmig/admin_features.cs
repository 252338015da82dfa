/*
 * Converts admin statistics between parsed JSON values and records, and fetches them from the
 * server. site_statistics reads and writes the keys since, total, days and videos, handing each
 * day to counted_day and each video to counted_video, so both directions use the same key names.
 * statistics_requests sends a GET to the admin statistics path through the inherited ask and
 * parses the reply into site_statistics.
 */
namespace Stimmig;

sealed record counted_video(string id, string title, bool kept)
{
    /// <summary>
    /// The second argument to each json helper is a label naming the field being read, kept with
    /// the value it checks.
    /// </summary>
    public static counted_video from_json(json_value value) => new(
        json.as_text(value.member("id"), "counted_video.id"),
        json.as_text(value.member("title"), "counted_video.title"),
        json.as_flag(value.member("kept"), "counted_video.kept"));

    public json_value to_json() => json.record()
        .set("id", json.text(id))
        .set("title", json.text(title))
        .set("kept", json.flag(kept));
}

sealed record site_statistics(string since, counted_day total, List<counted_day> days, List<counted_video> videos)
{
    public static site_statistics from_json(json_value value) => new(
        json.as_text(value.member("since"), "site_statistics.since"),
        counted_day.from_json(json.as_record(value.member("total"), "site_statistics.total")),
        json.as_list<counted_day>(value.member("days"), "site_statistics.days", item => counted_day.from_json(json.as_record(item, "site_statistics.days"))),
        json.as_list<counted_video>(value.member("videos"), "site_statistics.videos", item => counted_video.from_json(json.as_record(item, "site_statistics.videos"))));

    public json_value to_json() => json.record()
        .set("since", json.text(since))
        .set("total", total.to_json())
        .set("days", json.list<counted_day>(days, item => item.to_json()))
        .set("videos", json.list<counted_video>(videos, item => item.to_json()));
}

sealed class statistics_requests(transport send) : request_sender(send), statistics_api
{
    /// <summary>
    /// The reply must be a JSON record before it is read as site_statistics.
    /// </summary>
    public async System.Threading.Tasks.Task<site_statistics> statistics() => site_statistics.from_json(json.as_record(await ask("GET", "/api/admin/statistics"), "site_statistics"));
}
