/*
 * Checks two administration settings: the choir's colours and image, which reach the public theme
 * stylesheet, and the player host, a second host name under which the server serves the learning
 * edition. Each test signs an administration transport in, changes a setting through the typed
 * requests, and then checks with the raw client what the server answers, including ETags, host
 * handling and status codes.
 */
using System.Net;

namespace Stimmig.Tests;

public class appearance_and_player_tests
{
    /// <summary>
    /// The bytes both picture tests upload. The first test expects exactly these back, labelled
    /// image/png.
    /// </summary>
    static readonly byte[] png = [137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13];

    [Fact]
    public async Task the_choirs_colours_and_image_are_set_shown_in_theme_css_with_its_tag_and_taken_away()
    {
        await using var server = await running_server.start();
        using var admin = await server.admin();
        var looks = new appearance_requests(admin);
        // Fetched before any change, so its ETag can be compared once the colours and image are
        // set, and again once they are taken away.
        var plain = await server.client.GetAsync("/theme.css");
        var light = new look_colours("#ffffff", "#000000", "#1b6670");
        Assert.Equal(light, (await looks.colour(new appearance_colours(light, null))).light);
        var image = (await looks.picture(around.of(png))).image!;
        Assert.Equal(image, (await looks.appearance()).image);

        var sheet = await server.client.GetAsync("/theme.css");
        var css = await sheet.Content.ReadAsStringAsync();
        Assert.Contains("--bg: #ffffff;", css);
        Assert.Contains($"--choir-image: url(\"{image}\");", css);
        // A changed sheet gets a new ETag, and sending that tag back in If-None-Match is answered
        // 304.
        Assert.NotEqual(plain.Headers.ETag, sheet.Headers.ETag);
        var again = new HttpRequestMessage(HttpMethod.Get, "/theme.css") { Headers = { { "If-None-Match", sheet.Headers.ETag!.Tag } } };
        Assert.Equal(HttpStatusCode.NotModified, (await server.client.SendAsync(again)).StatusCode);
        var picture = await server.client.GetAsync("/" + image);
        Assert.Equal("image/png", picture.Content.Headers.ContentType!.MediaType);
        Assert.Equal(png, await picture.Content.ReadAsByteArrayAsync());

        Assert.Null((await looks.unpicture()).image);
        Assert.Equal(HttpStatusCode.NotFound, (await server.client.GetAsync("/" + image)).StatusCode);
        Assert.Null((await looks.colour(new appearance_colours(null, null))).light);
        // With colours and image both removed, the ETag matches the untouched sheet's again.
        Assert.Equal(plain.Headers.ETag, (await server.client.GetAsync("/theme.css")).Headers.ETag);
    }

    [Fact]
    public async Task the_appearance_is_refused_to_nobody_and_for_unreadable_colours_and_images_of_another_kind_or_too_large()
    {
        await using var server = await running_server.start();
        using var admin = await server.admin();
        using var nobody = new http_transport(server.address);
        var looks = new appearance_requests(admin);
        Assert.Equal(401, await running_server.refused(() => new appearance_requests(nobody).picture(around.of(png))));
        // Colours that parse can still be refused: this light set is answered 400, as is a dark
        // set that uses a colour word instead of a hex value.
        Assert.Equal(400, await running_server.refused(() => looks.colour(new appearance_colours(new look_colours("#ffffff", "#eeeeee", "#1b6670"), null))));
        Assert.Equal(400, await running_server.refused(() => looks.colour(new appearance_colours(null, new look_colours("schwarz", "#ffffff", "#72d3d8")))));
        Assert.Equal(400, await running_server.refused(() => looks.picture(around.of("GIF89a"u8.ToArray()))));
        // Bytes of another image kind give 400. The accepted bytes followed by 2 MiB of zeros give
        // 413.
        Assert.Equal(413, await running_server.refused(() => looks.picture(around.of([.. png, .. new byte[2 * 1024 * 1024]]))));
        Assert.Equal((null, null, null), (await looks.appearance()) is var now ? (now.light, now.dark, now.image) : default);
    }

    [Fact]
    public async Task the_public_player_is_set_answers_its_certificate_serves_only_the_learning_files_on_its_host_and_is_removed()
    {
        using var web = new around.web_folder();
        await using var server = await running_server.start(web: web.path);
        using var admin = await server.admin();
        var players = new player_requests(admin);
        Assert.Equal(("", ""), (await players.player()) is var none ? (none.host, none.link) : default);
        // Blanks, capitals and the trailing dot are removed from the host, and the link becomes
        // its https address. The certificate check matches the host without regard to case and
        // answers 404 for any other domain.
        var set = await players.set_player(new player_setting(" Player.Example.CH. "));
        Assert.Equal(("player.example.ch", "https://player.example.ch/", false), (set.host, set.link, set.desktop));
        Assert.Equal(HttpStatusCode.OK, (await server.client.GetAsync("/api/player/certificate?domain=PLAYER.example.ch")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await server.client.GetAsync("/api/player/certificate?domain=other.example.ch")).StatusCode);

        async Task<HttpResponseMessage> on_player(string path) =>
            await server.client.SendAsync(new HttpRequestMessage(HttpMethod.Get, path) { Headers = { Host = "player.example.ch" } });
        // On the player host the root serves the learning index, with a policy that lets media
        // come from blob addresses. The index's own path and the API are 404 there, while the
        // site's own host still serves its page.
        var page = await on_player("/");
        Assert.Equal("Lernen", await page.Content.ReadAsStringAsync());
        Assert.Contains("media-src 'self' blob:", page.Headers.GetValues("Content-Security-Policy").Single());
        Assert.Equal(HttpStatusCode.NotFound, (await on_player("/lernen/index.html")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await on_player("/api/player")).StatusCode);
        Assert.Equal("Seite", await server.client.GetStringAsync("/"));

        // An empty host removes the player: the certificate check turns 404, and the player name
        // gets the ordinary site.
        Assert.Equal("", (await players.set_player(new player_setting(""))).host);
        Assert.Equal(HttpStatusCode.NotFound, (await server.client.GetAsync("/api/player/certificate?domain=player.example.ch")).StatusCode);
        Assert.Equal("Seite", await (await on_player("/")).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task the_player_is_refused_to_nobody_and_for_an_address_a_port_or_this_sites_own_name()
    {
        await using var server = await running_server.start();
        using var admin = await server.admin();
        using var nobody = new http_transport(server.address);
        var players = new player_requests(admin);
        Assert.Equal(401, await running_server.refused(() => new player_requests(nobody).set_player(new player_setting("player.example.ch"))));
        // A scheme with a path, a port, or the server's own host name are each refused with 400,
        // and nothing is stored.
        Assert.Equal(400, await running_server.refused(() => players.set_player(new player_setting("https://host/path"))));
        Assert.Equal(400, await running_server.refused(() => players.set_player(new player_setting("host:8080"))));
        Assert.Equal(400, await running_server.refused(() => players.set_player(new player_setting(server.address.Host))));
        Assert.Equal("", (await players.player()).host);
    }
}
