/*
 * Tests the library's server endpoints through the client's request classes, against a real server
 * started for each test. choir_room signs in the administration on one transport, creates the
 * group Sopran, and hands out sessions for a group member, a group leader and a guest. A raw
 * HttpClient is used where headers or bytes matter. Refused requests are checked by status code
 * through refused. The tests cover library visibility by role, creating, describing, copying and
 * removing pieces, file serving with tags and ranges, links, and search. They also cover saving
 * against a base hash and restoring, the choir page, and export and import of the library or a
 * single piece from MusicXML, MXL or MuseScore.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using TypedArrays;
using static Stimmig.Tests.running_server;

namespace Stimmig.Tests;

/// The library's jobs against the server as its start builds it, through the client's site_requests.
public class library_tests
{
    /// <summary>
    /// One part, one bar: a whole note C4 with the lyric Halleluja, which the content and search
    /// tests look for.
    /// </summary>
    const string score = """<score-partwise version="3.1"><part-list><score-part id="P1"><part-name>Sopran</part-name></score-part></part-list><part id="P1"><measure number="1"><attributes><divisions>1</divisions></attributes><note><pitch><step>C</step><octave>4</octave></pitch><duration>4</duration><type>whole</type><lyric><text>Halleluja</text></lyric></note></measure></part></score-partwise>""";

    /// <summary>
    /// Wraps the bytes in an ArrayBuffer view, the form add_file and sent_file take.
    /// </summary>
    static Uint8Array bytes(byte[] given) => new(new ArrayBuffer(given));

    /// A started server signed in as the administration, with the group Sopran; user() and guest() sign in a
    /// person of the group and a guest of it, each with a session of their own.
    sealed record choir_room(running_server server, site_requests admin, account_requests accounts, string group)
    {
        /// <summary>
        /// The administration signs in on the transport it shares with the returned site_requests,
        /// so admin calls carry that session.
        /// </summary>
        public static async Task<choir_room> start()
        {
            var server = await running_server.start();
            var transport = new http_transport(server.address);
            var accounts = new account_requests(transport);
            // The false flag is passed through to login_request as given.
            await accounts.login(new login_request(running_server.admin_password, false));
            var group = (await accounts.add_group(new group_request("Sopran"))).id;
            return new choir_room(server, new site_requests(transport), accounts, group);
        }

        /// A person admitted to the group signs in with the link from the mail preview (no mail is set up).
        public async Task<site_requests> user(string email = "anna@example.org", bool leads = false)
        {
            // Adds the person as a member of the group. With leads, a second call names the group
            // among those the person leads.
            var id = (await accounts.add_user(new user_request(email, [group], false, []))).id;
            if (leads) await accounts.set_groups(id, new user_request(email, [group], null, [group]));
            return new site_requests(await server.person(email));
        }

        public async Task<site_requests> guest()
        {
            await accounts.set_guest_link(group, new group_guest_link_request(true));
            var transport = new http_transport(server.address);
            // The token comes from the overview's first group, which is Sopran, the only group
            // choir_room has made. The guest signs in on a fresh transport, so the admin session
            // is untouched.
            await new account_requests(transport).login_guest(new token_request((await accounts.overview()).groups[0].guest_token));
            return new site_requests(transport);
        }

        public async Task<string> piece(string title, bool hidden = false, List<string>? groups = null, string notes = score)
        {
            var id = (await admin.create(title, notes)).id;
            // Describing right after creating sets visibility and groups, keeping the title given.
            await admin.describe(id, new piece_details(title, "", null, null, hidden: hidden, groups: groups).request());
            return id;
        }

        /// A raw client signed in as the administration, for what the requests classes hide (headers, bytes).
        public async Task<HttpClient> raw()
        {
            // The $$ raw string makes double braces interpolate, so the admin password lands in
            // the JSON body. The login response is not checked.
            await server.client.PostAsync("/api/login", new StringContent($$"""{"password":"{{running_server.admin_password}}"}""", Encoding.UTF8, "application/json"));
            return server.client;
        }
    }

    static Uint8Array zipped(params (string name, string text)[] files)
    {
        var kept = new MemoryStream();
        // Disposing the archive writes the zip's directory, so the stream is read only after the
        // using block ends.
        using (var zip = new ZipArchive(kept, ZipArchiveMode.Create))
            foreach (var (name, text) in files)
                using (var entry = new StreamWriter(zip.CreateEntry(name).Open())) entry.Write(text);
        return bytes(kept.ToArray());
    }


    /// <summary>
    /// Single throws if the viewer's library does not list the piece, which fails the test.
    /// </summary>
    static async Task<piece_entry> entry(site_requests site, string id) => (await site.library()).pieces.Single(piece => piece.id == id);

    [Fact]
    public async Task session_and_library_follow_the_role()
    {
        var choir = await choir_room.start();
        await using var server = choir.server;
        await choir.piece("Offen");
        await choir.piece("Gruppe", groups: [choir.group]);
        await choir.piece("Versteckt", hidden: true);
        var user = await choir.user();
        var guest = await choir.guest();
        var nobody = new site_requests(new http_transport(server.address));
        Assert.False((await nobody.session()).authenticated);
        // Without a session, the library is refused with 401.
        Assert.Equal(401, await refused(nobody.library));
        Assert.Equal("anna@example.org", (await user.session()).user!.email);
        Assert.Equal("Sopran", (await guest.session()).guest!.group_name);
        string titles(library seen) => string.Join(",", seen.pieces.Select(piece => piece.title));
        // Titles come back in alphabetical order. The administration sees hidden pieces, the
        // member also sees the group's piece, and the guest sees only the open one.
        Assert.Equal("Gruppe,Offen,Versteckt", titles(await choir.admin.library()));
        Assert.Equal("Gruppe,Offen", titles(await user.library()));
        Assert.Equal("Offen", titles(await guest.library()));
    }

    [Fact]
    public async Task a_new_piece_comes_from_a_musicxml_score_and_bad_ones_are_refused()
    {
        var choir = await choir_room.start();
        await using var server = choir.server;
        var made = await entry(choir.admin, (await choir.admin.create(" Ave Maria ", score)).id);
        // The title is trimmed, the score is stored as score.musicxml, and a piece the
        // administration creates starts hidden.
        Assert.Equal(("Ave Maria", "score.musicxml", true, false), (made.title, made.score, made.hidden, made.personal));
        Assert.Contains("Halleluja", (await (await choir.admin.content(made.id, "score.musicxml"))!.text()));
        // Malformed XML, a score without parts and a blank title are each refused with 400.
        Assert.Equal(400, await refused(() => choir.admin.create("Kaputt", "<score-partwise><part>")));
        Assert.Equal(400, await refused(() => choir.admin.create("Ohne Stimme", "<score-partwise/>")));
        Assert.Equal(400, await refused(() => choir.admin.create(" ", score)));
        var user = await choir.user();
        var mine = await entry(user, (await user.create("Meins", score)).id);
        // A member's own piece is personal and editable by that member.
        Assert.True(mine.own && mine.personal && mine.can_edit);
        Assert.Equal(403, await refused(async () => await (await choir.guest()).create("Gast", score)));
    }

    [Fact]
    public async Task a_piece_is_described_within_its_rights()
    {
        var choir = await choir_room.start();
        await using var server = choir.server;
        var id = await choir.piece("Ave");
        // The folder text is normalised: spaces around the slash and at both ends go, giving
        // Advent/Kerzen.
        await choir.admin.describe(id, new piece_details("Ave verum", "Mozart", 4, 72, " Advent / Kerzen ", printable: false, warmup: true, tutorial: "choir", groups: [choir.group]).request());
        var seen = await entry(choir.admin, id);
        Assert.Equal(("Ave verum", "Mozart", 4, 72.0, "Advent/Kerzen", false, true, "choir"), (seen.title, seen.subtitle, seen.order, seen.tempo, seen.folder, seen.printable, seen.warmup, seen.tutorial));
        Assert.Equal([choir.group], seen.groups);
        Assert.Equal(400, await refused(() => choir.admin.describe(id, new piece_details("", "", null, null).request())));
        var user = await choir.user();
        // A member describing the administration's piece gets 404, not 403.
        Assert.Equal(404, await refused(() => user.describe(id, new piece_details("Meins", "", null, null).request())));
        var own = (await user.create("Eigen", score)).id;
        await user.describe(own, new piece_details("Eigen", "", null, null, share: choir.group).request());
        Assert.Equal("Sopran", (await entry(user, own)).group_name);
        // Sharing with an unknown group id is refused with 403.
        Assert.Equal(403, await refused(() => user.describe(own, new piece_details("Eigen", "", null, null, share: "fremd").request())));
    }

    [Fact]
    public async Task a_piece_is_copied_for_a_user_and_removed_with_its_shared_takes()
    {
        var choir = await choir_room.start();
        await using var server = choir.server;
        var id = await choir.piece("Ave");
        await choir.admin.describe(id, new piece_details("Ave", "Mozart", null, 72).request());
        var user = await choir.user();
        var copy = await entry(user, (await user.copy(id)).id);
        // The copy gets " (Kopie)" appended to its title and keeps the subtitle and tempo.
        Assert.Equal(("Ave (Kopie)", "Mozart", 72.0, true), (copy.title, copy.subtitle, copy.tempo, copy.own));
        Assert.Equal(403, await refused(() => choir.admin.copy(id)));
        Assert.Equal(404, await refused(() => user.remove(id)));
        // A directory under shared named by the piece id must disappear together with the piece.
        var takes = Directory.CreateDirectory(Path.Combine(server.data, "shared", id)).FullName;
        await choir.admin.remove(id);
        Assert.DoesNotContain(id, (await choir.admin.library()).pieces.Select(piece => piece.id));
        Assert.False(Directory.Exists(takes));
    }

    [Fact]
    public async Task files_of_a_piece_are_served_with_their_tag_304_and_ranges()
    {
        var choir = await choir_room.start();
        await using var server = choir.server;
        var id = await choir.piece("Ave");
        await choir.admin.add_file(id, "Klavier Satz.pdf", bytes(Encoding.ASCII.GetBytes("%PDF-1.4 Noten")));
        // The file name gives both the title (without extension) and a stored name in lower case
        // with the space turned into a hyphen.
        Assert.Equal(new document_entry("Klavier Satz", "klavier-satz.pdf"), (await entry(choir.admin, id)).documents.Single());
        var raw = await choir.raw();
        var path = $"/content/{id}/klavier-satz.pdf";
        var whole = await raw.GetAsync(path);
        Assert.Equal("%PDF-1.4 Noten", await whole.Content.ReadAsStringAsync());
        // Sending back the ETag of the first response in If-None-Match yields 304.
        using var again = new HttpRequestMessage(HttpMethod.Get, path) { Headers = { IfNoneMatch = { whole.Headers.ETag! } } };
        Assert.Equal(HttpStatusCode.NotModified, (await raw.SendAsync(again)).StatusCode);
        // The inclusive byte range 0–3 returns the first four bytes with status 206.
        using var part = new HttpRequestMessage(HttpMethod.Get, path) { Headers = { Range = new(0, 3) } };
        var start = await raw.SendAsync(part);
        Assert.Equal((HttpStatusCode.PartialContent, "%PDF"), (start.StatusCode, await start.Content.ReadAsStringAsync()));
        Assert.Equal(400, await refused(() => choir.admin.add_file(id, "brief.txt", bytes([1, 2]))));
        // A .pdf name is not enough: five bytes that are not a PDF are refused.
        Assert.Equal(400, await refused(() => choir.admin.add_file(id, "falsch.pdf", bytes([1, 2, 3, 4, 5]))));
        // One byte over 80 MiB is refused with 413.
        var too_large = await raw.PostAsync($"/api/pieces/{id}/files?name=gross.pdf", new ByteArrayContent(new byte[80 * 1024 * 1024 + 1]));
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, too_large.StatusCode);
        await choir.admin.describe(id, new piece_details("Ave", "", null, null, printable: false).request());
        // Once the piece is not printable, a member's content request yields null for the file.
        Assert.Null(await (await choir.user()).content(id, "klavier-satz.pdf"));
        await choir.admin.remove_file(id, "klavier-satz.pdf");
        Assert.Empty((await entry(choir.admin, id)).documents);
        // Removing a file that is already gone gives 404.
        Assert.Equal(404, await refused(() => choir.admin.remove_file(id, "klavier-satz.pdf")));
    }

    [Fact]
    public async Task links_of_a_piece_are_added_and_removed()
    {
        var choir = await choir_room.start();
        await using var server = choir.server;
        var id = await choir.piece("Ave");
        // The URL is stored trimmed.
        await choir.admin.add_link(id, new link_request(" https://example.org/ave?take=1 ", "Aufnahme"));
        Assert.Equal(new link_entry("Aufnahme", "https://example.org/ave?take=1"), (await entry(choir.admin, id)).links.Single());
        // An ftp URL is refused, and so is the same URL again under another label.
        Assert.Equal(400, await refused(() => choir.admin.add_link(id, new link_request("ftp://example.org", "A"))));
        Assert.Equal(400, await refused(() => choir.admin.add_link(id, new link_request("https://example.org/ave?take=1", "B"))));
        Assert.Equal(404, await refused(async () => await (await choir.user()).add_link(id, new link_request("https://example.org/b", "B"))));
        await choir.admin.remove_link(id, "https://example.org/ave?take=1");
        Assert.Empty((await entry(choir.admin, id)).links);
        Assert.Equal(404, await refused(() => choir.admin.remove_link(id, "https://example.org/ave?take=1")));
    }

    [Fact]
    public async Task search_finds_titles_and_lyrics_the_asker_may_see()
    {
        var choir = await choir_room.start();
        await using var server = choir.server;
        var id = await choir.piece("Ave Maria");
        await choir.piece("Versteckt", hidden: true, notes: score.Replace("Halleluja", "Hallelujah"));
        // Search ignores case. The member's result leaves out the hidden piece, and the hit
        // carries the matching lyric Halleluja.
        Assert.Equal([new found_piece(id, "Halleluja", 0, 6)], await (await choir.user()).search("HALLEL"));
        Assert.Equal(2, (await choir.admin.search("hallel")).Count);
        // Title words match in any order. A title hit carries no lyric text and zeros.
        Assert.Equal([new found_piece(id, null!, 0, 0)], await choir.admin.search("maria ave"));
        // A one-letter query finds nothing.
        Assert.Empty(await choir.admin.search("a"));
    }

    [Fact]
    public async Task a_score_is_saved_against_its_base_and_restored()
    {
        var choir = await choir_room.start();
        await using var server = choir.server;
        var id = await choir.piece("Ave");
        var first = notes_hash.of(score);
        // A save names the hash it was based on and returns the new hash.
        var gloria = (await choir.admin.save(id, first, score.Replace("Halleluja", "Gloria"))).hash;
        // The stored score now has the Gloria hash, so a save based on the first hash conflicts
        // with 409.
        Assert.Equal(409, await refused(() => choir.admin.save(id, first, score)));
        // Declares a second part that has no bars, which the save refuses with 400.
        var uneven = score.Replace("</part-list>", """<score-part id="P2"/></part-list>""").Replace("</score-partwise>", """<part id="P2"/></score-partwise>""");
        Assert.Equal(400, await refused(() => choir.admin.save(id, gloria, uneven)));
        Assert.Equal(400, await refused(() => choir.admin.save(id, gloria, "<score-partwise>")));
        Assert.True((await entry(choir.admin, id)).can_restore);
        // Restore names the current hash. The first hash is no longer current, so 409.
        Assert.Equal(409, await refused(() => choir.admin.restore(id, first)));
        // Restoring from Gloria brings back the earlier score and returns its hash.
        Assert.Equal(first, (await choir.admin.restore(id, gloria)).hash);
        Assert.Contains("Halleluja", await (await choir.admin.content(id, "score.musicxml"))!.text());
        // After one restore there is nothing left to restore, so 404.
        Assert.Equal(404, await refused(() => choir.admin.restore(id, first)));
        Assert.Equal(404, await refused(async () => await (await choir.user()).save(id, null!, score)));
    }

    [Fact]
    public async Task the_choir_page_is_set_by_the_administration_and_group_leaders()
    {
        var choir = await choir_room.start();
        await using var server = choir.server;
        await choir.admin.save_choir(new choir_request(" Kammerchor ", [new notice_request("Probe", "Dienstag", " Advent / ")]));
        // The later name_choir call sets the name the library shows, replacing the one saved with
        // the choir page.
        await choir.admin.name_choir(new person_named("Stadtchor"));
        var leader = await choir.user(leads: true);
        await leader.save_notices(new notices_request(choir.group, [new notice_request("Stimmprobe", "Mittwoch", "")]));
        var seen = await leader.library();
        Assert.Equal("Stadtchor", seen.name);
        // The choir-wide notice's folder " Advent / " is trimmed to Advent. The leader's notice
        // carries the group id.
        Assert.Equal([new notice_entry("Probe", "Dienstag", "Advent"), new notice_entry("Stimmprobe", "Mittwoch", "", choir.group)], seen.notices);
        Assert.Single((await (await choir.guest()).library()).notices);
        // A leader may not save notices without a group, nor change the choir page or its name.
        Assert.Equal(403, await refused(() => leader.save_notices(new notices_request("", []))));
        Assert.Equal(403, await refused(() => leader.save_choir(new choir_request("Meiner", []))));
        Assert.Equal(403, await refused(() => leader.name_choir(new person_named("Meiner"))));
    }

    [Fact]
    public async Task a_whole_library_comes_back_from_its_export_keeping_or_replacing_pieces_and_matching_groups_by_name()
    {
        var choir = await choir_room.start();
        await using var server = choir.server;
        var grouped = await choir.piece("Gruppe", groups: [choir.group]);
        var open = await choir.piece("Offen");
        await choir.admin.add_file(open, "Klavier.pdf", bytes(Encoding.ASCII.GetBytes("%PDF-1.4 Noten")));
        var user = await choir.user();
        await user.create("Eigen", score);
        // The raw client is used to read the download's file name from its header.
        var export = await (await choir.raw()).GetAsync("/api/admin/export");
        Assert.StartsWith("stimmig-repertoire-", export.Content.Headers.ContentDisposition!.FileName);
        var archive = bytes(await export.Content.ReadAsByteArrayAsync());
        // The export leaves no files behind in the uploads directory.
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(server.data, "uploads")));
        await choir.admin.describe(grouped, new piece_details("Geändert", "", null, null).request());
        await choir.admin.remove(open);
        await choir.accounts.remove_group(choir.group);
        // Without a mode, existing pieces are kept: Offen, removed since the export, is added
        // again, and Gruppe is left with its changed title. Neither list holds the member's own
        // piece.
        var kept = await choir.admin.bring("chor.zip", null!, null!, new sent_file(archive));
        Assert.Equal((true, "Offen", "Gruppe"), (kept.archive, kept.added.Single(), kept.existing.Single()));
        Assert.Equal("Geändert", (await entry(choir.admin, grouped)).title);
        // In replace mode both pieces are replaced from the archive.
        var replaced = await choir.admin.bring("chor.zip", null!, "replace", new sent_file(archive));
        Assert.Equal(["Gruppe", "Offen"], replaced.replaced.Order());
        var again = (await choir.accounts.overview()).groups.Single();
        var back = await entry(choir.admin, grouped);
        // The removed group comes back under its name Sopran with a new id, and the piece is
        // linked to it.
        Assert.Equal(("Gruppe", "Sopran", again.id), (back.title, again.name, back.groups.Single()));
        Assert.Equal("klavier.pdf", (await entry(choir.admin, open)).documents.Single().file);
        // Packing a folder that holds nothing returns null.
        Assert.Null(await choir.admin.pack("Nirgends", null!));
        Assert.Equal(403, await refused(() => user.pack(null!, null!)));
        Assert.Equal(403, await refused(() => user.bring("chor.zip", null!, null!, new sent_file(archive))));
    }

    [Fact]
    public async Task one_piece_is_brought_in_from_musicxml_mxl_or_muse_score()
    {
        var choir = await choir_room.start();
        await using var server = choir.server;
        var plain = (await choir.admin.bring("03_ave-verum.musicxml", null!, null!, new sent_file(bytes(Encoding.UTF8.GetBytes(score))))).id;
        // A numeric prefix in the file name becomes the order. The rest becomes the title, with
        // the hyphen turned into a space and the first letter capitalised.
        Assert.Equal(("Ave verum", 3), ((await entry(choir.admin, plain)).title, (await entry(choir.admin, plain)).order));
        // Naming an existing piece id replaces that piece's score instead of creating a new piece.
        Assert.Equal(plain, (await choir.admin.bring("neu.xml", plain, null!, new sent_file(bytes(Encoding.UTF8.GetBytes(score.Replace("Halleluja", "Gloria")))))).id);
        Assert.Contains("Gloria", await (await choir.admin.content(plain, "score.musicxml"))!.text());
        // An MXL archive is found through its container's rootfile path, and the title comes from
        // the uploaded file name.
        var packed = (await choir.admin.bring("lied.mxl", null!, null!, new sent_file(zipped(
            ("META-INF/container.xml", """<container><rootfiles><rootfile full-path="noten/lied.xml"/></rootfiles></container>"""), ("noten/lied.xml", score))))).id;
        Assert.Equal("Lied", (await entry(choir.admin, packed)).title);
        const string muse = """<museScore version="3.02"><Score><Division>480</Division><Part><trackName>Alt</trackName><Staff id="1"/></Part><Staff id="1"><Measure><voice><Chord><durationType>whole</durationType><Note><pitch>60</pitch><tpc>14</tpc></Note></Chord></voice></Measure></Staff></Score></museScore>""";
        // A MuseScore archive is converted to MusicXML, keeps score.mscz as its source and yields
        // the part name Alt.
        var converted = (await choir.admin.bring("kanon.mscz", null!, null!, new sent_file(zipped(("kanon.mscx", muse))))).id;
        Assert.Equal(("Kanon", "score.mscz"), ((await entry(choir.admin, converted)).title, (await entry(choir.admin, converted)).source));
        Assert.Contains("<part-name>Alt</part-name>", await (await choir.admin.content(converted, "score.musicxml"))!.text());
        // A MuseScore file without a score, bytes that are not a zip, and a target id containing
        // "../" are each refused with 400.
        Assert.Equal(400, await refused(() => choir.admin.bring("kaputt.mscz", null!, null!, new sent_file(zipped(("kaputt.mscx", "<museScore/>"))))));
        Assert.Equal(400, await refused(() => choir.admin.bring("x.zip", null!, null!, new sent_file(bytes([1, 2, 3])))));
        Assert.Equal(400, await refused(() => choir.admin.bring("x.musicxml", "../fremd", null!, new sent_file(bytes(Encoding.UTF8.GetBytes(score))))));
    }
}
