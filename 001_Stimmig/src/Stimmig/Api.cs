using System.Threading.Tasks;

namespace Stimmig;

using static json;

/// <summary>
/// One song proposed for a vote.
/// </summary>
internal sealed record song_request(
    string piece,
    string title,
    List<string> links,
    string note,
    string for_user,
    string for_name)
{
    /// <summary>
    /// Reads one from JSON.
    /// </summary>
    public static song_request from_json(json_value value) => new(
        value.member("piece").as_maybe_text("song_request.piece"),
        value.member("title").as_maybe_text("song_request.title"),
        value.member("links").as_maybe_list(
            "song_request.links", item => item.as_text("song_request.links")),
        value.member("note").as_maybe_text("song_request.note"),
        value.member("forUser").as_maybe_text("song_request.forUser"),
        value.member("forName").as_maybe_text("song_request.forName"));

    /// <summary>
    /// Writes it as JSON.
    /// </summary>
    public json_value to_json() => record()
        .set("piece", maybe_text(piece))
        .set("title", maybe_text(title))
        .set("links", maybe_list(links, item => text(item)))
        .set("note", maybe_text(note))
        .set("forUser", maybe_text(for_user))
        .set("forName", maybe_text(for_name));
}

/// <summary>
/// One ballot cast on a vote.
/// </summary>
internal sealed record ballot_request(string three, string two, string one, List<string>? picks = null)
{
    // The picks are the whole ballot when sent; the columns stay for a
    // client that sends none.
    /// <summary>
    /// Reads one from JSON.
    /// </summary>
    public static ballot_request from_json(json_value value) => new(
        value.member("three").as_maybe_text("ballot_request.three"),
        value.member("two").as_maybe_text("ballot_request.two"),
        value.member("one").as_maybe_text("ballot_request.one"),
        value.member("picks").as_maybe_list(
            "ballot_request.picks", item => item.as_text("ballot_request.picks")));

    /// <summary>
    /// Writes it as JSON.
    /// </summary>
    public json_value to_json() => record()
        .set("three", maybe_text(three)).set("two", maybe_text(two)).set("one", maybe_text(one))
        .set("picks", maybe_list(picks, item => text(item)));
}

/// <summary>
/// One post written under a vote.
/// </summary>
internal sealed record post_request(string text)
{
    /// <summary>
    /// Reads one from JSON.
    /// </summary>
    public static post_request from_json(json_value value) =>
        new(value.member("text").as_maybe_text("post_request.text"));

    /// <summary>
    /// Writes it as JSON.
    /// </summary>
    public json_value to_json() => record()
        .set("text", maybe_text(text));
}

/// <summary>
/// The votes' calls, each sent as a request to the server.
/// </summary>
internal sealed class votes_requests : request_sender, votes_api
{
    public votes_requests(transport send) : base(send)
    {
    }

    public async Task<vote_overview> votes() =>
        vote_overview.from_json((await ask("GET", "/api/votes", null)).as_record("vote_overview"));

    public async Task<vote_detail> open_vote(vote_request asked) =>
        vote_detail.from_json((await ask("POST", "/api/votes", as_json(asked.to_json()))).as_record("vote_detail"));

    public async Task<vote_detail> vote(string id) =>
        vote_detail.from_json((await ask("GET", "/api/votes/" + part(id), null)).as_record("vote_detail"));

    public async Task<vote_detail> change_vote(string id, vote_request asked) =>
        vote_detail.from_json((await ask("PUT", "/api/votes/" + part(id), as_json(asked.to_json()))).as_record("vote_detail"));

    public async Task<vote_detail> end_vote(string id) =>
        vote_detail.from_json((await ask("POST", "/api/votes/" + part(id) + "/end", null)).as_record("vote_detail"));

    public async Task remove_vote(string id)
    {
        await ask("DELETE", "/api/votes/" + part(id), null);
    }

    public async Task<vote_detail> propose(string id, song_request asked) =>
        vote_detail.from_json((await ask("POST", "/api/votes/" + part(id) + "/songs", as_json(asked.to_json()))).as_record("vote_detail"));

    public async Task<vote_detail> withdraw(string id, string song) =>
        vote_detail.from_json((await ask("DELETE", "/api/votes/" + part(id) + "/songs/" + part(song), null)).as_record("vote_detail"));

    public async Task<vote_detail> cast(string id, ballot_request asked) =>
        vote_detail.from_json((await ask("PUT", "/api/votes/" + part(id) + "/ballot", as_json(asked.to_json()))).as_record("vote_detail"));

    public async Task<vote_detail> write(string id, post_request asked) =>
        vote_detail.from_json((await ask("POST", "/api/votes/" + part(id) + "/posts", as_json(asked.to_json()))).as_record("vote_detail"));

    public async Task<vote_detail> unwrite(string id, string post) =>
        vote_detail.from_json((await ask("DELETE", "/api/votes/" + part(id) + "/posts/" + part(post), null)).as_record("vote_detail"));
}

/// <summary>
/// The picks as their rules read them: how many to make, how many an
/// entry may hold, and what each is worth.
/// </summary>
internal static class vote_rules
{
    public const int usual_ranks = 3;
    public const int fewest_ranks = 1;
    public const int most_ranks = 200;

    public static int ranks(vote_poll poll) => poll.ranks ?? usual_ranks;

    public static int per_song(vote_poll poll) => poll.per_song ?? 1;

    /// <summary>Whether no song is picked more often than the poll allows.</summary>
    /// <returns>
    /// Whether each song is picked only as often as <c>per_song</c> says;
    /// a cap of <c>0</c> allows any.
    /// </returns>
    public static bool fits(vote_poll poll, string[] given)
    {
        int cap = per_song(poll);
        if (cap == 0)
        {
            return true;
        }
        for (int index = 0; index < given.Length; index++)
        {
            // Blank picks are never counted against the cap.
            if (given[index].Length > 0 && given.Count(song => song == given[index]) > cap)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>A ballot's picks, padded or cut to the poll's number of ranks; without picks, the three, two and one columns stand in.</summary>
    public static string[] picks(vote_poll poll, vote_ballot ballot)
    {
        // Picks sent with the ballot take precedence over the three columns. The columns stand in
        // their order as the first, second and third ranks.
        List<string> given = ballot.picks ?? [ballot.three, ballot.two, ballot.one];
        return Enumerable.Range(0, ranks(poll))
            .Select(index => index < given.Count ? given[index] : "")
            .ToArray();
    }

    /// <summary>
    /// The points a ballot gives a song: each pick of it is worth the
    /// number of ranks less its place.
    /// </summary>
    public static int given(vote_poll poll, vote_ballot ballot, string song)
    {
        // A blank song earns nothing, even though the padding blanks match it.
        if (song.Length == 0)
        {
            return 0;
        }
        string[] ranked_picks = picks(poll, ballot);
        int worth = 0;
        for (int index = 0; index < ranked_picks.Length; index++)
        {
            if (ranked_picks[index] == song)
            {
                // With 3 ranks, the first place is worth 3, the second 2 and the third 1. A song
                // picked twice earns both places' points.
                worth += ranks(poll) - index;
            }
        }
        return worth;
    }

    /// <summary>
    /// Picks made for <paramref name="from"/> ranks carried over to
    /// <paramref name="to"/> of them. Growing pads with blanks; shrinking
    /// recasts the songs by the weight they held, each at most
    /// <paramref name="per_song"/> times, and leaves a rank blank where no
    /// song has weight left.
    /// </summary>
    /// <param name="given">The picks going.</param>
    /// <param name="from">The number of columns going.</param>
    /// <param name="to">The number of columns coming.</param>
    /// <param name="per_song">How many ranks one song may hold; <c>0</c> means no limit.</param>
    /// <returns><paramref name="to"/> song names, one per rank, with an empty string where a rank is blank.</returns>
    public static string[] refit(string[] given, int from, int to, int per_song)
    {
        // Growing keeps every pick in its place and pads the new ranks with blanks. Picks beyond
        // `to` are cut, so equal counts return the picks unchanged.
        if (to >= from)
        {
            return Enumerable.Range(0, to)
                .Select(index => index < given.Length ? given[index] : "")
                .ToArray();
        }
        List<string> cast = [];
        foreach (string song in given)
        {
            if (song.Length > 0 && !cast.Contains(song))
            {
                cast.Add(song);
            }
        }
        // Each song's weight under the old ranks is the sum of `from - index` over its places. For
        // [A, B, C] at 3 ranks, that gives A 3, B 2 and C 1. Only the first `from` places count.
        int[] held = cast
            .Select(song => Enumerable.Range(0, Math.Min(from, given.Length))
                .Where(index => given[index] == song)
                .Sum(index => from - index))
            .ToArray();
        // `stood` is the total weight of `from` ranks and `needed` is that of `to` ranks. For 3
        // ranks to 2, these are 6 and 3.
        int stood = from * (from + 1) / 2;
        int needed = to * (to + 1) / 2;
        int[] weights = cast.Select(song => 0).ToArray();
        int[] casts = cast.Select(song => 0).ToArray();
        string[] refitted = new string[to];
        for (int column = 0; column < to; column++)
        {
            int best = -1;
            for (int entry = 0; entry < cast.Count; entry++)
            {
                // A song already cast `per_song` times is passed over. A cap of 0 sets no limit.
                if (per_song > 0 && casts[entry] >= per_song)
                {
                    continue;
                }
                // `held * needed - weights * stood` compares the share a song held with the share
                // it has been given so far. Multiplying across avoids fractions. The song furthest
                // behind wins the rank, and a tie goes to the song that held more. For [A, B, C]
                // going from 3 to 2 ranks, rank one scores A 9, B 6 and C 3, so A takes it and its
                // weight becomes 2. Rank two then scores A 9 - 12 = -3, B 6 and C 3, so B takes
                // it.
                if (best < 0
                    || held[entry] * needed - weights[entry] * stood > held[best] * needed - weights[best] * stood
                    || (held[entry] * needed - weights[entry] * stood == held[best] * needed - weights[best] * stood
                        && held[entry] > held[best]))
                {
                    best = entry;
                }
            }
            // A song that already has its share or more is not placed again, so the rank stays
            // blank.
            if (best >= 0 && held[best] * needed - weights[best] * stood <= 0)
            {
                best = -1;
            }
            refitted[column] = best < 0 ? "" : cast[best];
            if (best >= 0)
            {
                // Each rank adds its own worth, `to - column`, to the song that takes it.
                weights[best] += to - column;
                casts[best]++;
            }
        }
        return refitted;
    }

    /// <summary>A song's points summed over the poll's ballots.</summary>
    public static int points(vote_poll poll, string song) =>
        poll.ballots.Sum(ballot => given(poll, ballot, song));

    /// <summary>
    /// The poll's songs in the order the ranking puts them: the most points
    /// given and then the offered sooner.
    /// </summary>
    public static List<vote_song> ranked(vote_poll poll) =>
        Enumerable.Range(0, poll.songs.Count)
            .OrderByDescending(index => points(poll, poll.songs[index].id))
            .ThenBy(index => index)
            .Select(index => poll.songs[index])
            .ToList();
}

/// <summary>
/// A sound read from a WAV file: its channels and its sample rate.
/// </summary>
internal sealed record wav_sound(List<TypedArrays.Float32Array> channels, int rate);

/// <summary>
/// Writes and reads 16-bit PCM WAV files.
/// </summary>
internal static class wav
{
    /// <summary>Lays down a 16-bit PCM WAV file of up to two of these channels at a rate.</summary>
    public static TypedArrays.Uint8Array file(TypedArrays.Float32Array[] channels, int rate)
    {
        // At most two channels are written. The frame count comes from the first channel.
        int streams = Math.Min(2, channels.Length);
        int frames = channels[0].length;
        // The file is a 44-byte header followed by 2 bytes per sample per channel. For 100 stereo
        // frames, that is 44 + 400 = 444 bytes.
        TypedArrays.Uint8Array bytes = new(44 + (frames * streams * 2));
        void text(int at, string said)
        {
            for (int at_col = 0; at_col < said.Length; at_col++)
            {
                bytes[at + at_col] = said[at_col];
            }
        }
        void number(int at, int value, int size)
        {
            for (int by = 0; by < size; by++)
            {
                // Values are written low byte first. Masking each byte also writes a negative
                // sample in two's complement.
                bytes[at + by] = (value >> (8 * by)) & 0xFF;
            }
        }
        text(0, "RIFF");
        // The RIFF size counts everything after its own 8 bytes. For the same 100 stereo frames,
        // it is 36 + 400 = 436.
        number(4, 36 + frames * streams * 2, 4);
        text(8, "WAVE");
        text(12, "fmt ");
        // These fields are the fmt chunk's 16-byte length, format 1 (PCM), the channel count, the
        // sample rate, the bytes per second, the bytes per frame and 16 bits per sample.
        number(16, 16, 4);
        number(20, 1, 2);
        number(22, streams, 2);
        number(24, rate, 4);
        number(28, rate * streams * 2, 4);
        number(32, streams * 2, 2);
        number(34, 16, 2);
        text(36, "data");
        number(40, frames * streams * 2, 4);
        int at_sample = 44;
        for (int sample = 0; sample < frames; sample++)
        {
            for (int side = 0; side < streams; side++)
            {
                double level = Math.Max(-1.0, Math.Min(1.0, channels[side][sample]));
                // Levels are clamped to [-1, 1], and negatives scale by 32768 while positives
                // scale by 32767. As a result, -1 becomes -32768 and 1 becomes 32767, so both ends
                // fit in 16 bits.
                number(at_sample, (int)(level < 0 ? level * 32768 : level * 32767), 2);
                at_sample += 2;
            }
        }
        return bytes;
    }

    /// <summary>Reads a file's sound back: <c>null</c> for what is not a 16-bit PCM WAV.</summary>
    public static wav_sound? read(TypedArrays.Uint8Array bytes)
    {
        int number(int at, int size)
        {
            int value = 0;
            for (int by = 0; by < size; by++)
            {
                value |= bytes[at + by] << (8 * by);
            }
            return value;
        }
        bool said(int at, string text)
        {
            for (int index = 0; index < text.Length; index++)
            {
                if (bytes[at + index] != text[index])
                {
                    return false;
                }
            }
            return true;
        }
        if (bytes.length < 44 || !said(0, "RIFF") || !said(8, "WAVE"))
        {
            return null;
        }
        int streams = 0;
        int rate = 0;
        int at_id = 12;
        while (at_id + 8 <= bytes.length)
        {
            int size = number(at_id + 4, 4);
            // A size with its top byte at 0x80 or above reads as negative once it is shifted into
            // an int, and the file is then refused.
            if (size < 0)
            {
                return null;
            }
            if (said(at_id, "fmt ") && at_id + 24 <= bytes.length)
            {
                // Only format 1 (PCM) at 16 bits per sample is accepted. A fmt chunk shorter than
                // 24 bytes into the file is passed over as an unknown chunk.
                if (number(at_id + 8, 2) != 1 || number(at_id + 22, 2) != 16)
                {
                    return null;
                }
                streams = number(at_id + 10, 2);
                rate = number(at_id + 12, 4);
            }
            else if (said(at_id, "data") && streams > 0)
            {
                // The frame count is bounded by the bytes actually present, so a data size larger
                // than the file reads only what is there.
                int frames = Math.Min(size, bytes.length - at_id - 8) / (2 * streams);
                List<TypedArrays.Float32Array> channels = Enumerable.Range(0, streams)
                    .Select(channel => new TypedArrays.Float32Array(frames)).ToList();
                for (int sample = 0; sample < frames; sample++)
                {
                    for (int side = 0; side < streams; side++)
                    {
                        int heard = number(at_id + 8 + (2 * ((sample * streams) + side)), 2);
                        // 0x8000 and above are negative in 16 bits. For example, 0xFFFF reads as
                        // -1 and becomes -1/32768.
                        channels[side][sample] = (heard >= 0x8000 ? heard - 0x10000 : heard) / 32768.0;
                    }
                }
                return new wav_sound(channels, rate);
            }
            // Chunks are padded to an even length, so an odd size skips one more byte.
            at_id += 8 + size + (size & 1);
        }
        return null;
    }
}
