/*
 * Record for one document entry converted to and from JSON. label goes through the maybe_text
 * helpers, file through the plain text ones, and both directions use the same keys.
 */
using System;

namespace Stimmig
{
    internal sealed record document_file(string label, string file) : IEquatable<document_file>
    {
        public static document_file from_json(json_value value)
        {
            return new document_file(json.as_maybe_text(value.member("label"), "document_file.label"), json.as_text(value.member("file"), "document_file.file"));
        }

        public json_value to_json()
        {
            return json.record().set("label", json.maybe_text((this).label)).set("file", json.text((this).file));
        }
    }
}
