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
    case ["add", var server, var password, var title, var file]:
        await library_jobs.add(server, password, title, file);
        return 0;
    case ["search", var server, var password, var words]:
        await library_jobs.search(server, password, words);
        return 0;
    case ["import", var server, var password, var file, .. var rest]:
        await library_jobs.import(server, password, file, rest is ["replace"]);
        return 0;
    default:
        Console.Error.WriteLine("""
            usage: dotnet run --project 001_Stimmig/example -- JOB ...
              pieces SERVER [ADMIN_PASSWORD]  the pieces of a running server's library (SERVER like http://127.0.0.1:5080)
              add SERVER ADMIN_PASSWORD TITLE SCORE.musicxml  a new piece from a MusicXML score
              search SERVER ADMIN_PASSWORD WORDS  the pieces whose title or lyrics hold the words
              import SERVER ADMIN_PASSWORD FILE [replace]  a piece (.musicxml, .mxl, .mscz, .zip) or an exported library brought in
            """);
        return 2;
}
