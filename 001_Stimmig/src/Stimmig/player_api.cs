namespace Stimmig;

/// <summary>
/// Which score player the site uses.
/// </summary>
interface player_api
{
    [route("GET", "/api/player")]
    System.Threading.Tasks.Task<public_player> player();

    /// <summary>
    /// Answers with the public view of the player, the same shape GET returns.
    /// </summary>
    [route("PUT", "/api/admin/player")]
    System.Threading.Tasks.Task<public_player> set_player(player_setting setting);
}
