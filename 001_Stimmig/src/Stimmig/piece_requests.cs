/*
 * Defines request records whose fields are all optional and can be converted both ways between
 * them and JSON values through the json helpers. Each record's from_json reads one member per
 * field with a json.as_maybe_* reader and passes a label naming the record and the JSON key. Its
 * to_json builds a record with json.record() and writes the fields back under the same keys.
 * notices_request and choir_request hold lists of notice_request, so they parse and write those
 * items through notice_request's own methods.
 */
using System.Collections.Generic;

namespace Stimmig;

/// <summary>
/// The C# names hidden and shared_folder map to the JSON keys "private" and "sharedFolder", and
/// warmup_direction maps to "warmupDirection"; every other field uses its own name as the key.
/// </summary>
internal sealed record piece_request(
    string? title,
    string? subtitle,
    int? order,
    double? tempo,
    string? folder,
    [json_name("private")] bool? hidden,
    List<string>? groups,
    string? share,
    string? shared_folder,
    bool? printable,
    bool? warmup,
    string? warmup_direction,
    string? tutorial,
    string? comp
)
{
    /// <summary>
    /// Each JSON member goes through a json.as_maybe_* reader; order is read as a whole number into
    /// int?, and tempo as a number into double?. Each entry of groups is read as text with
    /// json.as_text, labelled "piece_request.groups".
    /// </summary>
    public static piece_request from_json(json_value value) =>
        new(
            json.as_maybe_text(value.member("title"), "piece_request.title"),
            json.as_maybe_text(value.member("subtitle"), "piece_request.subtitle"),
            json.as_maybe_whole(value.member("order"), "piece_request.order"),
            json.as_maybe_number(value.member("tempo"), "piece_request.tempo"),
            json.as_maybe_text(value.member("folder"), "piece_request.folder"),
            json.as_maybe_flag(value.member("private"), "piece_request.private"),
            json.as_maybe_list(value.member("groups"), "piece_request.groups", item => json.as_text(item, "piece_request.groups")),
            json.as_maybe_text(value.member("share"), "piece_request.share"),
            json.as_maybe_text(value.member("sharedFolder"), "piece_request.sharedFolder"),
            json.as_maybe_flag(value.member("printable"), "piece_request.printable"),
            json.as_maybe_flag(value.member("warmup"), "piece_request.warmup"),
            json.as_maybe_text(value.member("warmupDirection"), "piece_request.warmupDirection"),
            json.as_maybe_text(value.member("tutorial"), "piece_request.tutorial"),
            json.as_maybe_text(value.member("comp"), "piece_request.comp"));

    /// <summary>
    /// order is written with json.maybe_number, the same writer tempo uses, and is read back by
    /// as_maybe_whole in from_json. The keys written here match the keys that from_json reads.
    /// </summary>
    public json_value to_json() =>
        json.record()
            .set("title", json.maybe_text(title))
            .set("subtitle", json.maybe_text(subtitle))
            .set("order", json.maybe_number(order))
            .set("tempo", json.maybe_number(tempo))
            .set("folder", json.maybe_text(folder))
            .set("private", json.maybe_flag(hidden))
            .set("groups", json.maybe_list(groups, item => json.text(item)))
            .set("share", json.maybe_text(share))
            .set("sharedFolder", json.maybe_text(shared_folder))
            .set("printable", json.maybe_flag(printable))
            .set("warmup", json.maybe_flag(warmup))
            .set("warmupDirection", json.maybe_text(warmup_direction))
            .set("tutorial", json.maybe_text(tutorial))
            .set("comp", json.maybe_text(comp));
}

/// <summary>
/// A link carries an optional url and label that are read and written under keys of the same names.
/// </summary>
internal sealed record link_request(string? url, string? label)
{
    public static link_request from_json(json_value value) =>
        new(
            json.as_maybe_text(value.member("url"), "link_request.url"),
            json.as_maybe_text(value.member("label"), "link_request.label"));

    public json_value to_json() =>
        json.record()
            .set("url", json.maybe_text(url))
            .set("label", json.maybe_text(label));
}

/// <summary>
/// group is the only field with a default of null and the [when_given] attribute, so callers may
/// leave it out of the constructor.
/// </summary>
internal sealed record notice_request(string? title, string? text, string? folder, [when_given] string? group = null)
{
    public static notice_request from_json(json_value value) =>
        new(
            json.as_maybe_text(value.member("title"), "notice_request.title"),
            json.as_maybe_text(value.member("text"), "notice_request.text"),
            json.as_maybe_text(value.member("folder"), "notice_request.folder"),
            json.as_maybe_text(value.member("group"), "notice_request.group"));

    /// <summary>
    /// Every other field is written with set, but group is written with given, in step with its
    /// [when_given] marking.
    /// </summary>
    public json_value to_json() =>
        json.record()
            .set("title", json.maybe_text(title))
            .set("text", json.maybe_text(text))
            .set("folder", json.maybe_text(folder))
            .given("group", json.maybe_text(group));
}

/// <summary>
/// Each element of notices must pass json.as_record before it is handed to
/// notice_request.from_json, so each list entry is parsed as a full notice.
/// </summary>
internal sealed record notices_request(string? group, List<notice_request>? notices)
{
    public static notices_request from_json(json_value value) =>
        new(
            json.as_maybe_text(value.member("group"), "notices_request.group"),
            json.as_maybe_list(value.member("notices"), "notices_request.notices", item => notice_request.from_json(json.as_record(item, "notices_request.notices"))));

    public json_value to_json() =>
        json.record()
            .set("group", json.maybe_text(group))
            .set("notices", json.maybe_list(notices, item => item.to_json()));
}

/// <summary>
/// choir_request parses and writes its notices the same way as notices_request, but pairs the list
/// with name instead of group.
/// </summary>
internal sealed record choir_request(string? name, List<notice_request>? notices)
{
    public static choir_request from_json(json_value value) =>
        new(
            json.as_maybe_text(value.member("name"), "choir_request.name"),
            json.as_maybe_list(value.member("notices"), "choir_request.notices", item => notice_request.from_json(json.as_record(item, "choir_request.notices"))));

    public json_value to_json() =>
        json.record()
            .set("name", json.maybe_text(name))
            .set("notices", json.maybe_list(notices, item => item.to_json()));
}
