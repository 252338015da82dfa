/*
 * Record for a labelled link converted to and from JSON. label uses the maybe_text helpers, url
 * uses the plain text ones, and both directions use matching keys.
 */
using System;

namespace Stimmig
{
    internal sealed record link(string label, string url) : IEquatable<link>
    {
        public static link from_json(json_value value)
        {
            return new link(json.as_maybe_text(value.member("label"), "link.label"), json.as_text(value.member("url"), "link.url"));
        }

        public json_value to_json()
        {
            return json.record().set("label", json.maybe_text((this).label)).set("url", json.text((this).url));
        }
    }
}
