/*
 * Defines four immutable records that carry vote data across a JSON boundary. Each record builds
 * itself from a json_value in from_json and writes itself back in to_json, using the same
 * camelCase member names in both directions. Every reader call is also given a label made of the
 * record name and member, such as "vote_summary.songs". Nested records are read and written
 * through their own methods: vote_overview through vote_summary and membership, and vote_detail
 * through vote_poll. Deconstruct methods hand out the members in constructor order for positional
 * unpacking.
 */
using System.Collections.Generic;

namespace Stimmig;

/// <summary>
/// Pairs one vote_poll with three flags and a text value named you, all set once through the
/// constructor or init.
/// </summary>
internal sealed record vote_detail
{
    public vote_detail(vote_poll poll, bool open, bool can_manage, bool can_vote, string you)
    {
        this.poll = poll;
        this.open = open;
        this.can_manage = can_manage;
        this.can_vote = can_vote;
        this.you = you;
    }

    public vote_poll poll { get; init; }
    public bool open { get; init; }
    public bool can_manage { get; init; }
    public bool can_vote { get; init; }
    public string you { get; init; }

    /// <summary>
    /// The poll member is first checked with as_record and only then passed to vote_poll.from_json.
    /// The other members use the non-maybe readers, unlike the optional members in the records
    /// below.
    /// </summary>
    public static vote_detail from_json(json_value value) =>
        new(
            poll: vote_poll.from_json(json.as_record(value.member("poll"), "vote_detail.poll")),
            open: json.as_flag(value.member("open"), "vote_detail.open"),
            can_manage: json.as_flag(value.member("canManage"), "vote_detail.canManage"),
            can_vote: json.as_flag(value.member("canVote"), "vote_detail.canVote"),
            you: json.as_text(value.member("you"), "vote_detail.you"));

    public json_value to_json() =>
        json.record()
            .set("poll", poll.to_json())
            .set("open", json.flag(open))
            .set("canManage", json.flag(can_manage))
            .set("canVote", json.flag(can_vote))
            .set("you", json.text(you));

    /// <summary>
    /// The out parameters follow constructor order, so positional patterns line up with the
    /// constructor arguments.
    /// </summary>
    public void Deconstruct(out vote_poll poll, out bool open, out bool can_manage, out bool can_vote, out string you)
    {
        poll = this.poll;
        open = this.open;
        can_manage = this.can_manage;
        can_vote = this.can_vote;
        you = this.you;
    }
}

internal sealed record vote_summary
{
    /// <summary>
    /// secret is the only optional argument and defaults to null, so callers that do not care about
    /// it can stop after leading.
    /// </summary>
    public vote_summary(string id, string title, string group_name, string opener_name, string opened,
        string closes, bool open, int songs, int voters, bool voted, string leading, bool? secret = default)
    {
        this.id = id;
        this.title = title;
        this.group_name = group_name;
        this.opener_name = opener_name;
        this.opened = opened;
        this.closes = closes;
        this.open = open;
        this.songs = songs;
        this.voters = voters;
        this.voted = voted;
        this.leading = leading;
        this.secret = secret;
    }

    public string id { get; init; }
    public string title { get; init; }
    public string group_name { get; init; }
    public string opener_name { get; init; }
    /// <summary>
    /// opened and closes stay plain text here; this record neither parses nor checks them as times.
    /// </summary>
    public string opened { get; init; }
    public string closes { get; init; }
    public bool open { get; init; }
    public int songs { get; init; }
    public int voters { get; init; }
    public bool voted { get; init; }
    public string leading { get; init; }
    public bool? secret { get; init; }

    /// <summary>
    /// songs and voters go through as_whole into int. secret goes through as_maybe_flag, so it is
    /// the one member that can come back as null.
    /// </summary>
    public static vote_summary from_json(json_value value) =>
        new(
            id: json.as_text(value.member("id"), "vote_summary.id"),
            title: json.as_text(value.member("title"), "vote_summary.title"),
            group_name: json.as_text(value.member("groupName"), "vote_summary.groupName"),
            opener_name: json.as_text(value.member("openerName"), "vote_summary.openerName"),
            opened: json.as_text(value.member("opened"), "vote_summary.opened"),
            closes: json.as_text(value.member("closes"), "vote_summary.closes"),
            open: json.as_flag(value.member("open"), "vote_summary.open"),
            songs: json.as_whole(value.member("songs"), "vote_summary.songs"),
            voters: json.as_whole(value.member("voters"), "vote_summary.voters"),
            voted: json.as_flag(value.member("voted"), "vote_summary.voted"),
            leading: json.as_text(value.member("leading"), "vote_summary.leading"),
            secret: json.as_maybe_flag(value.member("secret"), "vote_summary.secret"));

    /// <summary>
    /// secret is always passed to maybe_flag, even when it is null. Whether a null shows up in the
    /// output as a JSON null or is left out is decided by maybe_flag, not here.
    /// </summary>
    public json_value to_json() =>
        json.record()
            .set("id", json.text(id))
            .set("title", json.text(title))
            .set("groupName", json.text(group_name))
            .set("openerName", json.text(opener_name))
            .set("opened", json.text(opened))
            .set("closes", json.text(closes))
            .set("open", json.flag(open))
            .set("songs", json.number(songs))
            .set("voters", json.number(voters))
            .set("voted", json.flag(voted))
            .set("leading", json.text(leading))
            .set("secret", json.maybe_flag(secret));

    public void Deconstruct(out string id, out string title, out string group_name, out string opener_name,
        out string opened, out string closes, out bool open, out int songs, out int voters, out bool voted,
        out string leading, out bool? secret)
    {
        id = this.id;
        title = this.title;
        group_name = this.group_name;
        opener_name = this.opener_name;
        opened = this.opened;
        closes = this.closes;
        open = this.open;
        songs = this.songs;
        voters = this.voters;
        voted = this.voted;
        leading = this.leading;
        secret = this.secret;
    }
}

/// <summary>
/// Both lists are held by reference. Record value equality compares List references, not list
/// contents, so two overviews with equal but separate lists are not equal.
/// </summary>
internal sealed record vote_overview
{
    public vote_overview(List<vote_summary> votes, List<membership> groups, bool everyone)
    {
        this.votes = votes;
        this.groups = groups;
        this.everyone = everyone;
    }

    public List<vote_summary> votes { get; init; }
    public List<membership> groups { get; init; }
    public bool everyone { get; init; }

    /// <summary>
    /// Each list element is checked with as_record under the list's own label. The element is then
    /// handed to its record's from_json, so one bad element makes the whole overview fail to
    /// convert.
    /// </summary>
    public static vote_overview from_json(json_value value) =>
        new(
            votes: json.as_list(value.member("votes"), "vote_overview.votes",
                item => vote_summary.from_json(json.as_record(item, "vote_overview.votes"))),
            groups: json.as_list(value.member("groups"), "vote_overview.groups",
                item => membership.from_json(json.as_record(item, "vote_overview.groups"))),
            everyone: json.as_flag(value.member("everyone"), "vote_overview.everyone"));

    /// <summary>
    /// Each element is written through its own to_json, so changes to vote_summary or membership
    /// output show up here without any edits.
    /// </summary>
    public json_value to_json() =>
        json.record()
            .set("votes", json.list(votes, item => item.to_json()))
            .set("groups", json.list(groups, item => item.to_json()))
            .set("everyone", json.flag(everyone));

    public void Deconstruct(out List<vote_summary> votes, out List<membership> groups, out bool everyone)
    {
        votes = this.votes;
        groups = this.groups;
        everyone = this.everyone;
    }
}

/// <summary>
/// Every member is nullable or read with a maybe reader, so a request can carry any subset of its
/// fields.
/// </summary>
internal sealed record vote_request
{
    /// <summary>
    /// most_songs has no default and must always be passed, even as null. secret, ranks and
    /// per_song default to null.
    /// </summary>
    public vote_request(string title, string about, string group, string closes,
        int? most_songs, bool? secret = default, int? ranks = default, int? per_song = default)
    {
        this.title = title;
        this.about = about;
        this.group = group;
        this.closes = closes;
        this.most_songs = most_songs;
        this.secret = secret;
        this.ranks = ranks;
        this.per_song = per_song;
    }

    public string title { get; init; }
    public string about { get; init; }
    public string group { get; init; }
    public string closes { get; init; }
    public int? most_songs { get; init; }
    public bool? secret { get; init; }
    public int? ranks { get; init; }
    public int? per_song { get; init; }

    /// <summary>
    /// The string members are read with as_maybe_text, the same maybe family that yields null for
    /// the nullable members. Code that reads title, about, group or closes should therefore allow
    /// for a missing value. The JSON keys mostSongs and perSong map to most_songs and per_song.
    /// </summary>
    public static vote_request from_json(json_value value) =>
        new(
            title: json.as_maybe_text(value.member("title"), "vote_request.title"),
            about: json.as_maybe_text(value.member("about"), "vote_request.about"),
            group: json.as_maybe_text(value.member("group"), "vote_request.group"),
            closes: json.as_maybe_text(value.member("closes"), "vote_request.closes"),
            most_songs: json.as_maybe_whole(value.member("mostSongs"), "vote_request.mostSongs"),
            secret: json.as_maybe_flag(value.member("secret"), "vote_request.secret"),
            ranks: json.as_maybe_whole(value.member("ranks"), "vote_request.ranks"),
            per_song: json.as_maybe_whole(value.member("perSong"), "vote_request.perSong"));

    /// <summary>
    /// Writes each member through the matching maybe writer, mirroring from_json key for key, so
    /// any key renamed in one method must be renamed in the other.
    /// </summary>
    public json_value to_json() =>
        json.record()
            .set("title", json.maybe_text(title))
            .set("about", json.maybe_text(about))
            .set("group", json.maybe_text(group))
            .set("closes", json.maybe_text(closes))
            .set("mostSongs", json.maybe_number(most_songs))
            .set("secret", json.maybe_flag(secret))
            .set("ranks", json.maybe_number(ranks))
            .set("perSong", json.maybe_number(per_song));

    /// <summary>
    /// Returns the members in constructor order, the same as the other Deconstruct methods in this
    /// file.
    /// </summary>
    public void Deconstruct(out string title, out string about, out string group, out string closes,
        out int? most_songs, out bool? secret, out int? ranks, out int? per_song)
    {
        title = this.title;
        about = this.about;
        group = this.group;
        closes = this.closes;
        most_songs = this.most_songs;
        secret = this.secret;
        ranks = this.ranks;
        per_song = this.per_song;
    }
}
