/*
 * Drives the account API of a started server through typed request classes, each bound to an
 * http_transport whose cookies make it one browser session. A test therefore holds the
 * administration and a person or guest on separate transports and checks what each session shows
 * afterwards. refused turns a failed request into its status code. One test works on the accounts
 * store directly, with a clock it moves forward so that links and codes run out.
 */
using System.Text.RegularExpressions;
using StimmigServer;
using static Stimmig.Tests.running_server;

namespace Stimmig.Tests;

public class account_tests
{
    /// The administration signed in on a transport of its own.
    internal static async Task<account_requests> administration(running_server server)
    {
        // A fresh transport keeps the administration's cookie apart from transports the caller
        // signs in as someone else. The login sends remember as false.
        var admin = new account_requests(new http_transport(server.address));
        Assert.True((await admin.login(new login_request(running_server.admin_password, false))).admin);
        return admin;
    }

    [Fact]
    public async Task the_administration_signs_in_and_out_and_eight_attempts_a_minute_are_allowed()
    {
        await using var server = await running_server.start();
        using var transport = new http_transport(server.address);
        var account = new account_requests(transport);
        var site = new site_requests(transport);
        Assert.Equal(401, await refused(() => account.login(new login_request("falsch", false))));
        // With admin_only set, a wrong password yields an answer whose admin flag is false instead
        // of a 401.
        Assert.False((await account.login(new login_request("falsch", false, admin_only: true))).admin);
        Assert.True((await account.login(new login_request(running_server.admin_password, true))).admin);
        Assert.True((await site.session()).admin);
        await account.logout();
        Assert.False((await site.session()).authenticated);
        // The three logins above were attempts 1 to 3, and the loop sends five link requests
        // numbered 4 to 8. These are refused as 400 for the address yet still counted, so the
        // ninth attempt, a login with the right password, gets 429.
        for (int attempt = 4; attempt <= 8; attempt++)
            Assert.Equal(400, await refused(() => account.send_link(new email_request("keine Adresse"))));
        Assert.Equal(429, await refused(() => account.login(new login_request(running_server.admin_password, false))));
    }

    [Fact]
    public async Task a_person_signs_in_by_the_mailed_link_or_by_its_code_typed_with_or_without_blanks()
    {
        await using var server = await running_server.start();
        using var first = new http_transport(server.address);
        var account = new account_requests(first);
        // The blank and the capitals are taken out of the address, as the session's email shows
        // below. test, together with the preview path, lets the test read the mail from the
        // server.
        var sent = await account.send_link(new email_request(" Eine@Example.CH"));
        Assert.True(sent.sent && sent.test);
        // The preview's text is taken apart into the sign-in link, its token and its code.
        var (link, token, code) = link_in(await server.client.GetStringAsync(sent.preview));
        Assert.Equal(server.address + "#/anmelden/" + token, link);
        Assert.Equal(401, await refused(() => account.login(new login_request("AB-CDE-FGH", false))));
        await account.login(new login_request(code.Replace(" ", "").ToLowerInvariant(), false));
        Assert.Equal("eine@example.ch", (await new site_requests(first).session()).user!.email);
        // The code used the link up, and a link redeemed once does not sign in again.
        Assert.Equal(400, await refused(() => account.redeem(new token_request(token))));
        // server.person signs a second transport in under another address. The first code no
        // longer works after that, as the 401 below shows.
        using var second = await server.person("zwei@example.ch");
        Assert.Equal("zwei@example.ch", (await new site_requests(second).session()).user!.email);
        Assert.Equal(401, await refused(() => account.login(new login_request(code, false))));
        // Asked through a proxy, without mail settings, nothing is sent and no preview is shown.
        using var remote = new HttpRequestMessage(HttpMethod.Post, "/api/login/email") 
            { Content = new StringContent("{\"email\":\"drei@example.ch\"}", System.Text.Encoding.UTF8, "application/json") };
        remote.Headers.Add("X-Forwarded-For", "203.0.113.9");
        // 503 answers the forwarded request for a mail. The preview that was readable above is 404
        // once the same header comes with it.
        Assert.Equal(503, (int)(await server.client.SendAsync(remote)).StatusCode);
        using var preview = new HttpRequestMessage(HttpMethod.Get, sent.preview);
        preview.Headers.Add("X-Forwarded-For", "203.0.113.9");
        Assert.Equal(404, (int)(await server.client.SendAsync(preview)).StatusCode);
    }

    [Fact]
    public void codes_are_read_in_any_case_and_blanks_and_links_and_codes_run_out()
    {
        string file = Path.Combine(Directory.CreateTempSubdirectory("stimmig_").FullName, "accounts.json");
        var now = DateTimeOffset.UtcNow;
        // The clock is a closure over now, so each later now += moves the store's time without
        // waiting.
        var people = accounts.open(file, () => now);
        // The link lasts 10 minutes, and a code issued for it runs out sooner, as the checks after
        // 6 and 11 minutes show.
        string token = people.issue_link("eine@example.ch", TimeSpan.FromMinutes(10))!;
        string code = people.issue_code(token)!;
        Assert.Equal("zwei@example.ch", people.redeem_code(people.issue_code(people.issue_link("zwei@example.ch", TimeSpan.FromMinutes(10))!)!.ToLowerInvariant())!.email);
        // A code with one character added and a code that was never issued both give null rather
        // than throwing.
        Assert.Null(people.redeem_code(code.Replace(" ", "") + "A"));
        Assert.Null(people.redeem_code("II OOO 000"));
        now += TimeSpan.FromMinutes(6);
        // After 6 minutes the first code is gone, although its link's 10 minutes are not over.
        // After 11 minutes in all, the link is gone too.
        Assert.Null(people.redeem_code(code));
        now += TimeSpan.FromMinutes(5);
        Assert.Null(people.redeem(token));
        Directory.Delete(Path.GetDirectoryName(file)!, true);
    }

    [Fact]
    public async Task groups_are_made_renamed_and_removed_and_a_guest_enters_by_the_groups_link_until_it_is_turned_off()
    {
        await using var server = await running_server.start();
        var admin = await administration(server);
        using var nobody = new http_transport(server.address);
        var guest = new account_requests(nobody);
        Assert.Equal(401, await refused(() => guest.add_group(new group_request("Alt"))));
        string id = (await admin.add_group(new group_request("Sopran"))).id;
        // Names are compared after trimming and without regard to case, so this clashes with
        // Sopran.
        Assert.Equal(400, await refused(() => admin.add_group(new group_request(" sopran "))));
        await admin.rename_group(id, new group_request("Sopran 1"));
        Assert.Equal(404, await refused(() => admin.rename_group("gnichtda", new group_request("X"))));
        // A null password is accepted, while the word sent next is refused with 400. A guest-link
        // switch without a value is refused as well.
        await admin.set_group_password(id, new group_password_request(null!));
        Assert.Equal(400, await refused(() => admin.set_group_password(id, new group_password_request("geheimnis"))));
        Assert.Equal(400, await refused(() => admin.set_guest_link(id, new group_guest_link_request(null))));
        await admin.set_guest_link(id, new group_guest_link_request(true));
        var group = (await admin.overview()).groups.Single();
        Assert.Equal("Sopran 1", group.name);
        // A 43-character token that belongs to no group is refused with 401. The group's own token
        // from the overview signs the guest in.
        Assert.Equal(401, await refused(() => guest.login_guest(new token_request(new string('x', 43)))));
        await guest.login_guest(new token_request(group.guest_token));
        Assert.Equal("Sopran 1", (await new site_requests(nobody).session()).guest!.group_name);
        // Turned off and on again, the link is a new one with a new stamp for the group, which ends the guest's session.
        await admin.set_guest_link(id, new group_guest_link_request(false));
        await admin.set_guest_link(id, new group_guest_link_request(true));
        Assert.False((await new site_requests(nobody).session()).authenticated);
        await admin.remove_group(id);
        Assert.Empty((await admin.overview()).groups);
        Assert.Equal(404, await refused(() => admin.remove_group(id)));
    }

    [Fact]
    public async Task guests_wait_until_the_administration_approves_or_declines_them()
    {
        await using var server = await running_server.start();
        var admin = await administration(server);
        string id = (await admin.add_group(new group_request("Tenor"))).id;
        await admin.set_guest_link(id, new group_guest_link_request(true));
        using var seat = new http_transport(server.address);
        var guest = new account_requests(seat);
        await guest.login_guest(new token_request((await admin.overview()).groups.Single().guest_token));
        // A 61-character name is refused. A name padded with blanks comes back trimmed, and asked
        // turns true once an email is given.
        Assert.Equal(400, await refused(() => guest.name_guest(new guest_request(new string('a', 61), null))));
        Assert.Equal(new guest_named("Anna", false), await guest.name_guest(new guest_request(" Anna ", "")));
        Assert.Equal(new guest_named("Anna", true), await guest.name_guest(new guest_request("Anna", "anna@example.ch")));
        // Naming the same seat again with another email adds a second waitlist entry instead of
        // replacing the first, as the two addresses below show in that order.
        await guest.name_guest(new guest_request("Ben", "ben@example.ch"));
        Assert.True((await new site_requests(seat).session()).guest!.asked);
        Assert.Equal(404, await refused(() => admin.name_guest(new guest_request("Verwaltung", null))));
        var waiting = await admin.waitlist();
        Assert.Equal(["anna@example.ch", "ben@example.ch"], waiting.Select(entry => entry.email));
        Assert.Equal("Tenor", waiting[0].group_name);
        // Approving returns the preview path of a mail. Declining the other entry empties the
        // waitlist, and declining it again gives 404.
        Assert.StartsWith("/dev/mail/", (await admin.approve(waiting[0].id)).preview);
        await admin.decline(waiting[1].id);
        Assert.Empty(await admin.waitlist());
        Assert.Equal(404, await refused(() => admin.decline(waiting[1].id)));
        // The approval made one user, with the entry's email and name and the group whose guest
        // link was used.
        var anna = (await admin.overview()).users.Single();
        Assert.Equal(("anna@example.ch", "Anna", id), (anna.email, anna.name, anna.groups.Single()));
    }

    [Fact]
    public async Task users_are_admitted_invited_given_groups_and_removed_and_sign_up_turns_off()
    {
        await using var server = await running_server.start();
        var admin = await administration(server);
        string alt = (await admin.add_group(new group_request("Alt"))).id, bass = (await admin.add_group(new group_request("Bass"))).id;
        Assert.Equal(400, await refused(() => admin.add_user(new user_request("keine", [alt], true, null!))));
        var made = await admin.add_user(new user_request("Carla@Example.ch", [alt], true, null!));
        using var seat = new http_transport(server.address);
        // The invitation mail's preview carries a token, and redeeming it signs the new transport
        // in as that person.
        await new account_requests(seat).redeem(new token_request(link_in(await server.client.GetStringAsync(made.preview)).token));
        Assert.Equal(["Alt"], (await new site_requests(seat).session()).user!.groups);
        // The groups are sent with an unknown id and bass twice, and bass as the one group
        // administered. The session lists Alt and Bass once each, with admin only on Bass, so
        // unknown ids and repeats are dropped.
        await admin.set_groups(made.id, new user_request(null!, [alt, bass, "gnichtda", bass], null, [bass]));
        var memberships = (await new site_requests(seat).session()).user!.memberships;
        Assert.Equal([("Alt", false), ("Bass", true)], memberships.Select(group => (group.name, group.admin)));
        // A list that is not sent stays as it was.
        await admin.set_groups(made.id, new user_request(null!, null!, null, []));
        // With the groups left out but an empty admin list sent, the groups stay Alt and Bass
        // while admin_of becomes empty.
        var carla = (await admin.overview()).users.Single();
        Assert.Equal([alt, bass], carla.groups);
        Assert.Empty(carla.admin_of);
        Assert.Equal(404, await refused(() => admin.set_groups("unichtda", new user_request(null!, [alt], null, null!))));
        await admin.set_signup(new signup_request(false));
        Assert.False((await admin.overview()).signup);
        // With sign-up turned off, a link asked for an unknown address comes back without a
        // preview.
        Assert.Null((await new account_requests(new http_transport(server.address)).send_link(new email_request("fremd@example.ch"))).preview);
        // A removed person's session ends with the account.
        await admin.remove_user(made.id);
        Assert.False((await new site_requests(seat).session()).authenticated);
        Assert.Equal(404, await refused(() => admin.remove_user(made.id)));
    }

    [Fact]
    public async Task a_person_keeps_own_settings_and_reads_them_back_through_the_session()
    {
        await using var server = await running_server.start();
        using var seat = await server.person("dora@example.ch");
        var own = new account_requests(seat);
        // The name comes back trimmed, and rounds of 20 come back as 16. Places and marks are sent
        // as JSON text and read back as the same strings.
        await own.set_profile(new profile_request(name: " Dora ", voice: "alt", rounds: 20, venue: "hall", count_in: false));
        await own.show_shared("Ave", new shown_request(false));
        await own.set_tour("start", new tour_request("done"));
        await own.set_places("Ave", new places_request("{\"bar\":3}"));
        await own.set_marks("Ave", new marks_request("[1,2]"));
        await own.set_part("Ave", new part_request("Alt 2"));
        var user = (await new site_requests(seat).session()).user!;
        Assert.Equal(("Dora", "alt", 16, "hall", false), (user.name, user.voice, user.rounds, user.venue, user.count_in));
        Assert.Equal(["Ave"], user.hidden_shared);
        Assert.Equal(("done", "{\"bar\":3}", "[1,2]", "Alt 2"), (user.tours["start"], user.places["Ave"], user.marks["Ave"], user.parts["Ave"]));
        Assert.Equal(400, await refused(() => own.set_profile(new profile_request(voice: "kazoo"))));
        // Marks given as a JSON object are refused with 400, where the array above was accepted.
        // Marks over 1,500,000 characters are refused with 413.
        Assert.Equal(400, await refused(() => own.set_marks("Ave", new marks_request("{}"))));
        Assert.Equal(413, await refused(() => own.set_marks("Ave", new marks_request(new string('1', 1_500_001)))));
        // The administration, signed in by password, is refused with 400 when it keeps a tour, and
        // a transport that never signed in gets 401.
        Assert.Equal(400, await refused(async () => await (await administration(server)).set_tour("start", new tour_request("done"))));
        Assert.Equal(401, await refused(() => new account_requests(new http_transport(server.address)).set_part("Ave", new part_request("Alt"))));
    }
}
