/*
 * Exercises the voting feature end to end against a started server, and directly against the store
 * and the rule helpers. The server tests sign in as admin or as a created person and wrap that
 * transport in votes_requests. They then check either the returned poll snapshot or the status
 * code caught by running_server.refused. Each server test starts its own server under await using,
 * so no poll carries over between tests. The last two tests build vote_poll records by hand to
 * check file persistence and scoring without HTTP.
 */
using StimmigServer;

namespace Stimmig.Tests;

public class votes_tests
{
    [Fact]
    public async Task a_vote_is_opened_proposed_to_ranked_discussed_changed_ended_and_removed()
    {
        await using var server = await running_server.start();
        using var admin = await server.admin();
        var votes = new votes_requests(admin);
        // ranks: 2 lets each ballot order two songs, which the later change down to one rank has
        // to trim.
        var opened = await votes.open_vote(new vote_request("Sommerkonzert", "Was singen wir?", "", "", null, ranks: 2));
        string id = opened.poll.id;
        await votes.propose(id, new song_request(null, "Hallelujah", ["https://example.org/hallelujah"], "", null, null));
        var piece = await around.piece(admin);
        var both = await votes.propose(id, new song_request(piece, null, null, "", null, null));
        // The piece-based proposal takes its title from the piece, so "Lied" follows the typed
        // title in proposal order.
        Assert.Equal(["Hallelujah", "Lied"], both.poll.songs.Select(song => song.title));
        string first = both.poll.songs[0].id, second = both.poll.songs[1].id;

        // The picks put second before first, so "Lied" holds the top rank and is reported as
        // leading in the listing.
        var cast = await votes.cast(id, new ballot_request(null, null, null, [second, first]));
        Assert.Equal([second, first], cast.poll.ballots.Single().picks!);
        Assert.Equal("Lied", (await votes.votes()).votes.Single().leading);
        var posted = await votes.write(id, new post_request("Gerne beides"));
        Assert.Empty((await votes.unwrite(id, posted.poll.posts.Single().id)).poll.posts);
        // One rank less recasts the ballot to the song that held the most.
        var changed = await votes.change_vote(id, new vote_request("Herbstkonzert", null, null, null, null, ranks: 1));
        Assert.Equal(("Herbstkonzert", second), (changed.poll.title, changed.poll.ballots.Single().picks!.Single()));
        Assert.Single((await votes.withdraw(id, first)).poll.songs);
        var ended = await votes.end_vote(id);
        Assert.False(ended.open);
        // A closed poll carries a non-empty ended value alongside open being false.
        Assert.NotEmpty(ended.poll.ended);
        await votes.remove_vote(id);
        Assert.Empty((await votes.votes()).votes);
    }

    [Fact]
    public async Task votes_are_refused_to_nobody_for_unknown_ids_and_songs_past_their_closing_and_beyond_their_rules()
    {
        await using var server = await running_server.start();
        using var admin = await server.admin();
        using var nobody = new http_transport(server.address);
        var votes = new votes_requests(admin);
        // The nobody transport has no login, so even listing votes is refused with 401.
        Assert.Equal(401, await running_server.refused(() => new votes_requests(nobody).votes()));
        // An id of the right length that matches no poll gives 404.
        Assert.Equal(404, await running_server.refused(() => votes.vote(new string('0', 32))));
        // A closing time already in the past is rejected at opening with 400.
        Assert.Equal(400, await running_server.refused(() => votes.open_vote(new vote_request("Alt", null, "", "2000-01-01T00:00:00Z", null))));

        // The short poll closes two seconds from now; the wait below sleeps until 200 ms past that
        // moment, or not at all if it has already passed.
        var closes = DateTimeOffset.UtcNow.AddSeconds(2);
        var closing = (await votes.open_vote(new vote_request("Kurz", null, "", closes.ToString("o"), null))).poll;
        var poll = (await votes.open_vote(new vote_request("Offen", null, "", "", null))).poll;
        var song = (await votes.propose(poll.id, new song_request(null, "Kanon", null, "", null, null))).poll.songs[0].id;
        // Titles compare without regard to case, so "kanon" conflicts with "Kanon" and gives 409.
        Assert.Equal(409, await running_server.refused(() => votes.propose(poll.id, new song_request(null, "kanon", null, "", null, null))));
        // Naming the same song in two places of one ballot is a 400.
        Assert.Equal(400, await running_server.refused(() => votes.cast(poll.id, new ballot_request(song, song, ""))));
        Assert.Equal(400, await running_server.refused(() => votes.cast(poll.id, new ballot_request("nichtda", "", ""))));
        Assert.Equal(404, await running_server.refused(() => votes.withdraw(poll.id, "nichtda")));
        await Task.Delay(TimeSpan.FromMilliseconds(Math.Max(0, (closes - DateTimeOffset.UtcNow).TotalMilliseconds + 200)));
        // Once the closing time has passed, even a blank ballot is refused with 409.
        Assert.Equal(409, await running_server.refused(() => votes.cast(closing.id, new ballot_request("", "", ""))));
    }

    [Fact]
    public async Task a_secret_poll_shows_a_persons_ballot_to_others_without_name_and_time_and_stays_secret()
    {
        await using var server = await running_server.start();
        using var admin = await server.admin();
        using var lea = await around.person(server, admin, "lea@example.ch");
        var poll = (await new votes_requests(admin).open_vote(new vote_request("Geheim", null, "", "", null, secret: true))).poll;
        var song = (await new votes_requests(lea).propose(poll.id, new song_request(null, "Kanon", null, "", null, null))).poll.songs[0].id;
        var own = (await new votes_requests(lea).cast(poll.id, new ballot_request(song, "", ""))).poll.ballots.Single();
        Assert.NotEmpty(own.voter_name);
        var seen = (await new votes_requests(admin).vote(poll.id)).poll.ballots.Single();
        // Others still see the pick in three, but voter, voter_name and cast come back empty.
        Assert.Equal(("", "", "", song), (seen.voter, seen.voter_name, seen.cast, seen.three));
        // Secrecy cannot be switched off once set, so the change is refused with 409.
        Assert.Equal(409, await running_server.refused(() => new votes_requests(admin).change_vote(poll.id, new vote_request(null, null, null, null, null, secret: false))));
        // A non-admin person cannot end the poll, giving 403.
        Assert.Equal(403, await running_server.refused(() => new votes_requests(lea).end_vote(poll.id)));
    }

    [Fact]
    public void a_ballot_whose_voter_cannot_name_a_file_stays_in_the_vote_file_through_a_change()
    {
        // A fresh temp directory makes the store start empty on every run.
        var store = new vote_store(Directory.CreateTempSubdirectory("stimmig_votes_").FullName);
        string id = new('a', 32);
        store.add(new vote_poll(id, "Sommerkonzert", "", "", "", "", "", "", "", "", 0, [],
            [new vote_ballot("Jörg Muster", "Jörg", "s", "", "", "")], []));
        store.update(id, poll => poll with { title = "Herbstkonzert" });
        // The title update rewrites the poll and must keep this ballot with its voter unchanged.
        Assert.Equal("Jörg Muster", store.find(id)!.ballots.Single().voter);
    }

    [Fact]
    public void the_rules_rank_by_points_then_by_offering_and_refit_by_held_weight()
    {
        vote_song song(string id) => new(id, id, "", [], "", "", "", "", "");
        vote_ballot ballot(params List<string> picks) => new("v", "", "", "", "", "", picks);
        var poll = new vote_poll("p", "", "", "", "", "", "", "", "", "", 0, [song("a"), song("b"), song("c")],
            [ballot("b", "a", "c"), ballot("a", "c", "b")], [], ranks: 3, per_song: 1);
        // Worked: with three ranks a first place gives 3 points, a second 2 and a third 1, so a
        // gets 2+3=5, b gets 3+1=4 and c gets 1+2=3.
        Assert.Equal([5, 4, 3], new[] { "a", "b", "c" }.Select(id => vote_rules.points(poll, id)));
        Assert.Equal(["a", "b", "c"], vote_rules.ranked(poll).Select(found => found.id));
        // per_song: 1 lets a song appear only once per ballot, so picking a twice does not fit.
        Assert.False(vote_rules.fits(poll, ["a", "a", ""]));
        // Going from three ranks to two keeps the first two picks, while going from one rank to
        // four pads the list with empty strings.
        Assert.Equal(["A", "B"], vote_rules.refit(["A", "B", "C"], 3, 2, 1));
        Assert.Equal(["A", "", "", ""], vote_rules.refit(["A"], 1, 4, 1));
    }
}
