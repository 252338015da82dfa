namespace Stimmig;

/// <summary>The rules of learning packages and the answers that come back from them, used by the
///   server's learning_site.cs and shared_takes.cs.</summary>
internal static class learning_rules
{
    /// <summary>The name of the learner's answer note in an answer file: a JSON record that
    ///   answer_note.from_json reads.</summary>
    public const string answer_mark = "stimmig-antwort.json";

    /// <summary>The folder of a learning package that holds the vote files, one JSON file per vote.</summary>
    public const string votes = "votes/";

    /// <summary>The browser fetches the original mp3 after this long when no peak file exists — the
    ///   v2013 answer to gasps of silence at the start (`window.setTimeout(...,1105)`), which the
    ///   all-files fallback kept for reference songs and for a piece whose peak never came.</summary>
    public const int mp3_delay = 1105;

    /// <summary>The all-files library fallback, plaintext form. `piece` names one exact library
    ///   file (the soundtrack fetch), over the same builder the shelf uses.</summary>
    public static string package_address(string? folder, string? piece)
    {
        // piece wins whenever both are given; with no piece, a null or empty folder leaves the
        // bare path with no query at all.
        return @"/api/admin/learning" + (piece != null ? "?piece=" + request_sender.part(piece)
            : folder != null && folder.Length > 0 ? "?folder=" + request_sender.part(folder) : "");
    }

    /// <summary>Whether a vote still belongs in the package: open, not gathered under a head, and not
    ///   burning its own answer where the lecterns read. ISO date strings compare straight.</summary>
    public static bool packed(vote_poll poll, string now)
    {
        // Empty ended and empty closes mean "not ended" and "no closing time". A closes equal to
        // now already counts as closed, because only a strictly later string passes. A null secret
        // counts as not secret. The ordinal compare only orders time while both strings share one
        // ISO layout.
        return poll.ended.Length == 0 &&
            (poll.closes.Length == 0 || string.CompareOrdinal(poll.closes, now) > 0) &&
            poll.group.Length == 0 && !(poll.secret ?? false);
    }

    /// <summary>The random handle the browser mints and remembers per installation — v2013's
    ///   `stimmiste` table, shaped the way codes are: lowercase hex, thirty-two of them, and they
    ///   become file names, so nothing looser.</summary>
    public static bool is_id(string text)
    {
        if (text.Length != 32) return false;
        foreach (int letter in text)
        {
            // && binds tighter than ||, so only 48–57 ('0'–'9') and 97–102 ('a'–'f') pass, and
            // uppercase hex fails.
            if (letter < 48 || letter > 57 && (letter < 97 || letter > 102)) return false;
        }

        return true;
    }

    /// <summary>A learner's OWN home among the teacher's shelves: the "l" their handle wears as a
    ///   room name, the way the free prefixes "v" and "g" mark vote and group rooms.</summary>
    public static string owner_of(string learner) => "l" + learner;

    /// <summary>Saved mp3s are still saved mp3s: the room accepts only them in theirs.</summary>
    public static bool is_mp3(TypedArrays.Uint8Array bytes)
    {
        // Accepts an "ID3" tag header or an MPEG frame sync: 0xFF, then a byte with its top three
        // bits set. Four bytes or fewer always fail, even a bare header.
        return bytes.length > 4 && (bytes[0] == 0x49 && bytes[1] == 0x44 && bytes[2] == 0x33 ||
            bytes[0] == 0xff && (bytes[1] & 0xe0) == 0xe0);
    }
}
