/*
 * Converts a named guest and a waiting-list entry to and from json_value. Unlike the optional
 * request records, every field is required: reads go through as_text and as_flag, and writes use
 * @set with text and flag, so each record writes exactly the keys it reads.
 */
namespace Stimmig
{
    sealed record guest_named(string name, bool asked)
    {
        public static guest_named from_json(json_value value) =>
            new guest_named(
                json.as_text(value.member("name"), "guest_named.name"),
                json.as_flag(value.member("asked"), "guest_named.asked"));

        public json_value to_json() =>
            json.@record()
                .@set("name", json.text(name))
                .@set("asked", json.flag(asked));
    }

    /// <summary>
    /// Every field is a string, including asked, which guest_named holds as a bool; the two asked
    /// members are read and written with different helpers.
    /// </summary>
    sealed record waiting_entry(
        string id,
        string name,
        string email,
        string group,
        string group_name,
        string asked)
    {
        /// <summary>
        /// Only groupName differs from its property name group_name; the other five keys match the
        /// parameters directly.
        /// </summary>
        public static waiting_entry from_json(json_value value) =>
            new waiting_entry(
                json.as_text(value.member("id"), "waiting_entry.id"),
                json.as_text(value.member("name"), "waiting_entry.name"),
                json.as_text(value.member("email"), "waiting_entry.email"),
                json.as_text(value.member("group"), "waiting_entry.group"),
                json.as_text(value.member("groupName"), "waiting_entry.groupName"),
                json.as_text(value.member("asked"), "waiting_entry.asked"));

        /// <summary>
        /// Writes the same six keys from_json reads, so a change to one key must be made in both
        /// methods.
        /// </summary>
        public json_value to_json() =>
            json.@record()
                .@set("id", json.text(id))
                .@set("name", json.text(name))
                .@set("email", json.text(email))
                .@set("group", json.text(group))
                .@set("groupName", json.text(group_name))
                .@set("asked", json.text(asked));
    }
}
