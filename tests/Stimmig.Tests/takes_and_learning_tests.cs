/*
 * Exercises shared takes and the learning edition's package exchange against a running server,
 * through the typed request classes. Takes are shared as a JSON note plus a sound file, then
 * listed, fetched and withdrawn. The learning package is downloaded as a zip, and answers zips
 * built by a local helper are read back as takes and ballots. The refusal tests pin the status
 * codes for a missing sign-in, unknown ids, wrong content and oversized bodies.
 */
using System.IO.Compression;
using System.Text;

namespace Stimmig.Tests;

public class takes_and_learning_tests
{
    /// <summary>
    /// The part carries surrounding spaces so the share test can see it trimmed to "Alt"; the path
    /// holds one bar, which the assertions count.
    /// </summary>
    const string note = "{\"part\": \" Alt \", \"label\": \"Probe\", \"lead\": 0.25, \"path\": [{\"m\": 1, \"sec\": 0.25, \"len\": 2}]}";

    [Fact]
    public async Task a_take_is_shared_listed_heard_and_withdrawn()
    {
        await using var server = await running_server.start();
        using var admin = await server.admin();
        var piece = await around.piece(admin);
        var shared = new shared_requests(admin);
        var take = await shared.share(piece, around.take(note, around.wav_file()));
        // The owner name is set by the server; the note carries none.
        Assert.Equal(("Alt", "Verwaltung", 1), (take.part, take.owner_name, take.path.Count));
        Assert.Equal(take.id, (await shared.shared(piece)).Single().id);
        Assert.Equal("audio/wav", (await shared.shared_sound(piece, take.id))!.type);
        await shared.unshare(piece, take.id);
        Assert.Empty(await shared.shared(piece));
        // After withdrawal the sound is gone as well, not just the list entry.
        Assert.Null(await shared.shared_sound(piece, take.id));
    }

    [Fact]
    public async Task sharing_is_refused_to_nobody_for_unknown_pieces_and_takes_and_for_no_wav_or_too_much()
    {
        await using var server = await running_server.start();
        using var admin = await server.admin();
        using var nobody = new http_transport(server.address);
        var piece = await around.piece(admin);
        var shared = new shared_requests(admin);
        Assert.Equal(401, await running_server.refused(() => new shared_requests(nobody).share(piece, around.take(note, around.wav_file()))));
        Assert.Equal(404, await running_server.refused(() => shared.shared("nichtda")));
        Assert.Equal(400, await running_server.refused(() => shared.share(piece, around.take(note, around.of(new byte[64])))));
        Assert.Equal(400, await running_server.refused(() => shared.share(piece, around.take("{\"part\": \"Alt\", \"path\": []}", around.wav_file()))));
        // The raw bytes, one past 30 MiB and sent without a note, must yield 413, so the size
        // check answers before the content is judged.
        Assert.Equal(413, await running_server.refused(() => shared.share(piece, around.of(new byte[30 * 1024 * 1024 + 1]))));
        Assert.Equal(404, await running_server.refused(() => shared.unshare(piece, new string('a', 32))));
    }

    /// An answers zip as the learning edition sends it back: one mp3 take and one ballot.
    static byte[] answers(string piece, string vote, string song)
    {
        var sent = new MemoryStream();
        using (var zip = new ZipArchive(sent, ZipArchiveMode.Create))
        {
            // The take id is 32 'c' characters so the later shared_sound lookup can find it; the
            // piece, the ballot's vote and the song come from the caller.
            var said = new answer_note(1, new string('b', 32), "Lea", "", [new answer_take("takes/a.mp3", new string('c', 32), piece,
                "Sopran", "", 0, 1, [new shared_bar(1, 0, 2)])], [new answer_ballot(vote, [song])]);
            using (var entry = zip.CreateEntry("stimmig-antwort.json").Open()) entry.Write(Encoding.UTF8.GetBytes(json.write(said.to_json())));
            // The file begins with an ID3 tag header, which is enough for the take to be stored as
            // audio/mpeg.
            using (var entry = zip.CreateEntry("takes/a.mp3").Open()) entry.Write("ID3\u0003\0\0\0\0\0\0"u8);
        }
        return sent.ToArray();
    }

    [Fact]
    public async Task a_learning_package_holds_the_pieces_and_open_votes_and_its_answers_come_back_as_takes_and_ballots()
    {
        await using var server = await running_server.start();
        using var admin = await server.admin();
        var piece = await around.piece(admin);
        var votes = new votes_requests(admin);
        var poll = (await votes.open_vote(new vote_request("Offen", null, "", "", null))).poll;
        var song = (await votes.propose(poll.id, new song_request(null, "Kanon", null, "", null, null))).poll.songs[0].id;
        // A secret vote is opened as well, so the package check below can show that it is left
        // out.
        await votes.open_vote(new vote_request("Geheim", null, "", "", null, secret: true));

        // The package is fetched with the raw client, which has to be signed in separately from
        // the admin transport.
        await around.sign_in(server.client);
        var package = await server.client.GetAsync($"/api/admin/learning?piece={piece}");
        using var zip = new ZipArchive(await package.Content.ReadAsStreamAsync());
        Assert.Contains($"{piece}/piece.json", zip.Entries.Select(entry => entry.FullName));
        // Exactly one vote file is packed: the open, non-secret one.
        Assert.Equal([$"votes/{poll.id}.json"], zip.Entries.Select(entry => entry.FullName).Where(name => name.StartsWith("votes/")));
        Assert.StartsWith("stimmig-lernpaket-lied-", package.Content.Headers.ContentDisposition!.FileName);

        var learning = new learning_requests(admin);
        var taken = await learning.take_answers(new sent_file(around.of(answers(piece, poll.id, song))));
        Assert.Equal(("Lea", 1, 0, 1), (taken.name, taken.takes, taken.known, taken.ballots));
        // Sending the same answers again reports the take as already known instead of adding it
        // twice.
        Assert.Equal(1, (await learning.take_answers(new sent_file(around.of(answers(piece, poll.id, song))))).known);
        Assert.Equal("audio/mpeg", (await new shared_requests(admin).shared_sound(piece, new string('c', 32)))!.type);
        // The pattern match binds the single ballot so that its voter and its vote can be compared
        // as one tuple.
        Assert.Equal(("Lea", song), ((await votes.vote(poll.id)).poll.ballots.Single() is var ballot ? (ballot.voter_name, ballot.three) : default));
    }

    [Fact]
    public async Task learning_is_refused_to_nobody_for_nothing_to_pack_and_for_what_is_no_answer()
    {
        await using var server = await running_server.start();
        using var admin = await server.admin();
        using var nobody = new http_transport(server.address);
        var piece = await around.piece(admin);
        var learning = new learning_requests(admin);
        Assert.Equal(401, await running_server.refused(() => new learning_requests(nobody).take_answers(new sent_file(around.of(answers(piece, "", ""))))));
        // An unknown piece gives null, not an exception.
        Assert.Null(await learning.learning_package(null, "nichtda"));
        Assert.Equal(400, await running_server.refused(() => learning.take_answers(new sent_file(around.of("kein zip"u8.ToArray())))));
        var votes = new votes_requests(admin);
        var poll = (await votes.open_vote(new vote_request("Zu", null, "", "", null))).poll;
        await votes.end_vote(poll.id);
        // Answers for an unknown piece and an ended vote are still accepted as a request. The take
        // and the ballot each land in refused, so the count is 2.
        var taken = await learning.take_answers(new sent_file(around.of(answers("nichtda", poll.id, ""))));
        Assert.Equal((0, 0, 2), (taken.takes, taken.ballots, taken.refused.Count));
    }
}
