using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using StimmigServer;

namespace Stimmig.Tests;

/// The server as its start builds it, on a free loopback port over a fresh data folder.
sealed class running_server : IAsyncDisposable
{
    public readonly string data = Directory.CreateTempSubdirectory("stimmig_").FullName;
    public WebApplication app = null!;
    public Uri address = null!;
    public HttpClient client = null!;
    public const string admin_password = "geheim-genug";

    public static async Task<running_server> start(bool with_admin = true, string? web = null)
    {
        var server = new running_server();
        var settings = new installation(server.data, web ?? Path.Combine(server.data, "web"),
            with_admin ? password_hash.parse(password_hash.create(admin_password)) : null, null);
        server.app = settings.application(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await server.app.StartAsync();
        server.address = new Uri(server.app.Services.GetService(typeof(IServer)) is IServer host
            ? host.Features.Get<IServerAddressesFeature>()!.Addresses.First() : throw new InvalidOperationException());
        server.client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false })
            { BaseAddress = server.address };
        return server;
    }

    /// A transport signed in as the administration.
    public async Task<http_transport> admin()
    {
        var transport = new http_transport(address);
        await new account_requests(transport).login(new login_request(admin_password, false));
        return transport;
    }

    /// A transport signed in as the person with that address, through the link of the sign-in mail
    /// that the site keeps as a preview while no mail is set up.
    public async Task<http_transport> person(string email)
    {
        var transport = new http_transport(address);
        var account = new account_requests(transport);
        var sent = await account.send_link(new email_request(email));
        await account.redeem(new token_request(link_in(await client.GetStringAsync(sent.preview)).token));
        return transport;
    }

    /// The sign-in link in a mail (a preview page or a received mail) and its code.
    public static (string link, string token, string code) link_in(string mail)
    {
        var link = Regex.Match(mail, @"href=""([^""]*/#/anmelden/([\w-]+))""");
        return (link.Groups[1].Value, link.Groups[2].Value, Regex.Match(mail, @"\b[A-Z0-9]{2} [A-Z0-9]{3} [A-Z0-9]{3}\b").Value);
    }

    /// The status a request is refused with.
    public static async Task<int> refused(Func<Task> asked) => (await Assert.ThrowsAsync<request_failed>(asked)).status;

    public async ValueTask DisposeAsync()
    {
        client.Dispose();
        await app.StopAsync();
        await app.DisposeAsync();
        try { Directory.Delete(data, true); } catch (IOException) { }
    }
}
