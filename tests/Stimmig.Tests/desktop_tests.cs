/*
 * Starts the server the way the desktop entry point prepares it, without a window, and checks the
 * rules of desktop mode. The server answers only its own loopback host, and the administration
 * enters through a token link from this computer. The player is opened through a callback, and
 * some features of the web edition answer 404.
 */
using System.Net;
using System.Text.Json;
using StimmigServer;

namespace Stimmig.Tests;

public class desktop_tests
{
    /// The server as the desktop start builds it, without the window; the addresses it opens go to opened.
    static async Task<(running_server server, desktop_entry entry)> started(List<string> opened, bool with_admin = true)
    {
        // running_server is filled in by hand: its data folder holds the installation, and app,
        // address and client are set once desktop.prepared hands back the app and the entry.
        var server = new running_server();
        var settings = new installation(server.data, Path.Combine(server.data, "web"),
            with_admin ? password_hash.parse(password_hash.create(running_server.admin_password)) : null, null);
        (server.app, var entry) = desktop.prepared(settings, ["--Logging:LogLevel:Default=Warning"], opened.Add);
        await server.app.StartAsync();
        server.address = new Uri($"http://{entry.host}/");
        // Redirects are not followed, so the redirect from the enter link can be checked, and the
        // cookie container keeps the session it sets.
        server.client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false })
            { BaseAddress = server.address };
        return (server, entry);
    }

    static async Task<bool> admin(running_server server) =>
        JsonDocument.Parse(await server.client.GetStringAsync("/api/session")).RootElement.GetProperty("admin").GetBoolean();

    [Fact]
    public async Task a_host_other_than_the_desktops_own_is_refused_with_421()
    {
        var (server, entry) = await started([]);
        await using var _ = server;
        Assert.StartsWith("127.0.0.1:", entry.host);
        Assert.Equal(HttpStatusCode.OK, (await server.client.GetAsync("/api/health")).StatusCode);
        // The same server reached with localhost as its Host header, instead of its own loopback
        // host, is refused with 421.
        using var other = new HttpRequestMessage(HttpMethod.Get, "/api/health") { Headers = { Host = "localhost" } };
        Assert.Equal((HttpStatusCode)421, (await server.client.SendAsync(other)).StatusCode);
    }

    [Fact]
    public async Task desktop_enter_signs_in_as_the_administration_with_the_right_token_from_this_computer_only()
    {
        var (server, entry) = await started([]);
        await using var _ = server;
        Assert.Equal(HttpStatusCode.NotFound, (await server.client.GetAsync("/desktop/enter?token=falsch")).StatusCode);
        using var forwarded = new HttpRequestMessage(HttpMethod.Get, $"/desktop/enter?token={entry.token}")
            { Headers = { { "X-Forwarded-For", "10.1.2.3" } } };
        // The right token is refused with 404 when a forwarded-for header comes with it. The
        // session stays without admin until the plain request is redirected to the root.
        Assert.Equal(HttpStatusCode.NotFound, (await server.client.SendAsync(forwarded)).StatusCode);
        Assert.False(await admin(server));
        var entered = await server.client.GetAsync($"/desktop/enter?token={entry.token}");
        Assert.Equal(HttpStatusCode.Redirect, entered.StatusCode);
        Assert.Equal("/", entered.Headers.Location?.OriginalString);
        Assert.True(await admin(server));
    }

    [Fact]
    public async Task desktop_enter_is_refused_without_an_administration_password()
    {
        var (server, entry) = await started([], with_admin: false);
        await using var _ = server;
        Assert.Equal(HttpStatusCode.NotFound, (await server.client.GetAsync($"/desktop/enter?token={entry.token}")).StatusCode);
        Assert.False(await admin(server));
    }

    [Fact]
    public async Task desktop_player_opens_the_players_address_for_the_administration_while_a_player_host_is_set()
    {
        List<string> opened = [];
        var (server, entry) = await started(opened);
        await using var _ = server;
        using var transport = new http_transport(server.address);
        // The player request is 404 before entering, and still 404 after entering while no player
        // host is set. Once a host is set, the link is the relative desktop/player path, and the
        // request answers 204 and hands the player's address to the callback.
        Assert.Equal(404, (await transport.send("GET", "/desktop/player", null)).status);
        await transport.send("GET", $"/desktop/enter?token={entry.token}", null);
        Assert.Equal(404, (await transport.send("GET", "/desktop/player", null)).status);
        var player = await new player_requests(transport).set_player(new player_setting("chor.example.org"));
        Assert.Equal("desktop/player", player.link);
        Assert.Equal(204, (await transport.send("GET", "/desktop/player", null)).status);
        Assert.Equal([player_host.address("chor.example.org")], opened);
    }

    [Fact]
    public async Task tutorials_statistics_counting_and_mail_previews_are_not_served_in_desktop_mode()
    {
        var (server, entry) = await started([]);
        await using var _ = server;
        using var transport = new http_transport(server.address);
        await transport.send("GET", $"/desktop/enter?token={entry.token}", null);
        Assert.Equal(404, (await Assert.ThrowsAsync<request_failed>(() => new tutorials_requests(transport).tutorials())).status);
        Assert.Equal(404, (await Assert.ThrowsAsync<request_failed>(() => new statistics_requests(transport).statistics())).status);
        Assert.Equal(404, (await transport.send("POST", "/api/stats/hit", null)).status);
        var mail = await new account_requests(transport).try_mail(new email_request("chor@example.org"));
        // A mail attempt still returns a preview path, but fetching that path is 404 in desktop
        // mode.
        Assert.StartsWith("/dev/mail/", mail.preview);
        Assert.Equal(404, (await transport.send("GET", mail.preview!, null)).status);
    }
}
