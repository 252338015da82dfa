/*
 * Holds one piece's metadata as an immutable record and converts it to and from a json_value.
 * from_json reads each camelCase member through the json helpers and passes a label naming that
 * member. to_json writes the same member names back. Nested audio, document and link items are
 * handled by their own from_json and to_json. The C# field hidden is stored under the JSON member
 * "private" in both directions.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Stimmig;

/// <summary>
/// The parameters are positional, so from_json must supply its arguments in this exact order. Many
/// neighbours share a type, such as title and subtitle or can_edit and can_manage, so swapping two
/// of them still compiles but fills the wrong fields. Record equality compares the List members by
/// reference, not by their contents. can_restore falls back to false only when code builds the
/// record directly; from_json always passes it.
/// </summary>
internal sealed record piece_entry(
    string id,
    string title,
    string subtitle,
    string folder,
    [json_name("private")] bool hidden,
    List<string> groups,
    bool personal,
    bool own,
    string owner_name,
    string group,
    string group_name,
    string shared_folder,
    bool can_edit,
    bool can_manage,
    int? order,
    double? tempo,
    bool score_edited,
    List<string> parts,
    string score,
    string? pdf,
    string? source,
    List<audio_entry> audio,
    List<document_entry> documents,
    List<link_entry> links,
    bool printable,
    bool can_files,
    bool warmup,
    string warmup_direction,
    string? tutorial,
    string comp,
    bool can_restore = false
)
{
    /// <summary>
    /// Each argument reads the member whose name appears in its label, for example "ownerName"
    /// feeds owner_name. order uses as_maybe_whole to give an int?, while tempo uses
    /// as_maybe_number to give a double?. For audio, documents and links, every list item goes
    /// through as_record before it reaches the nested type's from_json.
    /// </summary>
    public static piece_entry from_json(json_value value) => new(
        json.as_text(value.member("id"), "piece_entry.id"),
        json.as_text(value.member("title"), "piece_entry.title"),
        json.as_text(value.member("subtitle"), "piece_entry.subtitle"),
        json.as_text(value.member("folder"), "piece_entry.folder"),
        json.as_flag(value.member("private"), "piece_entry.private"),
        json.as_list(value.member("groups"), "piece_entry.groups", item => json.as_text(item, "piece_entry.groups")),
        json.as_flag(value.member("personal"), "piece_entry.personal"),
        json.as_flag(value.member("own"), "piece_entry.own"),
        json.as_text(value.member("ownerName"), "piece_entry.ownerName"),
        json.as_text(value.member("group"), "piece_entry.group"),
        json.as_text(value.member("groupName"), "piece_entry.groupName"),
        json.as_text(value.member("sharedFolder"), "piece_entry.sharedFolder"),
        json.as_flag(value.member("canEdit"), "piece_entry.canEdit"),
        json.as_flag(value.member("canManage"), "piece_entry.canManage"),
        json.as_maybe_whole(value.member("order"), "piece_entry.order"),
        json.as_maybe_number(value.member("tempo"), "piece_entry.tempo"),
        json.as_flag(value.member("scoreEdited"), "piece_entry.scoreEdited"),
        json.as_list(value.member("parts"), "piece_entry.parts", item => json.as_text(item, "piece_entry.parts")),
        json.as_text(value.member("score"), "piece_entry.score"),
        json.as_maybe_text(value.member("pdf"), "piece_entry.pdf"),
        json.as_maybe_text(value.member("source"), "piece_entry.source"),
        json.as_list(value.member("audio"), "piece_entry.audio", item => audio_entry.from_json(json.as_record(item, "piece_entry.audio"))),
        json.as_list(value.member("documents"), "piece_entry.documents", item => document_entry.from_json(json.as_record(item, "piece_entry.documents"))),
        json.as_list(value.member("links"), "piece_entry.links", item => link_entry.from_json(json.as_record(item, "piece_entry.links"))),
        json.as_flag(value.member("printable"), "piece_entry.printable"),
        json.as_flag(value.member("canFiles"), "piece_entry.canFiles"),
        json.as_flag(value.member("warmup"), "piece_entry.warmup"),
        json.as_text(value.member("warmupDirection"), "piece_entry.warmupDirection"),
        json.as_maybe_text(value.member("tutorial"), "piece_entry.tutorial"),
        json.as_text(value.member("comp"), "piece_entry.comp"),
        json.as_flag(value.member("canRestore"), "piece_entry.canRestore")
    );

    /// <summary>
    /// Writes members in the same order and under the same names that from_json reads, so a new
    /// field needs a parameter, a read line and a set line. order passes its int? to maybe_number,
    /// the same call used for the double? tempo. hidden is written back as "private".
    /// </summary>
    public json_value to_json() => json.record()
        .set("id", json.text(id))
        .set("title", json.text(title))
        .set("subtitle", json.text(subtitle))
        .set("folder", json.text(folder))
        .set("private", json.flag(hidden))
        .set("groups", json.list(groups, item => json.text(item)))
        .set("personal", json.flag(personal))
        .set("own", json.flag(own))
        .set("ownerName", json.text(owner_name))
        .set("group", json.text(group))
        .set("groupName", json.text(group_name))
        .set("sharedFolder", json.text(shared_folder))
        .set("canEdit", json.flag(can_edit))
        .set("canManage", json.flag(can_manage))
        .set("order", json.maybe_number(order))
        .set("tempo", json.maybe_number(tempo))
        .set("scoreEdited", json.flag(score_edited))
        .set("parts", json.list(parts, item => json.text(item)))
        .set("score", json.text(score))
        .set("pdf", json.maybe_text(pdf))
        .set("source", json.maybe_text(source))
        .set("audio", json.list(audio, item => item.to_json()))
        .set("documents", json.list(documents, item => item.to_json()))
        .set("links", json.list(links, item => item.to_json()))
        .set("printable", json.flag(printable))
        .set("canFiles", json.flag(can_files))
        .set("warmup", json.flag(warmup))
        .set("warmupDirection", json.text(warmup_direction))
        .set("tutorial", json.maybe_text(tutorial))
        .set("comp", json.text(comp))
        .set("canRestore", json.flag(can_restore));
}
