/*
 * Maps two mail settings records to and from json_value trees: mail_request, whose fields are all
 * nullable, and mail_overview, whose fields are required apart from passwordVariable. Each
 * from_json reads members under camelCase JSON keys, and each to_json writes the same keys, so
 * what to_json writes carries every key its from_json reads.
 */
namespace Stimmig;


internal sealed record mail_request(string? host, int? port, string? user, string? password, string? from, string? public_url)
{
	/// <summary>
	/// Each field is read with an as_maybe_ reader to match its nullable type, with a
	/// "mail_request.key" label that uses the JSON key rather than the C# property name.
	/// </summary>
	public static mail_request from_json(json_value value) => new(
		json.as_maybe_text(value.member("host"), "mail_request.host"),
		json.as_maybe_whole(value.member("port"), "mail_request.port"),
		json.as_maybe_text(value.member("user"), "mail_request.user"),
		json.as_maybe_text(value.member("password"), "mail_request.password"),
		json.as_maybe_text(value.member("from"), "mail_request.from"),
		json.as_maybe_text(value.member("publicUrl"), "mail_request.publicUrl")
	);

	/// <summary>
	/// Port goes through maybe_number because it is an int?, and the password is written along with
	/// the other fields.
	/// </summary>
	public json_value to_json() => json.record()
		.set("host", json.maybe_text(host))
		.set("port", json.maybe_number(port))
		.set("user", json.maybe_text(user))
		.set("password", json.maybe_text(password))
		.set("from", json.maybe_text(from))
		.set("publicUrl", json.maybe_text(public_url));
}

internal sealed record mail_overview(string host, int port, string user, string from, string public_url, bool has_password, string? password_variable, bool password_missing)
{
	/// <summary>
	/// There is no password member here; only the hasPassword and passwordMissing flags and the
	/// optional passwordVariable are read.
	/// </summary>
	public static mail_overview from_json(json_value value) => new(
		json.as_text(value.member("host"), "mail_overview.host"),
		json.as_whole(value.member("port"), "mail_overview.port"),
		json.as_text(value.member("user"), "mail_overview.user"),
		json.as_text(value.member("from"), "mail_overview.from"),
		json.as_text(value.member("publicUrl"), "mail_overview.publicUrl"),
		json.as_flag(value.member("hasPassword"), "mail_overview.hasPassword"),
		json.as_maybe_text(value.member("passwordVariable"), "mail_overview.passwordVariable"),
		json.as_flag(value.member("passwordMissing"), "mail_overview.passwordMissing")
	);

	public json_value to_json() => json.record()
		.set("host", json.text(host))
		.set("port", json.number(port))
		.set("user", json.text(user))
		.set("from", json.text(from))
		.set("publicUrl", json.text(public_url))
		.set("hasPassword", json.flag(has_password))
		.set("passwordVariable", json.maybe_text(password_variable))
		.set("passwordMissing", json.flag(password_missing));
}
