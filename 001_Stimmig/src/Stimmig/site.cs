/*
 * Defines the records that move as JSON for the session state, login, email links, tokens and
 * guest entries. Each record builds itself in a static from_json from named members and writes the
 * same members back in to_json. JSON keys are camelCase (mailTest, adminOnly) while fields are
 * snake_case, so a key renamed in one method must also be renamed in the other for a round trip to
 * keep its values. Nullable fields go through the as_maybe_* readers and the maybe_* writers.
 */
namespace Stimmig
{
    /// <summary>
    /// The user and guest members are nested records that convert themselves through session_user
    /// and session_guest.
    /// </summary>
    internal sealed record site_session(bool authenticated, bool admin, session_user? user = null, bool mail = false, bool mail_test = false, bool password = false, session_guest? guest = null)
    {
        public static site_session from_json(json_value value)
        {
            var authenticated = json.as_flag(value.member("authenticated"), "site_session.authenticated");
            var admin = json.as_flag(value.member("admin"), "site_session.admin");
            // Only the raw record is fetched here; it is converted further down, and only when it
            // is not null.
            var user = json.as_maybe_record(value.member("user"), "site_session.user");
            var mail = json.as_flag(value.member("mail"), "site_session.mail");
            var mail_test = json.as_flag(value.member("mailTest"), "site_session.mailTest");
            var password = json.as_flag(value.member("password"), "site_session.password");
            var guest = json.as_maybe_record(value.member("guest"), "site_session.guest");

            // Arguments are positional, so mail, mail_test and password must follow user in the
            // primary constructor's order, or flags end up swapped.
            return new site_session(authenticated, admin, user == null ? null : session_user.from_json(user), mail, mail_test, password, guest == null ? null : session_guest.from_json(guest));
        }

        /// <summary>
        /// A missing user or guest is written as json.nothing(), so the key is still present in the
        /// output rather than dropped.
        /// </summary>
        public json_value to_json() => json.record().set("authenticated", json.flag(authenticated)).set("admin", json.flag(admin)).set("user", user == null ? json.nothing() : user.to_json()).set("mail", json.flag(mail)).set("mailTest", json.flag(mail_test)).set("password", json.flag(password)).set("guest", guest == null ? json.nothing() : guest.to_json());
    }

    internal sealed record login_request(string? password, bool? remember, bool? admin_only = false)
    {
        /// <summary>
        /// The default of false for admin_only does not apply here, because as_maybe_flag's result
        /// is passed straight through and may be null.
        /// </summary>
        public static login_request from_json(json_value value) => new login_request(json.as_maybe_text(value.member("password"), "login_request.password"), json.as_maybe_flag(value.member("remember"), "login_request.remember"), json.as_maybe_flag(value.member("adminOnly"), "login_request.adminOnly"));

        public json_value to_json() => json.record().set("password", json.maybe_text(password)).set("remember", json.maybe_flag(remember)).set("adminOnly", json.maybe_flag(admin_only));
    }

    internal sealed record signed_in(bool admin)
    {
        public static signed_in from_json(json_value value) => new signed_in(json.as_flag(value.member("admin"), "signed_in.admin"));

        public json_value to_json() => json.record().set("admin", json.flag(admin));
    }

    internal sealed record email_request(string? email)
    {
        public static email_request from_json(json_value value) => new email_request(json.as_maybe_text(value.member("email"), "email_request.email"));

        public json_value to_json() => json.record().set("email", json.maybe_text(email));
    }

    internal sealed record link_sent(bool sent, string? preview, bool test)
    {
        /// <summary>
        /// sent and test are read as plain flags, and only preview is optional.
        /// </summary>
        public static link_sent from_json(json_value value) => new link_sent(json.as_flag(value.member("sent"), "link_sent.sent"), json.as_maybe_text(value.member("preview"), "link_sent.preview"), json.as_flag(value.member("test"), "link_sent.test"));

        public json_value to_json() => json.record().set("sent", json.flag(sent)).set("preview", json.maybe_text(preview)).set("test", json.flag(test));
    }

    internal sealed record token_request(string? token)
    {
        public static token_request from_json(json_value value) => new token_request(json.as_maybe_text(value.member("token"), "token_request.token"));

        public json_value to_json() => json.record().set("token", json.maybe_text(token));
    }

    internal sealed record person_named(string name)
    {
        /// <summary>
        /// name is read with as_text rather than as_maybe_text, so unlike the other requests this
        /// record has no null case.
        /// </summary>
        public static person_named from_json(json_value value) => new person_named(json.as_text(value.member("name"), "person_named.name"));

        public json_value to_json() => json.record().set("name", json.text(name));
    }

    internal sealed record guest_request(string? name, string? email)
    {
        public static guest_request from_json(json_value value) => new guest_request(json.as_maybe_text(value.member("name"), "guest_request.name"), json.as_maybe_text(value.member("email"), "guest_request.email"));

        public json_value to_json() => json.record().set("name", json.maybe_text(name)).set("email", json.maybe_text(email));
    }
}
