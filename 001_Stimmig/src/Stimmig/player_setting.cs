namespace Stimmig;

using System.Threading.Tasks;

// The player setting an administrator sends: the host the player plays from.
internal sealed record player_setting(string host)
{
    // reads the host from its JSON record
    public static player_setting from_json(json_value value) =>
        new player_setting(json.as_text(value.member("host"), "player_setting.host"));

    /// <summary>
    /// Writes only "host", the one member from_json reads, so a setting survives a round trip
    /// unchanged.
    /// </summary>
    public json_value to_json() => json.record().set("host", json.text(host));
}

// The player's requests: GET `/api/player` reads it, PUT `/api/admin/player` re-hosts it.
// Sending and failure handling are the ancestor's; only the routes and the two requests are added.
internal sealed class player_requests : request_sender, player_api
{
    public player_requests(transport send) : base(send) { }

    public async Task<public_player> player()
    {
        var value = await ask("GET", "/api/player");
        return public_player.from_json(json.as_record(value, "public_player"));
    }

    // re-hosts the player; answers the player as it now stands
    public async Task<public_player> set_player(player_setting setting)
    {
        // The PUT answers the whole player as it now stands, not the setting, so it is read like
        // the plain read.
        var value = await ask("PUT", "/api/admin/player", as_json(setting.to_json()));
        return public_player.from_json(json.as_record(value, "public_player"));
    }
}
