/*
 * Runs the site and account requests over a real http_transport against a running server. It
 * checks that session state follows a login on the same transport, and that a refused call
 * surfaces as request_failed carrying the server's status.
 */
namespace Stimmig.Tests;

public class transport_tests
{
    [Fact]
    public async Task site_requests_over_the_transport_read_health_session_and_library()
    {
        await using var server = await running_server.start();
        using var transport = new http_transport(server.address);
        var site = new site_requests(transport);
        Assert.Equal("ok", (await site.health()).status);
        Assert.False((await site.session()).authenticated);
        await new account_requests(transport).login(new login_request(running_server.admin_password, false));
        // The same transport keeps the login, so the next session read shows admin.
        Assert.True((await site.session()).admin);
        var store = await remote_store.open(site);
        Assert.Empty((await store.read()).pieces);
    }

    [Fact]
    public async Task a_refused_request_arrives_as_request_failed_with_the_servers_status_and_message()
    {
        await using var server = await running_server.start();
        using var transport = new http_transport(server.address);
        var failed = await Assert.ThrowsAsync<request_failed>(() => new site_requests(transport).copy("nichtda"));
        Assert.Equal(401, failed.status);
        // The failure message must not contain the HTTP method.
        Assert.DoesNotContain("POST", failed.Message);
    }
}
