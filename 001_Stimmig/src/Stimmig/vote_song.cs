namespace Stimmig;

using System.Collections.Generic;

/// <summary>
/// A song someone would like practiced, as the server keeps it: the title,
/// the piece, the links people pasted, a note, and who added it when.
/// </summary>
sealed record vote_song(string id, string title,
    string piece, List<string> links, string note,
    string by, string by_name, string entered_by, string added)
{
    /// <summary>
    /// The song as it arrives off the wire.
    /// </summary>
    public static vote_song from_json(json_value value)
    {
        // byName and enteredBy arrive in camel case. Every field is required, and added stays
        // text, unparsed.
        return new vote_song(
            id: json.as_text(value.member("id"), "vote_song.id"),
            title: json.as_text(value.member("title"), "vote_song.title"),
            piece: json.as_text(value.member("piece"), "vote_song.piece"),
            links: json.as_list(
                value.member("links"), "vote_song.links",
                item => json.as_text(item, "vote_song.links")),
            note: json.as_text(value.member("note"), "vote_song.note"),
            by: json.as_text(value.member("by"), "vote_song.by"),
            by_name: json.as_text(value.member("byName"), "vote_song.byName"),
            entered_by: json.as_text(value.member("enteredBy"), "vote_song.enteredBy"),
            added: json.as_text(value.member("added"), "vote_song.added")
        );
    }

    /// <summary>
    /// The song, the way the server keeps it.
    /// </summary>
    public json_value to_json()
    {
        // The keys mirror from_json, camel case included, so a song read and written back keeps
        // the server's names.
        return json.@record()
            .@set("id", json.text(id))
            .@set("title", json.text(title))
            .@set("piece", json.text(piece))
            .@set("links", json.list(links,
                item => json.text(item)))
            .@set("note", json.text(note))
            .@set("by", json.text(by))
            .@set("byName", json.text(by_name))
            .@set("enteredBy", json.text(entered_by))
            .@set("added", json.text(added));
    }
}
