/*
 * Converts an audio record of label, optional part and file to and from json_value, using the same
 * three keys in both directions.
 */
namespace Stimmig;

internal sealed record audio_entry(string label, string? part, string file)
{
    public static audio_entry from_json(json_value value) =>
        new(json.as_text(value.member("label"), "audio_entry.label"),
            json.as_maybe_text(value.member("part"), "audio_entry.part"),
            json.as_text(value.member("file"), "audio_entry.file"));

    public json_value to_json() =>
        json.@record()
            .@set("label", json.text(label))
            .@set("part", json.maybe_text(part))
            .@set("file", json.text(file));
}
