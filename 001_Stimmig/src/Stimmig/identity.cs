/*
 * Defines JSON-mapped records for groups, group guest links and users, each with a from_json that
 * reads named members into its fields and a to_json that writes them back under the same camelCase
 * keys. Nullable fields use the maybe readers and writers, and the two list fields of
 * user_overview are read and written one element at a time as text.
 */
namespace Stimmig;

using System.Collections.Generic;

/// <summary>
/// guest_token defaults to null, so callers may leave it out when building the record; to_json
/// still writes a guestToken key through maybe_text.
/// </summary>
internal sealed record group_overview(string id, string name, bool has_password, string? guest_token = null)
{
	public static group_overview from_json(json_value value) => new(
		json.as_text(value.member("id"), "group_overview.id"),
		json.as_text(value.member("name"), "group_overview.name"),
		json.as_flag(value.member("hasPassword"), "group_overview.hasPassword"),
		json.as_maybe_text(value.member("guestToken"), "group_overview.guestToken")
	);

	public json_value to_json() => json.record()
		.set("id", json.text(id))
		.set("name", json.text(name))
		.set("hasPassword", json.flag(has_password))
		.set("guestToken", json.maybe_text(guest_token));
}

/// <summary>
/// enabled is a bool?, so a request can leave it unset; both directions use the maybe flag helpers.
/// </summary>
internal sealed record group_guest_link_request(bool? enabled)
{
	public static group_guest_link_request from_json(json_value value) => new(
		json.as_maybe_flag(value.member("enabled"), "group_guest_link_request.enabled")
	);

	public json_value to_json() => json.record()
		.set("enabled", json.maybe_flag(enabled));
}

internal sealed record user_overview(string id, string email, string name, List<string> groups, List<string> admin_of, string? last_login, int private_pieces)
{
	public static user_overview from_json(json_value value) => new(
		json.as_text(value.member("id"), "user_overview.id"),
		json.as_text(value.member("email"), "user_overview.email"),
		json.as_text(value.member("name"), "user_overview.name"),
		json.as_list(value.member("groups"), "user_overview.groups", item => json.as_text(item, "user_overview.groups")),
		json.as_list(value.member("adminOf"), "user_overview.adminOf", item => json.as_text(item, "user_overview.adminOf")),
		json.as_maybe_text(value.member("lastLogin"), "user_overview.lastLogin"),
		json.as_whole(value.member("privatePieces"), "user_overview.privatePieces")
	);

	public json_value to_json() => json.record()
		.set("id", json.text(id))
		.set("email", json.text(email))
		.set("name", json.text(name))
		.set("groups", json.list(groups, item => json.text(item)))
		.set("adminOf", json.list(admin_of, item => json.text(item)))
		.set("lastLogin", json.maybe_text(last_login))
		.set("privatePieces", json.number(private_pieces));
}
