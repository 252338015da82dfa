/*
 * Converts a document record's non-nullable label and file text to and from json_value, using the
 * same keys for reading and writing.
 */
namespace Stimmig;

internal sealed record document_entry(string label, string file)
{
    public static document_entry from_json(json_value value) =>
        new(json.as_text(value.member("label"), "document_entry.label"),
            json.as_text(value.member("file"), "document_entry.file"));

    public json_value to_json() =>
        json.@record()
            .@set("label", json.text(label))
            .@set("file", json.text(file));
}
