// The client example: does the browser page's part for each job of the Stimmig client, and no more.
using Stimmig;

switch (args)
{
    case ["pieces", var server, .. var password]:
        // The library of a running server, read through site_requests over the HTTP transport,
        // signed in first as the administration when its password is given.
        using (var transport = new http_transport(new Uri(server)))
        {
            if (password is [var typed])
                await new account_requests(transport).login(new login_request(typed, false));
            var store = await remote_store.open(new site_requests(transport));
            foreach (var piece in (await store.read()).pieces)
                Console.WriteLine($"{piece.id}  {piece.title}");
        }
        return 0;
    case [var job and ("votes" or "appearance" or "player" or "tutorials" or "statistics"), var server, .. var password]:
        using (var transport = await around_pieces.open(server, password))
            await around_pieces.show(job, transport);
        return 0;
    case [var job and ("shared" or "answers"), var server, var named, .. var password]:
        using (var transport = await around_pieces.open(server, password))
            await around_pieces.show(job, transport, named);
        return 0;
    default:
        Console.Error.WriteLine("""
            usage: dotnet run --project 001_Stimmig/example -- JOB ...
              pieces SERVER [ADMIN_PASSWORD]  the pieces of a running server's library (SERVER like http://127.0.0.1:5080)
              votes SERVER ADMIN_PASSWORD     the votes, open ones first
              shared SERVER PIECE ADMIN_PASSWORD   the takes shared under a piece
              answers SERVER FILE ADMIN_PASSWORD   takes a learning package's answers zip in
              appearance SERVER | player SERVER | tutorials SERVER   the choir's look, the public player, the tutorials
              statistics SERVER ADMIN_PASSWORD     the counts since counting began
            """);
        return 2;
}
