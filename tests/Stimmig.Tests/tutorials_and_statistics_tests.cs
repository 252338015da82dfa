/*
 * Covers tutorial videos and the site statistics against a running server. Videos are uploaded,
 * described under a version check, given posters, reordered, served as byte ranges and removed,
 * and their files vanish on removal. The refusal cases show that failed calls leave the list
 * unchanged. The statistics test counts page loads, video starts and finishes and downloads over
 * HTTP and reads them back through the admin request. It then stops the server and reads the same
 * counts from its data folder.
 */
using System.Net;
using System.Net.Http.Headers;
using StimmigServer;

namespace Stimmig.Tests;

public class tutorials_and_statistics_tests
{
    [Fact]
    public async Task tutorials_are_uploaded_described_given_posters_ordered_served_in_ranges_and_removed()
    {
        await using var server = await running_server.start();
        using var admin = await server.admin();
        var tutorials = new tutorials_requests(admin);
        // Title spaces are trimmed, and the second upload's empty title falls back to "Video".
        // Each file name is the id plus an extension matching the uploaded bytes.
        var first = await tutorials.upload(" Einsingen ", new sent_file(around.of(tutorial_tests.mp4)));
        var second = await tutorials.upload("", new sent_file(around.of(tutorial_tests.webm)));
        Assert.Equal(("Einsingen", $"{first.id}.mp4", "Video", $"{second.id}.webm"), (first.title, first.file, second.title, second.file));
        // The description is sent with version 1 and comes back at version 2.
        var described = (await tutorials.describe_video(first.id, new tutorial_text("Atmen", "Zuerst", 1))).videos[0];
        Assert.Equal(("Atmen", "Zuerst", 2), (described.title, described.description, described.version));
        var postered = (await tutorials.poster(first.id, "12.34", around.of(tutorial_tests.jpeg))).videos[0];
        // The poster time "12.34" is stored as 12.3 seconds, and adding a poster leaves the
        // version at 2.
        Assert.Equal((12.3, 2), (postered.seconds, postered.version));
        Assert.Equal([second.id, first.id], (await tutorials.order_videos(new tutorial_order([second.id, first.id]))).videos.Select(video => video.id));
        // A transport without a sign-in can still list the videos.
        Assert.Equal(2, (await new tutorials_requests(new http_transport(server.address)).tutorials()).videos.Count);

        // The range 4–7 covers four bytes, which in an MP4 file are the type of its first box,
        // "ftyp".
        var part = new HttpRequestMessage(HttpMethod.Get, "/tutorials/" + first.file) { Headers = { Range = new RangeHeaderValue(4, 7) } };
        var answer = await server.client.SendAsync(part);
        Assert.Equal((HttpStatusCode.PartialContent, "video/mp4"), (answer.StatusCode, answer.Content.Headers.ContentType!.MediaType));
        Assert.Equal("ftyp"u8.ToArray(), await answer.Content.ReadAsByteArrayAsync());
        // HEAD returns the poster's headers, with a length equal to the uploaded JPEG.
        var head = await server.client.SendAsync(new HttpRequestMessage(HttpMethod.Head, "/tutorials/" + postered.poster));
        Assert.Equal(("image/jpeg", tutorial_tests.jpeg.Length), (head.Content.Headers.ContentType!.MediaType, (int)head.Content.Headers.ContentLength!));

        Assert.Equal([second.id], (await tutorials.remove_video(first.id)).videos.Select(video => video.id));
        Assert.Equal(HttpStatusCode.NotFound, (await server.client.GetAsync("/tutorials/" + first.file)).StatusCode);
        // Removal deletes the poster as well as the video file.
        Assert.Equal(HttpStatusCode.NotFound, (await server.client.GetAsync("/tutorials/" + postered.poster)).StatusCode);
    }

    [Fact]
    public async Task tutorials_are_refused_to_nobody_for_other_bytes_a_changed_version_unknown_ids_and_a_wrong_order()
    {
        await using var server = await running_server.start();
        using var admin = await server.admin();
        using var nobody = new http_transport(server.address);
        var tutorials = new tutorials_requests(admin);
        Assert.Equal(401, await running_server.refused(() => new tutorials_requests(nobody).upload("x", new sent_file(around.of(tutorial_tests.mp4)))));
        Assert.Equal(400, await running_server.refused(() => tutorials.upload("x", new sent_file(around.of(new byte[64])))));
        var video = await tutorials.upload("x", new sent_file(around.of(tutorial_tests.mp4)));
        await tutorials.describe_video(video.id, new tutorial_text("y", null, 1));
        // Version 1 is now stale, so the server answers 409 and puts the current video, at version
        // 2, in the failure's current field.
        var stale = await Assert.ThrowsAsync<request_failed>(() => tutorials.describe_video(video.id, new tutorial_text("z", null, 1)));
        Assert.Equal((409, 2), (stale.status, tutorial_video.from_json(stale.current).version));
        Assert.Equal(404, await running_server.refused(() => tutorials.describe_video("0123456789abcdef", new tutorial_text("z", null, 1))));
        Assert.Equal(400, await running_server.refused(() => tutorials.poster(video.id, "1", around.of(tutorial_tests.mp4))));
        // A valid JPEG padded by one MiB is expected to be refused as too large.
        Assert.Equal(413, await running_server.refused(() => tutorials.poster(video.id, "1", around.of([.. tutorial_tests.jpeg, .. new byte[1 << 20]]))));
        Assert.Equal(400, await running_server.refused(() => tutorials.order_videos(new tutorial_order([video.id, video.id]))));
        Assert.Equal(404, await running_server.refused(() => tutorials.remove_video("0123456789abcdef")));
        // Only the one upload that passed remains; none of the refused calls added or removed a
        // video.
        Assert.Single((await tutorials.tutorials()).videos);
    }

    [Fact]
    public async Task page_loads_video_starts_and_ends_and_downloads_are_counted_reported_for_thirty_days_and_kept_over_a_restart()
    {
        await using var server = await running_server.start();
        using var admin = await server.admin();
        var video = await new tutorials_requests(admin).upload("Atmen", new sent_file(around.of(tutorial_tests.mp4)));
        Directory.CreateDirectory(Path.Combine(server.data, "web", "downloads"));
        File.WriteAllBytes(Path.Combine(server.data, "web", "downloads", "Stimmig.exe"), new byte[1000]);
        // Posts a body of the given count of zero bytes and returns just the status code.
        async Task<HttpStatusCode> post(string path, int bytes = 0) =>
            (await server.client.PostAsync(path, new ByteArrayContent(new byte[bytes]))).StatusCode;

        Assert.Equal(HttpStatusCode.NoContent, await post("/api/stats/hit"));
        // A 65-byte body is refused and, as the totals below show, is not counted.
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, await post("/api/stats/hit", 65));
        Assert.Equal(HttpStatusCode.NoContent, await post($"/api/stats/video/{video.id}/started"));
        Assert.Equal(HttpStatusCode.NoContent, await post($"/api/stats/video/{video.id}/finished"));
        // An event other than started or finished gets 404, as does an unknown video id.
        Assert.Equal(HttpStatusCode.NotFound, await post($"/api/stats/video/{video.id}/paused"));
        Assert.Equal(HttpStatusCode.NotFound, await post("/api/stats/video/0123456789abcdef/started"));
        Assert.Equal(HttpStatusCode.OK, (await server.client.GetAsync("/downloads/Stimmig.exe")).StatusCode);
        var resumed = new HttpRequestMessage(HttpMethod.Get, "/downloads/Stimmig.exe") { Headers = { Range = new RangeHeaderValue(500, null) } };
        // The resumed range request succeeds but adds no second Windows download to the totals.
        Assert.Equal(HttpStatusCode.PartialContent, (await server.client.SendAsync(resumed)).StatusCode);
        var former = await server.client.GetAsync("/downloads/Stimmig-Mac.zip");
        // The Mac file answers 410 Gone with the text in counting.gone and is not counted as a Mac
        // download.
        Assert.Equal((HttpStatusCode.Gone, counting.gone), (former.StatusCode, await former.Content.ReadAsStringAsync()));

        Assert.Equal(401, await running_server.refused(() => new statistics_requests(new http_transport(server.address)).statistics()));
        var counted = await new statistics_requests(admin).statistics();
        Assert.Equal((1, 1, 0), (counted.total.hits, counted.total.windows, counted.total.mac));
        Assert.Equal(new video_count(video.id, 1, 1), counted.total.videos.Single());
        // The report spans 30 days, and the last of them carries the date given in since.
        Assert.Equal((30, counted.since), (counted.days.Count, counted.days[^1].date));
        Assert.Equal(1, counted.days[^1].hits);

        // The app is stopped first, so the counts checked next must have been written to the data
        // folder.
        await server.app.StopAsync();
        var kept = new site_counts(server.data).statistics([]);
        Assert.Equal((1, 1), (kept.total.hits, kept.total.windows));
        // The kept entry carries the video's title, although statistics was given an empty list.
        Assert.Equal(new counted_video(video.id, "Atmen", false), kept.videos.Single());
    }
}
