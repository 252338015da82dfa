/*
 * Builds learning packages for the administration and takes back the answer archives that learners
 * return from them. A package is the zip from content_library.pack, plus one votes/<id>.json for
 * each poll that learning_rules.packed accepts. An answer archive is saved to a temporary file and
 * its stimmig-antwort.json note is read and checked. Then each recorded take is stored through
 * shared_takes and each ballot is written into its poll through vote_store. Every public entry
 * first calls administration(), so only callers with the admin role get through. A bad upload is
 * answered with request_failed 400, while a bad single take or ballot only becomes a line in the
 * returned problems.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using Stimmig;

namespace StimmigServer;

// Learning packages for the administration, and the answers that come back from them (recordings and ballots).
internal sealed class learning_site : learning_api, asked_first
{
    private readonly content_library pieces;
    private readonly shared_takes takes;
    private readonly vote_store polls;
    private readonly string uploads;
    private readonly caller asking;
    private readonly Func<DateTimeOffset> now;

    /// <summary>
    /// Shown for every rejected answer upload, whether the zip, the note or one of its fields is at
    /// fault.
    /// </summary>
    private const string unreadable = "Diese Datei ist keine Antwort aus einem Lernpaket von Stimmig.";

    public learning_site(content_library pieces, shared_takes takes, vote_store polls, string uploads, caller asking, Func<DateTimeOffset> now)
    {
        this.pieces = pieces;
        this.takes = takes;
        this.polls = polls;
        this.uploads = uploads;
        this.asking = asking;
        this.now = now;
    }

    public learning_site(content_library pieces, shared_takes takes, vote_store polls, string uploads, caller asking)
        : this(pieces, takes, polls, uploads, asking, () => DateTimeOffset.UtcNow)
    {
    }

    /// <summary>
    /// Tells a caller with no role (401) apart from a signed-in caller without the admin role
    /// (403).
    /// </summary>
    private void administration()
    {
        if (asking.role == null)
        {
            throw new request_failed(401, "Bitte zuerst anmelden.", null, null);
        }
        if (asking.role != "admin")
        {
            throw new request_failed(403, "Das darf nur die Verwaltung.", null, null);
        }
    }

    /// <summary>
    /// Only take_answers may pass here: any other route throws, and take_answers still requires the
    /// admin role.
    /// </summary>
    public void before_body(string route, string[] placed)
    {
        if (route != "take_answers")
        {
            throw new InvalidOperationException(route + " has a body that is sent as it is, and nothing says who may send it");
        }
        administration();
    }

    /// <summary>
    /// Reads the clock on each use and formats it as UTC with milliseconds and a trailing Z,
    /// independent of culture; it serves both the poll cut-off test and ballot times.
    /// </summary>
    private string moment => now().UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    public Task<stored_file> learning_package(string? folder, string? piece)
    {
        administration();
        // The random file name keeps concurrent packages apart in the shared uploads folder.
        Directory.CreateDirectory(uploads);
        var location = Path.Combine(uploads, Guid.NewGuid().ToString("N") + ".zip");
        int packed;
        try
        {
            // packed counts what was written to the zip; zero means the folder and piece matched
            // nothing.
            packed = pieces.pack(location, folder, piece, true);
            if (packed > 0)
            {
                // Polls are added only to a non-empty package, ordered by opening time, with their
                // posts emptied so that only the poll itself travels.
                using var zip = ZipFile.Open(location, ZipArchiveMode.Update);
                foreach (var poll in polls.all().Where(found => learning_rules.packed(found, moment)).OrderBy(found => found.opened, StringComparer.Ordinal))
                {
                    using var entry = zip.CreateEntry("votes/" + poll.id + ".json", CompressionLevel.Fastest).Open();
                    entry.Write(new UTF8Encoding(false).GetBytes(json.write((poll with { posts = new List<vote_post>() }).to_json(), false)));
                }
            }
        }
        catch (Exception)
        {
            // Any failure while packing removes the half-written zip before the error goes on.
            File.Delete(location);
            throw;
        }
        if (packed == 0)
        {
            File.Delete(location);
            throw new request_failed(404, "Hier gibt es nichts für ein Lernpaket.", null, null);
        }
        var title = piece == null ? null : pieces.title_of(piece);
        var name = library_rules.export_file(title, piece, folder, $"{now().UtcDateTime:yyyy-MM-dd}");
        // Replaces the first eight characters, the length of "stimmig-", with
        // "stimmig-lernpaket-". The zip stays at location and is handed over with the returned
        // file.
        return Task.FromResult<stored_file>(new packed_file(location, "stimmig-lernpaket-" + name.Substring("stimmig-".Length)));
    }

    public async Task<taken_answers> take_answers(sent_file content)
    {
        administration();
        Directory.CreateDirectory(uploads);
        var upload = Path.Combine(uploads, Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            await content.receive(upload);
            // The using scope ends with the try block, so the archive is closed before finally
            // deletes the upload, whether reading succeeded or failed.
            using var zip = opened(upload);
            return taken(zip, read_note(zip));
        }
        finally
        {
            File.Delete(upload);
        }
    }

    private static ZipArchive opened(string location)
    {
        try
        {
            return ZipFile.OpenRead(location);
        }
        catch (InvalidDataException)
        {
            // A file that is not a zip becomes a 400 instead of an internal error.
            throw new request_failed(400, unreadable, null, null);
        }
    }

    // The bytes of an entry, or null when it holds more than most.
    private static byte[]? bytes_of(ZipArchiveEntry entry, int most)
    {
        using var stream = entry.Open();
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        var read = stream.Read(chunk);
        while (read > 0)
        {
            // Stops before copying a chunk that would cross the limit, so an oversized entry is
            // never read to its end; exactly most bytes still pass. With most = 4,194,304 and full
            // 81,920-byte chunks, 51 chunks give 4,177,920 bytes and the 52nd would reach
            // 4,259,840, so null is returned.
            if (buffer.Length + read > most)
            {
                return null;
            }
            buffer.Write(chunk, 0, read);
            read = stream.Read(chunk);
        }
        return buffer.ToArray();
    }

    private static answer_note read_note(ZipArchive zip)
    {
        try
        {
            // A missing note or one over 4 MiB is treated like an unreadable file.
            if (zip.GetEntry("stimmig-antwort.json") is not { } entry || bytes_of(entry, 4 * 1024 * 1024) is not { } bytes)
            {
                throw new request_failed(400, unreadable, null, null);
            }
            // The decoder throws on invalid UTF-8 with an ArgumentException, which the catch below
            // turns into a 400.
            var note = answer_note.from_json(json.as_record(json.parse(new UTF8Encoding(false, true).GetString(bytes)), "stimmig-antwort.json"));
            // Accepts only format 1, a learner id that learning_rules.is_id allows, and a name of
            // 1 to 80 characters after trimming.
            if (note.format != 1 || !learning_rules.is_id(note.learner) || note.name.Trim().Length is 0 or > 80)
            {
                throw new request_failed(400, unreadable, null, null);
            }
            return note;
        }
        catch (Exception caught) when (caught is FormatException or ArgumentException or InvalidDataException)
        {
            throw new request_failed(400, unreadable, null, null);
        }
    }

    private taken_answers taken(ZipArchive zip, answer_note note)
    {
        var name = note.name.Trim();
        // All ballots from one learner are filed under this owner, so a second upload from the
        // same learner replaces that learner's ballots instead of adding more.
        var owner = learning_rules.owner_of(note.learner);
        var problems = new List<string>();
        var stored = 0;
        var present = 0;
        var voted = 0;
        foreach (var take in note.takes)
        {
            var label = take.label.Length > 0 ? $"«{take.label}» ({take.piece})" : take.piece;
            // A take for a piece the administration cannot see is reported, not stored.
            if (pieces.rights_to(take.piece, access.administration())?.see != true)
            {
                problems.Add("Die Aufnahme " + label + ": Das Stück gibt es hier nicht.");
            }
            else if (learning_rules.is_id(take.id) && takes.sound(take.piece, take.id) != null)
            {
                // A take whose valid id already has a sound is counted as present and not stored
                // again, so sending the same answers twice adds nothing.
                present++;
            }
            else
            {
                // A missing entry or one over 30 MiB gives null and is reported below.
                var bytes = zip.GetEntry(take.file) is { } entry ? bytes_of(entry, 30 * 1024 * 1024) : null;
                var details = json.record()
                    .set("part", json.text(take.part))
                    .set("label", json.text(take.label))
                    .set("lead", json.number(take.lead))
                    .set("scale", json.number(take.scale))
                    .set("path", json.list<shared_bar>(take.path, bar => bar.to_json()));
                // takes.add returning null also counts as a failed take.
                if (bytes == null || takes.add(take.piece, details, bytes, owner, name, take.id) == null)
                {
                    problems.Add("Die Aufnahme " + label + " liess sich nicht ablegen.");
                }
                else
                {
                    stored++;
                }
            }
        }
        foreach (var ballot in note.ballots)
        {
            string? wrong = null;
            // update returns null for an unknown poll id. Otherwise the lambda's result becomes
            // the poll, and wrong carries the reason whenever the poll was left unchanged.
            var updated = polls.update(ballot.vote, poll =>
            {
                // Checked again at import time, so a poll that has closed or changed since packing
                // refuses the ballot.
                if (!learning_rules.packed(poll, moment))
                {
                    wrong = "Die Punkte für «" + poll.title + "»: Die Abstimmung ist beendet, geheim oder nicht für alle.";
                    return poll;
                }
                // Builds one slot per rank and keeps a pick only if it names a song of this poll.
                // With 3 ranks and picks ["a", "x"], where x is no song, the slots are ["a", "",
                // ""].
                var picks = Enumerable.Range(0, vote_rules.ranks(poll))
                    .Select(index => index < ballot.picks.Count && poll.songs.Any(song => song.id == ballot.picks[index]) ? ballot.picks[index] : "")
                    .ToArray();
                if (!vote_rules.fits(poll, picks))
                {
                    wrong = "Die Punkte für «" + poll.title + "» passen nicht zu den Regeln der Abstimmung.";
                    return poll;
                }
                // The learner's earlier ballot is always dropped, and a new one is added only if
                // some slot is filled, so an all-empty ballot withdraws the vote.
                var ballots = poll.ballots.Where(given => given.voter != owner).ToList();
                if (picks.Any(pick => pick.Length > 0))
                {
                    // The three single fields take the first three slots, or "" where the poll has
                    // fewer ranks.
                    ballots.Add(new vote_ballot(owner, name, picks.ElementAtOrDefault(0) ?? "", picks.ElementAtOrDefault(1) ?? "", picks.ElementAtOrDefault(2) ?? "", moment, picks.ToList()));
                }
                return poll with { ballots = ballots };
            });
            if (updated == null)
            {
                problems.Add("Punkte für eine Abstimmung, die es hier nicht gibt.");
            }
            else if (wrong != null)
            {
                problems.Add(wrong);
            }
            else
            {
                voted++;
            }
        }
        return new taken_answers(name, stored, present, voted, problems);
    }
}
