/*
 * Defines plain data records for notices, libraries, access settings and piece patches, and
 * converts the first two to and from json_value trees. Each from_json reads members by name and
 * passes a label string, such as "notice_entry.title", along with every value to the json helpers.
 * Each to_json builds a record with the same member names. library hands its list items to
 * notice_entry and piece_entry, so their formats nest inside its own.
 */
using System.Collections.Generic;

namespace Stimmig
{
    internal sealed record notice_entry(string title, string text, string folder, [when_given] string? group = null)
    {
        /// <summary>
        /// Only group is read through as_maybe_text, which matches its nullable type; the other
        /// three fields go through as_text.
        /// </summary>
        public static notice_entry from_json(json_value value) => new notice_entry(
            title: json.as_text(value.member("title"), "notice_entry.title"),
            text: json.as_text(value.member("text"), "notice_entry.text"),
            folder: json.as_text(value.member("folder"), "notice_entry.folder"),
            group: json.as_maybe_text(value.member("group"), "notice_entry.group"));

        /// <summary>
        /// group is written with given() instead of set(), pairing with the nullable value from
        /// maybe_text.
        /// </summary>
        public json_value to_json() => json.record()
            .set("title", json.text(this.title))
            .set("text", json.text(this.text))
            .set("folder", json.text(this.folder))
            .given("group", json.maybe_text(this.group));
    }

    internal sealed record library(string name, List<notice_entry> notices, List<piece_entry> pieces)
    {
        public static library from_json(json_value value) => new library(
            name: json.as_text(value.member("name"), "library.name"),
            notices: json.as_list<notice_entry>(value.member("notices"), "library.notices", item => notice_entry.from_json(json.as_record(item, "library.notices"))),
            pieces: json.as_list<piece_entry>(value.member("pieces"), "library.pieces", item => piece_entry.from_json(json.as_record(item, "library.pieces"))));

        public json_value to_json() => json.record()
            .set("name", json.text(this.name))
            .set("notices", json.list(this.notices, item => item.to_json()))
            .set("pieces", json.list(this.pieces, item => item.to_json()));
    }

    internal sealed record access(bool admin, string? user, List<string> groups, List<string> admin_groups)
    {
        /// <summary>
        /// Each factory builds new empty group lists, so separate access values never share a list
        /// instance.
        /// </summary>
        public static access anyone() => new access(false, null, new List<string>(), new List<string>());

        public static access administration() => new access(true, null, new List<string>(), new List<string>());

        public static access owner(string user) => new access(false, user, new List<string>(), new List<string>());
    }

    internal sealed record piece_patch(string? title, string? subtitle, double? tempo, int? order, string? folder, bool? hidden, List<string>? groups, string? share, string? shared_folder, bool? printable, bool? warmup, string? warmup_direction, string? tutorial, string? comp);
}
