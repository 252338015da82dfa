// The jobs around the pieces, as the page does them: votes, shared takes, answers, the appearance,
// the public player, tutorials and statistics, each read through its requests class.
using Stimmig;

static class around_pieces
{
    /// <summary>A transport to the server, signed in as the administration when a password is given.</summary>
    public static async Task<http_transport> open(string server, string[] password)
    {
        var transport = new http_transport(new Uri(server));
        if (password is [var typed])
            await new account_requests(transport).login(new login_request(typed, false));
        return transport;
    }

    /// <summary>Prints what the page shows for one job.</summary>
    public static async Task show(string job, http_transport transport, string? named = null)
    {
        switch (job)
        {
            case "votes":
                foreach (var vote in (await new votes_requests(transport).votes()).votes)
                    Console.WriteLine($"{vote.id}  {vote.title}  {(vote.open ? "offen" : "beendet")}  {vote.songs} Lieder  {vote.voters} Stimmen  {vote.leading}");
                break;
            case "shared":
                foreach (var take in await new shared_requests(transport).shared(named!))
                    Console.WriteLine($"{take.id}  {take.part}  {take.label}  {take.owner_name}  {take.created}");
                break;
            case "answers":
                var taken = await new learning_requests(transport).take_answers(
                    new sent_file(new TypedArrays.Uint8Array(new TypedArrays.ArrayBuffer(File.ReadAllBytes(named!)))));
                Console.WriteLine($"{taken.name}: {taken.takes} Aufnahmen, {taken.known} schon da, {taken.ballots} Stimmzettel");
                taken.refused.ForEach(Console.WriteLine);
                break;
            case "appearance":
                var look = await new appearance_requests(transport).appearance();
                string side(look_colours? given) => given is null ? "wie immer" : $"{given.paper} {given.text} {given.accent}";
                Console.WriteLine($"hell {side(look.light)}, dunkel {side(look.dark)}, Bild {look.image ?? "keines"}");
                break;
            case "player":
                var player = await new player_requests(transport).player();
                Console.WriteLine(player.host.Length == 0 ? "kein öffentlicher Player" : $"{player.host}  {player.link}");
                break;
            case "tutorials":
                foreach (var video in (await new tutorials_requests(transport).tutorials()).videos)
                    Console.WriteLine($"{video.id}  {video.title}  {video.seconds} s  {video.file}  {video.poster}");
                break;
            case "statistics":
                var counted = await new statistics_requests(transport).statistics();
                Console.WriteLine($"seit {counted.since}: {counted.total.hits} Aufrufe, {counted.total.windows} Windows, {counted.total.mac} Mac, {counted.total.player} Player");
                foreach (var video in counted.total.videos)
                    Console.WriteLine($"{video.id}  {video.started} begonnen  {video.finished} zu Ende");
                break;
        }
    }
}
