/*
 * Starts the server on a fresh data folder and checks that health answers 200 and that a session
 * without a cookie is not authenticated. It also checks that the web folder exists inside the data
 * folder after startup.
 */
using System.Net;
using System.Text.Json;

namespace Stimmig.Tests;

public class server_start_tests
{
    [Fact]
    public async Task the_started_server_answers_health_and_the_session_of_nobody()
    {
        await using var server = await running_server.start();
        var health = await server.client.GetAsync("/api/health");
        Assert.Equal(HttpStatusCode.OK, health.StatusCode);
        using var session = JsonDocument.Parse(await server.client.GetStringAsync("/api/session"));
        Assert.False(session.RootElement.GetProperty("authenticated").GetBoolean());
        Assert.True(Directory.Exists(Path.Combine(server.data, "web")));
    }
}
