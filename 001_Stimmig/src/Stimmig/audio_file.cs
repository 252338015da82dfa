/*
 * Record for one audio entry converted to and from JSON. label and part use the maybe_text helpers
 * while file uses the plain text ones, and both directions use the same three keys.
 */
using System;

namespace Stimmig
{
    internal sealed record audio_file(string label, string part, string file) : IEquatable<audio_file>
    {
        public static audio_file from_json(json_value value)
        {
            return new audio_file(json.as_maybe_text(value.member("label"), "audio_file.label"), json.as_maybe_text(value.member("part"), "audio_file.part"), json.as_text(value.member("file"), "audio_file.file"));
        }

        public json_value to_json()
        {
            return json.record().set("label", json.maybe_text((this).label)).set("part", json.maybe_text((this).part)).set("file", json.text((this).file));
        }
    }
}
