/*
 * Converts three user-related records to and from JSON values by using the json helper class. Each
 * from_json reads the members of a JSON record by key, and passes every json.as_* call a label
 * made from the record name and the key. Each to_json builds a record with json.record() and
 * chained set calls, using the same keys, so a value written by to_json has every key that the
 * matching from_json reads. JSON keys are camelCase (countIn, hiddenShared, groupName), while the
 * C# parameters use snake_case.
 */
using System.Collections.Generic;

namespace Stimmig
{
    /// <summary>
    /// A group membership for a user, with the group id, the group name and whether the user is an
    /// admin in it. It is nested inside session_user.memberships.
    /// </summary>
    sealed record membership(string id, string name, bool admin)
    {
        /// <summary>
        /// Reads the three keys id, name and admin, in the same order as the positional parameters.
        /// It is only called by session_user.from_json, after each list item has been passed
        /// through json.as_record.
        /// </summary>
        public static membership from_json(json_value value) =>
            new membership(
                json.as_text(value.member("id"), "membership.id"),
                json.as_text(value.member("name"), "membership.name"),
                json.as_flag(value.member("admin"), "membership.admin"));

        public json_value to_json() =>
            json.record()
                .set("id", json.text(id))
                .set("name", json.text(name))
                .set("admin", json.flag(admin));
    }

    /// <summary>
    /// Session view of a signed-in user. The List and Dictionary members take part in the record's
    /// generated equality by reference, so two instances parsed from the same JSON compare as
    /// unequal unless they share those collections.
    /// </summary>
    sealed record session_user(string id,
                               string email,
                               string name,
                               List<string> groups,
                               List<membership> memberships,
                               string voice,
                               bool live,
                               bool metronome,
                               bool count_in,
                               bool tint,
                               bool cursor,
                               bool glow,
                               bool syllable,
                               int rounds,
                               string venue,
                               bool tune,
                               List<string> hidden_shared,
                               Dictionary<string, string> parts,
                               Dictionary<string, string> places,
                               Dictionary<string, string> marks,
                               Dictionary<string, string> tours)
    {
        /// <summary>
        /// The arguments must stay in the constructor's parameter order, because the call is
        /// positional. For list members the same label is passed for the list and for each item.
        /// parts, places, marks and tours are read as string-to-string maps through json.as_texts,
        /// and rounds is read as a whole number through json.as_whole.
        /// </summary>
        public static session_user from_json(json_value value) =>
            new session_user(
                json.as_text(value.member("id"), "session_user.id"),
                json.as_text(value.member("email"), "session_user.email"),
                json.as_text(value.member("name"), "session_user.name"),
                json.as_list(value.member("groups"), "session_user.groups", item => json.as_text(item, "session_user.groups")),
                json.as_list(value.member("memberships"), "session_user.memberships", item => membership.from_json(json.as_record(item, "session_user.memberships"))),
                json.as_text(value.member("voice"), "session_user.voice"),
                json.as_flag(value.member("live"), "session_user.live"),
                json.as_flag(value.member("metronome"), "session_user.metronome"),
                json.as_flag(value.member("countIn"), "session_user.countIn"),
                json.as_flag(value.member("tint"), "session_user.tint"),
                json.as_flag(value.member("cursor"), "session_user.cursor"),
                json.as_flag(value.member("glow"), "session_user.glow"),
                json.as_flag(value.member("syllable"), "session_user.syllable"),
                json.as_whole(value.member("rounds"), "session_user.rounds"),
                json.as_text(value.member("venue"), "session_user.venue"),
                json.as_flag(value.member("tune"), "session_user.tune"),
                json.as_list(value.member("hiddenShared"), "session_user.hiddenShared", item => json.as_text(item, "session_user.hiddenShared")),
                json.as_texts(value.member("parts"), "session_user.parts"),
                json.as_texts(value.member("places"), "session_user.places"),
                json.as_texts(value.member("marks"), "session_user.marks"),
                json.as_texts(value.member("tours"), "session_user.tours"));

        /// <summary>
        /// The mirror of from_json: count_in maps back to countIn and hidden_shared to
        /// hiddenShared. Each membership writes itself through membership.to_json. The maps go
        /// through json.texts, and rounds goes through json.number.
        /// </summary>
        public json_value to_json() =>
            json.record()
                .set("id", json.text(id))
                .set("email", json.text(email))
                .set("name", json.text(name))
                .set("groups", json.list(groups, item => json.text(item)))
                .set("memberships", json.list(memberships, item => item.to_json()))
                .set("voice", json.text(voice))
                .set("live", json.flag(live))
                .set("metronome", json.flag(metronome))
                .set("countIn", json.flag(count_in))
                .set("tint", json.flag(tint))
                .set("cursor", json.flag(cursor))
                .set("glow", json.flag(glow))
                .set("syllable", json.flag(syllable))
                .set("rounds", json.number(rounds))
                .set("venue", json.text(venue))
                .set("tune", json.flag(tune))
                .set("hiddenShared", json.list(hidden_shared, item => json.text(item)))
                .set("parts", json.texts(parts))
                .set("places", json.texts(places))
                .set("marks", json.texts(marks))
                .set("tours", json.texts(tours));
    }

    /// <summary>
    /// A guest in a session, with a display name, a group name and a flag named asked.
    /// </summary>
    sealed record session_guest(string name, string group_name, bool asked)
    {
        /// <summary>
        /// Reads name, groupName and asked, and maps groupName onto group_name.
        /// </summary>
        public static session_guest from_json(json_value value) =>
            new session_guest(
                json.as_text(value.member("name"), "session_guest.name"),
                json.as_text(value.member("groupName"), "session_guest.groupName"),
                json.as_flag(value.member("asked"), "session_guest.asked"));

        /// <summary>
        /// Writes the same three keys that from_json reads.
        /// </summary>
        public json_value to_json() =>
            json.record()
                .set("name", json.text(name))
                .set("groupName", json.text(group_name))
                .set("asked", json.flag(asked));
    }
}
