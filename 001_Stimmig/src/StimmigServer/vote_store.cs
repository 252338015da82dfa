using System.Text;
using Stimmig;
using static Stimmig.json;

namespace StimmigServer;

/// <summary>
/// The votes this machine hosts, one file each, in the votes directory.
/// Ballots live in b-<voter>.json, songs in s-<id>.json and posts in
/// p-<id>.json, kept in a directory next to the vote they belong to and
/// stamped onto it when they are read.
/// </summary>
internal sealed class vote_store(string root)
{
    /// <summary>Most votes kept on this machine; no vote is added
    /// once this many are here.</summary>
    public const int most = 500;

    string folder = root;
    readonly object gate = new();
    static readonly Encoding as_file = new UTF8Encoding(false);

    /// <summary>
    /// Only ids of exactly 32 lowercase hex digits are ever turned into paths. Uppercase digits,
    /// separators or dots are refused, so an id cannot reach outside the directory.
    /// </summary>
    static bool is_id(string text)
    { return text.Length == 32 && text.All(letter => letter is (>= '0' and <= '9') or (>= 'a' and <= 'f')); }

    /// <summary>Whether text can stand in a file name.</summary>
    static bool is_part(string text)
    { return text.Length > 0 && text.Length <= 64 && text.All(letter => letter is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '_'); }

    string file_of(string id) { return Path.Combine(folder, id + ".json"); }
    string items_of(string id) { return Path.Combine(folder, id); }

    static T? read<T>(string location, Func<json_value, T> made)
        where T : class
    {
        // A damaged or unreadable file reads as null and hides only that record. Other exceptions
        // still propagate.
        try
        {
            return made(json.as_record(parse(File.ReadAllText(location)), "vote"));
        }
        catch (FormatException) { return null; }
        catch (IOException) { return null; }
    }

    /// <summary>The records kept in files beside a vote, each only when its
    /// file name matches its key.</summary>
    List<T> items<T>(string id, string mark, Func<json_value, T> made, Func<T, string> key)
        where T : class
    {
        var all = new List<T>();
        if (!Directory.Exists(items_of(id)))
        { return all; }

        foreach (string location in Directory.EnumerateFiles(items_of(id), mark + "*.json"))
        {
            T? item = read(location, made);
            // A file counts only under its own key's name, so a copied or renamed file cannot
            // stand in for another record.
            if (item is not null && Path.GetFileName(location) == mark + key(item) + ".json")
            { all.Add(item); }
        }

        return all;
    }

    /// <summary>One record per key: the one kept beside the vote when there
    /// is one; otherwise the one the vote itself kept.</summary>
    static List<T> joined<T>(List<T> kept, List<T> loose, Func<T, string> key)
    {
        var all = new List<T>();
        // Kept records keep duplicates among themselves, but any key found beside the vote
        // replaces all kept records with that key.
        all.AddRange(kept.Where(item =>
            !loose.Any(other => key(other) == key(item))));
        all.AddRange(loose);
        return all;
    }

    /// <summary>The vote as it stands, the records beside it included, in
    /// the same order on every machine. Called under the lock.</summary>
    vote_poll? whole(string id)
    {
        vote_poll? vote = File.Exists(file_of(id))
            ? read(file_of(id), vote_poll.from_json) : null;
        if (vote is null)
        { return null; }

        var ballots = items(id, "b-", vote_ballot.from_json, ballot => ballot.voter);
        var songs = items(id, "s-", vote_song.from_json, song => song.id);
        var posts = items(id, "p-", vote_post.from_json, post => post.id);

        // Directory enumeration order varies by file system, so records are sorted ordinally by
        // their time text, then by key.
        return vote with
        {
            ballots = joined(vote.ballots, ballots, ballot => ballot.voter)
                .OrderBy(ballot => ballot.cast, StringComparer.Ordinal)
                .ThenBy(ballot => ballot.voter, StringComparer.Ordinal).ToList(),
            songs = joined(vote.songs, songs, song => song.id)
                .OrderBy(song => song.added, StringComparer.Ordinal)
                .ThenBy(song => song.id, StringComparer.Ordinal).ToList(),
            posts = joined(vote.posts, posts, post => post.id)
                .OrderBy(post => post.written, StringComparer.Ordinal)
                .ThenBy(post => post.id, StringComparer.Ordinal).ToList()
        };
    }

    /// <summary>Every vote kept here and intact.</summary>
    public List<vote_poll> all()
    {
        // Reads take the lock too, since a vote spans several files that write changes one by one.
        lock (gate)
        {
            return Directory.Exists(folder)
                ? Directory.EnumerateFiles(folder, "*.json")
                    .Select(location => Path.GetFileNameWithoutExtension(location))
                    .Where(id => is_id(id))
                    .Select(id => whole(id))
                    .OfType<vote_poll>().ToList()
                : new();
        }
    }

    /// <summary>The vote with this id here, or null.</summary>
    public vote_poll? find(string id)
    {
        if (!is_id(id)) { return null; }

        lock (gate)
        {
            return whole(id);
        }
    }

    static void put(string location, json_value value)
    {
        // A file already holding these bytes is left alone.
        byte[] bytes = as_file.GetBytes(json.write(value, false));
        // Skipping identical bytes leaves an unchanged file untouched, modification time included.
        if (File.Exists(location) && File.ReadAllBytes(location).AsSpan().SequenceEqual(bytes))
        { return; }

        // The bytes go to a side file that is then moved over the target, so a reader never sees a
        // half-written vote. The side file does not end in .json, so listings skip it.
        string temporary = location + ".new";
        File.WriteAllBytes(temporary, bytes);
        File.Move(temporary, location, true);
    }

    /// <summary>One file per record whose key can stand in a file name,
    /// written when it is new, changed, or every is set. Records the vote
    /// dropped have their file removed.</summary>
    void write_items<T>(string id, string mark, List<T> now, List<T> was, Func<T, string> key, Func<T, json_value> written, bool every)
    {
        // A key failing is_part never becomes a path and gets no file of its own.
        foreach (T item in now.Where(item => is_part(key(item))))
        {
            T? before = was.FirstOrDefault(other => key(other) == key(item));
            // A record counts as changed only when its compact JSON text differs.
            if (every || before is null || json.write(written(before), false) != json.write(written(item), false))
            { put(Path.Combine(items_of(id), mark + key(item) + ".json"), written(item)); }
        }

        foreach (T item in was.Where(item =>
            is_part(key(item)) && !now.Any(other => key(other) == key(item))))
        { File.Delete(Path.Combine(items_of(id), mark + key(item) + ".json")); }
    }

    /// <summary>Writes a vote and its records; writes nothing that did not
    /// change. before is the vote as it stands, null when it does not exist
    /// yet.</summary>
    void write(vote_poll poll, vote_poll? before)
    {
        // put writes into this directory, so it must exist first. An existing directory is left as
        // it is.
        Directory.CreateDirectory(items_of(poll.id));
        // While the vote file still holds records itself, every record is
        // written to its own file.
        bool companions = has_items(poll.id);

        // companions must be read before the vote file is put back bare below. Otherwise has_items
        // would already see an empty vote.
        write_items(poll.id, "b-", poll.ballots, before?.ballots ?? new(),
            ballot => ballot.voter, ballot => ballot.to_json(), companions);
        write_items(poll.id, "s-", poll.songs, before?.songs ?? new(),
            song => song.id, song => song.to_json(), companions);
        write_items(poll.id, "p-", poll.posts, before?.posts ?? new(),
            post => post.id, post => post.to_json(), companions);

        // The vote file holds the vote without the records that have files
        // of their own; it is written only when that part changed.
        vote_poll bare = bare_of(poll);

        // A new vote is always written. With companions set, the file is rewritten bare, which
        // moves its records out into their own files.
        if (before is null || companions || json.write(bare.to_json(), false) != json.write(
            bare_of(before).to_json(), false))
        { put(file_of(poll.id), bare.to_json()); }
    }

    /// <summary>The vote keeping only the records whose key cannot stand in a file name.</summary>
    static vote_poll bare_of(vote_poll vote)
    {
        return vote with
        {
            ballots = vote.ballots.Where(ballot => !is_part(ballot.voter)).ToList(),
            songs = vote.songs.Where(song => !is_part(song.id)).ToList(),
            posts = vote.posts.Where(post => !is_part(post.id)).ToList()
        };
    }

    /// <summary>Whether the vote file still holds records that belong in files of their own.</summary>
    bool has_items(string id)
    {
        // A missing file throws an IOException inside read and yields null here, so a new vote has
        // no companions.
        vote_poll? vote = read(file_of(id), vote_poll.from_json);
        return vote is not null && (vote.ballots.Any(ballot => is_part(ballot.voter))
            || vote.songs.Any(song => is_part(song.id)) || vote.posts.Any(post => is_part(post.id)));
    }

    /// <summary>Files this vote, plus its records; false when there are
    /// already most votes here.</summary>
    public bool add(vote_poll poll)
    {
        lock (gate)
        {
            // Every .json file in the directory counts toward most, including names that are not
            // vote ids.
            if (Directory.Exists(folder) && Directory.EnumerateFiles(folder, "*.json").Count() >= most)
            { return false; }

            write(poll, null);
            return true;
        }
    }

    /// <summary>Reads the vote, applies the change and writes the result,
    /// all under the lock so that no two changes interleave; null when there
    /// is no such vote.</summary>
    public vote_poll? update(string id, Func<vote_poll, vote_poll> change)
    {
        if (!is_id(id)) { return null; }

        lock (gate)
        {
            // change is given the merged vote, records beside it included.
            vote_poll? before = whole(id);
            if (before is null) { return null; }

            vote_poll poll = change(before);
            write(poll, before);
            return poll;
        }
    }

    /// <summary>Removes a vote and its records; false when there is no such
    /// vote.</summary>
    public bool remove(string id)
    {
        if (!is_id(id)) { return false; }

        lock (gate)
        {
            if (!File.Exists(file_of(id))) { return false; }

            File.Delete(file_of(id));
            if (Directory.Exists(items_of(id)))
            { Directory.Delete(items_of(id), true); }
            return true;
        }
    }

}
