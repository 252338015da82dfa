namespace StimmigServer;

using System.Buffers.Binary;
using Stimmig;

/// <summary>
/// Recordings shared under a piece for everybody who may see it: the sound and a note of its bars, kept
/// in one folder per piece.
/// </summary>
sealed class shared_takes(string root)
{
    private readonly string root = root;

    /// <summary>
    /// One lock for all pieces: the count check and both writes in add happen under it, so two
    /// shares cannot both slip under the limit.
    /// </summary>
    private readonly object gate = new();

    /// <summary>Sixty to a piece: more is somebody saying the same thing over and over, which is what
    /// this refuses.</summary>
    public const int most_of_a_piece = 60;

    private string folder(string piece) => Path.Combine(root, piece);

    /// <summary>A take's id: 32 lowercase hexadecimal digits.</summary>
    private static bool is_id(string text) => text.Length == 32 && text.All(letter => letter is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static shared_take? note_in(string location)
    {
        // A note that cannot be read or parsed is left out of the list rather than failing it.
        try { return shared_take.from_json(json.as_record(json.parse(File.ReadAllText(location)), "shared")); }
        catch (Exception problem) when (problem is FormatException or IOException) { return null; }
    }

    public List<shared_take> list(string piece)
    {
        if (!library_rules.is_safe_name(piece) || !Directory.Exists(folder(piece))) return [];
        // Stamps are written in UTC in the round-trip format, which sorts in time order when
        // compared as text.
        return Directory.EnumerateFiles(folder(piece), "*.json").Select(note_in).OfType<shared_take>()
            .OrderBy(note => note.created, StringComparer.Ordinal).ToList();
    }

    /// <summary>The take itself, whichever format was recorded.</summary>
    public disk_file? sound(string piece, string id)
    {
        if (!library_rules.is_safe_name(piece) || !is_id(id)) return null;
        string wav = Path.Combine(folder(piece), id + ".wav");
        // When both formats exist, the wav wins.
        if (File.Exists(wav)) return new disk_file(wav, "audio/wav");
        string mp3 = Path.ChangeExtension(wav, ".mp3");
        return File.Exists(mp3) ? new disk_file(mp3, "audio/mpeg") : null;
    }

    // Notes are written without a byte order mark; what is sent must be valid UTF-8.
    private static readonly System.Text.Encoding as_file = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
    private static readonly System.Text.Encoding as_sent = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>What a taking sends: a length, its note, and the sound behind them.</summary>
    public static (json_value note, byte[] sound)? taken_apart(byte[] sent)
    {
        // Layout: a 4-byte little-endian length n, n bytes of UTF-8 note, then the sound. For
        // example, a 20-byte note and a 1000-byte sound make 1024 bytes.
        int note_length = sent.Length >= 4 ? BinaryPrimitives.ReadInt32LittleEndian(sent) : -1;
        // The sound must be at least one byte, since sent.Length has to exceed 4 + n.
        if (note_length is <= 1 or >= 400_000 || sent.Length <= 4 + note_length) return null;
        try
        {
            // Invalid UTF-8 throws a DecoderFallbackException, which is an ArgumentException and
            // is caught below.
            json_value note = json.parse(as_sent.GetString(sent, 4, note_length));
            return note.kind == json_kind.record ? (note, sent[(4 + note_length)..]) : null;
        }
        catch (Exception problem) when (problem is FormatException or ArgumentException) { return null; }
    }

    private static string kept_text(json_value of, string name)
    {
        json_value? text = of.member(name);
        // A text over 80 characters after trimming becomes empty rather than being cut.
        string kept = text is { kind: json_kind.text } given ? given.text.Trim() : "";
        return kept.Length <= 80 ? kept : "";
    }

    /// <summary>A number from the note: a missing one counts as 0, one that is not finite refuses the
    /// take.</summary>
    internal static double? kept_number(json_value of, string name)
    {
        json_value? value = of.member(name);
        // Missing or not a number gives 0; NaN or infinity gives null and refuses.
        return value is { kind: json_kind.number } ? double.IsFinite(value.number) ? value.number : null : 0;
    }

    public shared_take? add(string piece, json_value note, byte[] sound, string owner, string owner_name,
                            string? id = null)
    {
        bool is_mp3 = learning_rules.is_mp3(new TypedArrays.Uint8Array(sound.Take(8).Select(found => (int)found)));
        // With an id the sound must be mp3; without one it must be at least 44 bytes and begin
        // with the four bytes checked, and it is stored as wav.
        if (!library_rules.is_safe_name(piece)
            || (id is not null && (!is_id(id) || !is_mp3))
            || id is null && (sound.Length < 44 || sound[0] != 82 || sound[1] != 73 || sound[2] != 70 || sound[3] != 70))
            return null;
        var bars = new List<shared_bar>();
        // A path of more than 5000 bars adds no bars, so the take is refused at the empty check
        // below.
        if (note.member("path") is { kind: json_kind.list } path && path.items is { Count: <= 5000 })
            foreach (json_value bar in path.items)
            {
                // One bad bar refuses the whole take: m must be a whole number in int range, sec
                // must be given, and sec and len finite; a missing len counts as 0.
                if (bar.kind != json_kind.record || bar.member("m") is not { kind: json_kind.number } measure
                    || measure.number is < int.MinValue or > int.MaxValue || measure.number != Math.Floor(measure.number)
                    || bar.member("sec") is not { kind: json_kind.number }
                    || kept_number(bar, "sec") is not { } start || kept_number(bar, "len") is not { } length)
                    return null;
                bars.Add(new shared_bar((int)measure.number, start, length));
            }
        if (bars.Count == 0 || kept_text(note, "part") is not { Length: > 0 } part
            || kept_number(note, "lead") is not { } lead)
            return null;
        // A missing scale, or one outside 0.05 to 20, becomes 1.
        double scale = note.member("scale") is { kind: json_kind.number } given && given.number is > 0.05 and < 20
            ? given.number : 1;
        var taken = new shared_take(id ?? Guid.NewGuid().ToString("N"), piece, part, kept_text(note, "label"), lead,
            scale, bars, owner, owner_name, DateTimeOffset.UtcNow.ToString("o"));
        // Serialized before the lock, so only the file work waits on it.
        byte[] record = as_file.GetBytes(json.write(taken.to_json()));
        lock (gate)
        {
            Directory.CreateDirectory(folder(piece));
            // Sixty takes to a piece at most, and an id that is taken already is not written over.
            if (Directory.EnumerateFiles(folder(piece), "*.json").Count() >= most_of_a_piece
                || File.Exists(Path.Combine(folder(piece), taken.id + ".json")))
                return null;
            // The sound is written before the note, and list reads only notes, so a take is listed
            // only once its sound is there.
            File.WriteAllBytes(Path.Combine(folder(piece), taken.id + (id is null ? ".wav" : ".mp3")), sound);
            File.WriteAllBytes(Path.Combine(folder(piece), taken.id + ".json"), record);
        }
        return taken;
    }

    /// <summary>Who shared a take may withdraw it; <c>admin</c> reaches every one.</summary>
    public bool remove(string piece, string id, string? owner, bool admin)
    {
        disk_file? sound_file = sound(piece, id);
        if (sound_file is null) return false;
        lock (gate)
        {
            string note_file = Path.ChangeExtension(sound_file.path, ".json");
            // Ownership is read from the note; a missing or unreadable note refuses everyone but
            // the administration.
            if (!admin && (owner is null || note_in(note_file)?.owner != owner)) return false;
            File.Delete(sound_file.path);
            File.Delete(note_file);
            return true;
        }
    }

    /// <summary>Deletes all takes shared under a piece.</summary>
    public void forget(string piece)
    {
        lock (gate)
        {
            if (library_rules.is_safe_name(piece) && Directory.Exists(folder(piece))) Directory.Delete(folder(piece), recursive: true);
        }
    }
}
