/*
 * Defines request and reply records that each mirror one JSON object, pairing a static from_json
 * that reads named members through the json helpers with a to_json that builds a record through
 * chained @set or given calls. Members read with as_maybe_text, as_maybe_flag or as_maybe_list use
 * the maybe readers, while ids read with as_text use the plain reader. Each read passes a
 * "type.member" label next to the value.
 */
using System.Collections.Generic;
using static Stimmig.json;

namespace Stimmig;

internal sealed record places_request(string places)
{
    /// <summary>
    /// The reader here is as_maybe_text, and to_json writes the field back with the matching
    /// maybe_text, so both directions use the maybe form of the same member.
    /// </summary>
    public static places_request from_json(json_value value) =>
        new places_request(json.as_maybe_text(value.member("places"), "places_request.places"));

    public json_value to_json() =>
        @record().@set("places", maybe_text(places));
}

internal sealed record marks_request(string marks)
{
    public static marks_request from_json(json_value value) =>
        new marks_request(json.as_maybe_text(value.member("marks"), "marks_request.marks"));

    public json_value to_json() =>
        @record().@set("marks", maybe_text(marks));
}

internal sealed record part_request(string part)
{
    public static part_request from_json(json_value value) =>
        new part_request(json.as_maybe_text(value.member("part"), "part_request.part"));

    public json_value to_json() =>
        @record().@set("part", maybe_text(part));
}

internal sealed record signup_request(bool? enabled)
{
    /// <summary>
    /// enabled is a nullable bool read with as_maybe_flag and written with maybe_flag.
    /// </summary>
    public static signup_request from_json(json_value value) =>
        new signup_request(json.as_maybe_flag(value.member("enabled"), "signup_request.enabled"));

    public json_value to_json() =>
        @record().@set("enabled", maybe_flag(enabled));
}

internal sealed record group_request(string name)
{
    public static group_request from_json(json_value value) =>
        new group_request(json.as_maybe_text(value.member("name"), "group_request.name"));

    public json_value to_json() =>
        @record().@set("name", maybe_text(name));
}

internal sealed record made_group(string id)
{
    /// <summary>
    /// Unlike the request records, id is read with as_text rather than as_maybe_text and written
    /// with text.
    /// </summary>
    public static made_group from_json(json_value value) =>
        new made_group(json.as_text(value.member("id"), "made_group.id"));

    public json_value to_json() =>
        @record().@set("id", text(id));
}

internal sealed record group_password_request(string password)
{
    public static group_password_request from_json(json_value value) =>
        new group_password_request(json.as_maybe_text(value.member("password"), "group_password_request.password"));

    public json_value to_json() =>
        @record().@set("password", maybe_text(password));
}

internal sealed record user_request(string email, List<string> groups, bool? invite, List<string> admin_of)
{
    /// <summary>
    /// The JSON member adminOf fills the admin_of field; each list item is read with as_text under
    /// the list's own label.
    /// </summary>
    public static user_request from_json(json_value value) =>
        new user_request(
            json.as_maybe_text(value.member("email"), "user_request.email"),
            json.as_maybe_list<string>(value.member("groups"), "user_request.groups", item => json.as_text(item, "user_request.groups")),
            json.as_maybe_flag(value.member("invite"), "user_request.invite"),
            json.as_maybe_list<string>(value.member("adminOf"), "user_request.adminOf", item => json.as_text(item, "user_request.adminOf")));

    public json_value to_json() =>
        @record()
            .@set("email", maybe_text(email))
            .@set("groups", maybe_list<string>(groups, item => text(item)))
            .@set("invite", maybe_flag(invite))
            .@set("adminOf", maybe_list<string>(admin_of, item => text(item)));
}

internal sealed record made_user(string id, [when_given] string preview, [when_given] string warning)
{
    public static made_user from_json(json_value value) =>
        new made_user(
            json.as_text(value.member("id"), "made_user.id"),
            json.as_maybe_text(value.member("preview"), "made_user.preview"),
            json.as_maybe_text(value.member("warning"), "made_user.warning"));

    public json_value to_json() =>
        @record()
            .@set("id", text(id))
            .given("preview", maybe_text(preview))
            .given("warning", maybe_text(warning));
}
