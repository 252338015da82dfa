/*
 * Serves the player API for one request: reading returns the stored hostname with its link, and
 * setting checks the caller, normalises and vets the hostname, stores it, then answers by reading
 * it back.
 */
using Microsoft.AspNetCore.Http;
using Stimmig;

namespace StimmigServer;

internal sealed class player_site(player_store players, caller asking, string own_host, bool desktop) : player_api
{
    /// <summary>The link the desktop site gives to the player, relative so that it leads there on whichever
    /// hostname the page was opened on.</summary>
    public const string desktop_link = "desktop/player";

    /// <summary>
    /// An empty hostname gives an empty link; otherwise the desktop gets the relative path and
    /// others the https address.
    /// </summary>
    private public_player told(string host) =>
        new public_player(host, host.Length == 0 ? "" : desktop ? desktop_link : player_host.address(host), desktop);

    public System.Threading.Tasks.Task<public_player> player() =>
        System.Threading.Tasks.Task.FromResult<public_player>(told(players.now()));

    public System.Threading.Tasks.Task<public_player> set_player(player_setting setting)
    {
        // Not signed in gives 401 before the role check gives 403.
        if (asking.role == null)
            throw new request_failed(401, "Bitte zuerst anmelden.");
        if (asking.role != caller.admin)
            throw new request_failed(403, "Das kann nur die Verwaltung.");

        string? named = player_host.normalised(setting.host);
        if (named == null)
            throw new request_failed(400, player_host.not_a_host);
        // An empty name passes both checks and clears the player.
        if (named.Length > 0 && string.Equals(named, own_host, StringComparison.OrdinalIgnoreCase))
            throw new request_failed(400, player_host.is_this_site);

        players.set(named);
        return player();
    }
}
