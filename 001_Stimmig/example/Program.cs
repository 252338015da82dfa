// The client example: does the browser page's part for each job of the Stimmig client, and no more.
using Stimmig;

// A refusal that the code checks for is printed as one line, as the page shows it, and ends the job.
try
{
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
        case ["check", var file, .. var range] when range.Length is 0 or 2:
            return score_jobs.check(file, range);
        case ["edit", var file, var written]:
            return score_jobs.edit(file, written);
        case ["play", var score, .. var rest] when rest is [] or [_, _]:
            // The first scheduled sounds of the playback, then the analysis of a take of one part.
            return sound.play(score, rest is [var take, _] ? take : null, rest is [_, var part] ? part : null);
        case ["engrave", var file, var svg_file]:
            // The score of a MusicXML file engraved as the page shows it, written as SVG.
            engrave_page.write(file, svg_file);
            return 0;
        default:
            Console.Error.WriteLine("""
                usage: dotnet run --project 001_Stimmig/example -- JOB ...
                  pieces SERVER [ADMIN_PASSWORD]  the pieces of a running server's library (SERVER like http://127.0.0.1:5080)
                  check FILE [FROM TO]            the STIMMIG CHECK report of a MusicXML score (measures FROM to TO listed)
                  edit FILE OUT                   a tempo word on bar 1 of a MusicXML score, undone and redone; the score written to OUT
                  play SCORE.musicxml [TAKE.wav PART]  the first scheduled sounds of the playback; with a WAV take of a part (by name), its analysis
                  engrave FILE OUT.svg            the MusicXML score FILE engraved in lines, written as SVG
                """);
            return 2;
    }
}
catch (request_failed refused)
{
    Console.Error.WriteLine($"{refused.status} {refused.Message}");
    return 1;
}
catch (Exception refused) when (refused is not_drawable or FormatException or IOException)
{
    Console.Error.WriteLine(refused.Message);
    return 1;
}
