using System.Net;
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

    public static async Task<running_server> start(bool with_admin = true, string? web = null, desktop_entry? desktop = null)
    {
        var server = new running_server();
        var settings = new installation(server.data, web ?? Path.Combine(server.data, "web"),
            with_admin ? password_hash.parse(password_hash.create(admin_password)) : null, null);
        server.app = settings.application(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"], desktop);
        await server.app.StartAsync();
        server.address = new Uri(server.app.Services.GetService(typeof(IServer)) is IServer host
            ? host.Features.Get<IServerAddressesFeature>()!.Addresses.First() : throw new InvalidOperationException());
        server.client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false })
            { BaseAddress = server.address };
        return server;
    }

    public async ValueTask DisposeAsync()
    {
        client.Dispose();
        await app.StopAsync();
        await app.DisposeAsync();
        try { Directory.Delete(data, true); } catch (IOException) { }
    }
}
