/*
 * Checks that the server hands out a web folder, given either as a directory or as a zip archive,
 * including its index page, the learning edition under /lernen/ and a 404 for absent files. A
 * shared helper asserts the security headers on each answer, and expects a looser media and image
 * policy only for the learning edition.
 */
using System.IO.Compression;
using System.Net;

namespace Stimmig.Tests;

public class static_files_tests
{
    /// <summary>
    /// Requires exactly one Content-Security-Policy value with a fixed start and end. The blob:
    /// media source and the blob:/data: image sources must appear when learning is true and be
    /// absent otherwise, so a normal page that carried them would also fail.
    /// </summary>
    static void shielded(HttpResponseMessage answer, bool learning)
    {
        var policy = answer.Headers.GetValues("Content-Security-Policy").Single();
        Assert.StartsWith("default-src 'self'; ", policy);
        Assert.EndsWith("frame-ancestors 'none'; form-action 'self'", policy);
        Assert.Equal(learning, policy.Contains("media-src 'self' blob:; img-src 'self' blob: data:"));
        Assert.Equal("nosniff", answer.Headers.GetValues("X-Content-Type-Options").Single());
        Assert.Equal("no-referrer", answer.Headers.GetValues("Referrer-Policy").Single());
    }

    [Fact]
    public async Task the_web_folder_is_served_with_its_index_page_and_learning_edition_and_every_answer_carries_the_security_headers()
    {
        using var web = new around.web_folder();
        File.WriteAllText(Path.Combine(web.path, "app.js"), "let x;");
        await using var server = await running_server.start(web: web.path);
        var index = await server.client.GetAsync("/");
        // The index page must come back as HTML with no-cache, so browsers revalidate it on every
        // load.
        Assert.Equal(("Seite", "text/html", "no-cache"), (await index.Content.ReadAsStringAsync(),
            index.Content.Headers.ContentType!.MediaType, index.Headers.CacheControl!.ToString()));
        shielded(index, false);
        var script = await server.client.GetAsync("/app.js");
        Assert.Equal("text/javascript", script.Content.Headers.ContentType!.MediaType);
        var learning = await server.client.GetAsync("/lernen/");
        Assert.Equal("Lernen", await learning.Content.ReadAsStringAsync());
        shielded(learning, true);
        var missing = await server.client.GetAsync("/nichtda.html");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        // The headers are expected on a 404 and on an API answer too, not just on served files.
        shielded(missing, false);
        shielded(await server.client.GetAsync("/api/health"), false);
    }

    [Fact]
    public async Task a_zipped_web_folder_is_served_from_memory_with_its_learning_edition()
    {
        var zipped = Path.Combine(Path.GetTempPath(), $"stimmig_{Guid.NewGuid():N}.zip");
        using (var zip = ZipFile.Open(zipped, ZipArchiveMode.Create))
        {
            using (var entry = new StreamWriter(zip.CreateEntry("index.html").Open())) entry.Write("Seite");
            using (var entry = new StreamWriter(zip.CreateEntry("lernen/index.html").Open())) entry.Write("Lernen");
        }
        await using var server = await running_server.start(web: zipped);
        Assert.Equal("Seite", await server.client.GetStringAsync("/"));
        Assert.Equal("Lernen", await server.client.GetStringAsync("/lernen/"));
        Assert.Equal(HttpStatusCode.NotFound, (await server.client.GetAsync("/nichtda.html")).StatusCode);
        File.Delete(zipped);
    }
}
