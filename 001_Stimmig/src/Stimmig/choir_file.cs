/*
 * Maps a choir record with an optional name and an optional notices list to and from json_value;
 * each notice converts itself through notice_file.
 */
using System.Collections.Generic;

namespace Stimmig;

internal sealed record choir_file(string? name = null, List<notice_file>? notices = null)
{
    public static choir_file from_json(json_value value) =>
        new(json.as_maybe_text(value.member("name"), "choir_file.name"),
            json.as_maybe_list<notice_file>(value.member("notices"), "choir_file.notices",
                item => notice_file.from_json(json.as_record(item, "choir_file.notices"))));

    public json_value to_json() =>
        json.@record()
            .@set("name", json.maybe_text(name))
            .@set("notices", json.maybe_list<notice_file>(notices, item => item.to_json()));
}
