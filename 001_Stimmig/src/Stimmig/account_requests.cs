/*
 * Client code for an account web API. account_requests turns each call into one request through
 * the inherited ask, giving an HTTP method, a path under /api and, where there is one, a body
 * built by passing the request record's to_json through request_sender.as_json. Methods that
 * return data check the reply as a record or a list and convert it with the matching type's
 * from_json. Methods returning a plain Task ignore whatever ask returns. accounts_overview carries
 * the admin accounts reply and can write the same shape back out with to_json.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Stimmig
{
    /// <summary>
    /// Record equality compares the two lists by reference, so two overviews whose lists hold equal
    /// items but are different List objects are not equal.
    /// </summary>
    internal sealed record accounts_overview(bool signup, mail_overview mail, List<group_overview> groups, List<user_overview> users) : IEquatable<accounts_overview>
    {
        /// <summary>
        /// Reads signup, mail, groups and users in constructor order. Each list item must itself be
        /// a record and is converted by its own type's from_json. The dotted name passed to each
        /// helper names the field being read, and list items reuse the list's field name.
        /// </summary>
        public static accounts_overview from_json(json_value value)
        {
            return new accounts_overview(json.as_flag(value.member("signup"), "accounts_overview.signup"), mail_overview.from_json(json.as_record(value.member("mail"), "accounts_overview.mail")), json.as_list<group_overview>(value.member("groups"), "accounts_overview.groups", delegate(json_value item)
            {
                return group_overview.from_json(json.as_record(item, "accounts_overview.groups"));
            }), json.as_list<user_overview>(value.member("users"), "accounts_overview.users", delegate(json_value item)
            {
                return user_overview.from_json(json.as_record(item, "accounts_overview.users"));
            }));
        }

        /// <summary>
        /// Writes the same four keys that from_json reads, nesting mail and each list item through
        /// their own to_json.
        /// </summary>
        public json_value to_json()
        {
            return json.record().set("signup", json.flag((this).signup)).set("mail", (this).mail.to_json()).set("groups", json.list<group_overview>((this).groups, delegate(group_overview item)
            {
                return item.to_json();
            })).set("users", json.list<user_overview>((this).users, delegate(user_overview item)
            {
                return item.to_json();
            }));
        }
    }

    /// <summary>
    /// Each method maps to exactly one endpoint: login and guest calls sit under /api/login and
    /// /api/guest, the waitlist under /api/waitlist, the caller's own settings under /api/me, and
    /// administration under /api/admin.
    /// </summary>
    internal sealed class account_requests : request_sender, account_api
    {
        public account_requests(transport send)
            : base(send)
        {
        }

        /// <summary>
        /// login and login_guest differ only in path and request type. Both expect a record reply
        /// parsed as signed_in.
        /// </summary>
        public async Task<signed_in> login(login_request asked)
        {
            return signed_in.from_json(json.as_record(await ask("POST", "/api/login", request_sender.as_json(asked.to_json())), "signed_in"));
        }

        public async Task<signed_in> login_guest(token_request asked)
        {
            return signed_in.from_json(json.as_record(await ask("POST", "/api/login/guest", request_sender.as_json(asked.to_json())), "signed_in"));
        }

        /// <summary>
        /// Sends no body, and the reply is not read.
        /// </summary>
        public async Task logout()
        {
            await base.ask("POST", "/api/logout", null);
        }

        public async Task<link_sent> send_link(email_request asked)
        {
            return link_sent.from_json(json.as_record(await ask("POST", "/api/login/email", request_sender.as_json(asked.to_json())), "link_sent"));
        }

        public async Task<person_named> redeem(token_request asked)
        {
            return person_named.from_json(json.as_record(await ask("POST", "/api/login/token", request_sender.as_json(asked.to_json())), "person_named"));
        }

        public async Task<guest_named> name_guest(guest_request asked)
        {
            return guest_named.from_json(json.as_record(await ask("POST", "/api/guest", request_sender.as_json(asked.to_json())), "guest_named"));
        }

        /// <summary>
        /// The reply must be a JSON list, and every element must be a record that converts to
        /// waiting_entry.
        /// </summary>
        public async Task<List<waiting_entry>> waitlist()
        {
            return json.as_list<waiting_entry>(await base.ask("GET", "/api/waitlist", null), "waitlist", delegate(json_value found)
            {
                return waiting_entry.from_json(json.as_record(found, "waiting_entry"));
            });
        }

        /// <summary>
        /// The id goes through request_sender.part before it is joined into the path, and /approve
        /// follows it. No body is sent.
        /// </summary>
        public async Task<mail_outcome> approve(string id)
        {
            return mail_outcome.from_json(json.as_record(await ask("POST", "/api/waitlist/" + request_sender.part(id) + "/approve", null), "mail_outcome"));
        }

        public async Task decline(string id)
        {
            // Uses DELETE on the same waitlist path without the /approve suffix and returns
            // nothing.
            await ask("DELETE", "/api/waitlist/" + request_sender.part(id), null);
        }

        /// <summary>
        /// This and the following PUT calls send a body and return nothing to the caller. Where a
        /// string argument is present, it becomes the last path segment after /api/me/shared,
        /// tours, places, marks or parts.
        /// </summary>
        public async Task set_profile(profile_request asked)
        {
            await ask("PUT", "/api/me", request_sender.as_json(asked.to_json()));
        }

        public async Task show_shared(string piece, shown_request asked)
        {
            await ask("PUT", "/api/me/shared/" + request_sender.part(piece), request_sender.as_json(asked.to_json()));
        }

        public async Task set_tour(string tour, tour_request asked)
        {
            await ask("PUT", "/api/me/tours/" + request_sender.part(tour), request_sender.as_json(asked.to_json()));
        }

        public async Task set_places(string piece, places_request asked)
        {
            await ask("PUT", "/api/me/places/" + request_sender.part(piece), request_sender.as_json(asked.to_json()));
        }

        public async Task set_marks(string piece, marks_request asked)
        {
            await ask("PUT", "/api/me/marks/" + request_sender.part(piece), request_sender.as_json(asked.to_json()));
        }

        public async Task set_part(string piece, part_request asked)
        {
            await ask("PUT", "/api/me/parts/" + request_sender.part(piece), request_sender.as_json(asked.to_json()));
        }

        public async Task<accounts_overview> overview()
        {
            // The admin listing is parsed through accounts_overview.from_json, so its reply must
            // contain all four fields that method reads.
            return accounts_overview.from_json(json.as_record(await ask("GET", "/api/admin/accounts", null), "accounts_overview"));
        }

        public async Task set_signup(signup_request asked)
        {
            await ask("PUT", "/api/admin/signup", request_sender.as_json(asked.to_json()));
        }

        public async Task set_mail(mail_request asked)
        {
            await ask("PUT", "/api/admin/mail", request_sender.as_json(asked.to_json()));
        }

        public async Task<mail_outcome> try_mail(email_request asked)
        {
            // Takes the same request type as send_link but posts it to the admin mail test path,
            // and parses the reply as mail_outcome.
            return mail_outcome.from_json(json.as_record(await ask("POST", "/api/admin/mail/test", request_sender.as_json(asked.to_json())), "mail_outcome"));
        }

        public async Task<made_group> add_group(group_request asked)
        {
            return made_group.from_json(json.as_record(await ask("POST", "/api/admin/groups", request_sender.as_json(asked.to_json())), "made_group"));
        }

        public async Task rename_group(string id, group_request asked)
        {
            // Reuses group_request, the type add_group sends. The id picks which group the PUT
            // applies to.
            await ask("PUT", "/api/admin/groups/" + request_sender.part(id), request_sender.as_json(asked.to_json()));
        }

        public async Task remove_group(string id)
        {
            await ask("DELETE", "/api/admin/groups/" + request_sender.part(id), null);
        }

        public async Task set_group_password(string id, group_password_request asked)
        {
            // The password and the guest link are set through separate sub-paths under the same
            // group path.
            await ask("PUT", "/api/admin/groups/" + request_sender.part(id) + "/password", request_sender.as_json(asked.to_json()));
        }

        public async Task set_guest_link(string id, group_guest_link_request asked)
        {
            await ask("PUT", "/api/admin/groups/" + request_sender.part(id) + "/guest-link", request_sender.as_json(asked.to_json()));
        }

        public async Task<made_user> add_user(user_request asked)
        {
            return made_user.from_json(json.as_record(await ask("POST", "/api/admin/users", request_sender.as_json(asked.to_json())), "made_user"));
        }

        public async Task set_groups(string id, user_request asked)
        {
            // Sends the same user_request shape that add_user posts, but as a PUT on the path of
            // the user named by id.
            await ask("PUT", "/api/admin/users/" + request_sender.part(id), request_sender.as_json(asked.to_json()));
        }

        public async Task remove_user(string id)
        {
            await ask("DELETE", "/api/admin/users/" + request_sender.part(id), null);
        }
    }
}
