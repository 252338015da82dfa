/*
 * Converts a link record's non-nullable label and url text to and from json_value, using matching
 * keys for reading and writing.
 */
namespace Stimmig;

internal sealed record link_entry(string label, string url)
{
    public static link_entry from_json(json_value value) =>
        new(json.as_text(value.member("label"), "link_entry.label"),
            json.as_text(value.member("url"), "link_entry.url"));

    public json_value to_json() =>
        json.@record()
            .@set("label", json.text(label))
            .@set("url", json.text(url));
}
