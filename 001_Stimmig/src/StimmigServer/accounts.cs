// Stimmig — the people who may play.
//
// The pieces are about, and stay, where they always were. This only says who the people are: an
// e-mail address, a name, the groups they are in. A person's name and the groups they are in are known
// to the people in those groups — sharing a piece is a group, and that is all it ever was — and to
// the people who run the app, and nowhere else.
//
// Signing in: the person's address is given, and a link is e-mailed to it. Whoever reads that mail
// gets on. There are no passwords for people, so there is nothing to steal and nothing to forget; only
// a hash of each link is kept here.
//
// Groups, and who waits. Someone who asks to join a group waits until someone who runs it decides.
// An admin decides the same way, and adds people who never asked.
//
// One thread holds this account at a time; there is one server. Writing goes to a temporary
// file first and then over the old, so a failure while writing cannot empty it, which is the one
// way to lose the whole book of who is in. A file that exists but cannot be read is not empty.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Stimmig;

namespace StimmigServer
{
    internal sealed partial class accounts : people
    {
        /// <summary>
        /// The shortest time between two mails asked for the same address; it is kept only in
        /// memory.
        /// </summary>
        private static readonly TimeSpan between_mails = TimeSpan.FromSeconds(30);
        /// <summary>
        /// The file is written without a UTF-8 byte-order mark.
        /// </summary>
        private static readonly Encoding as_file = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        private static readonly Regex shape = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        // The voices a person may pick; blank is none.
        private static readonly string[] voices = { "", "sopran", "mezzo", "alt", "tenor", "bariton", "bass" };

        public const int most_waiting = 500;
        private const int most_pieces = 3000;
        public const int most_marks = 600000;         // One piece's marks.
        /// <summary>
        /// Ten times one piece's limit, taken over all of one person's pieces.
        /// </summary>
        public const int most_marks_in_all = 6_000_000;
        public const int most_links = 5;
        private static readonly TimeSpan code_life = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Must hold the same 25 characters as code_letters and match the 8 characters of a code;
        /// changing one needs the other.
        /// </summary>
        private static readonly Regex code_shape = new Regex(@"^[ACDEFGHJKMNPQRTUVWXY34679]{8}$");
        // Letters and digits that are hard to mistake for one another when read aloud or typed.
        private const string code_letters = "ACDEFGHJKMNPQRTUVWXY34679";

        private readonly List<group_account> groups;
        private readonly List<person_account> persons;
        private readonly List<sent_link> links;
        private readonly List<waiting_guest> waiting;
        private readonly Dictionary<string, DateTimeOffset> last_mail;
        private string file_location;
        private Func<DateTimeOffset> clock;
        private readonly object gate;
        private mail_settings mail_kept;
        private bool signup_kept;

        public accounts(string location, Func<DateTimeOffset> now)
        {
            file_location = location;
            clock = now;
            gate = new object();
            mail_kept = new mail_settings();
            signup_kept = true;
            groups = new List<group_account>();
            persons = new List<person_account>();
            links = new List<sent_link>();
            waiting = new List<waiting_guest>();
            last_mail = new Dictionary<string, DateTimeOffset>();
        }
        public static accounts open(string location)
        {
            return open(location, () => DateTimeOffset.UtcNow);
        }

        // Reading is for the start, when nobody else has asked. A file this client wrote reads; one I have
        // never heard of comes apart, and is left where it is rather than written over.
        public static accounts open(string location, Func<DateTimeOffset> now)
        {
            accounts a = new accounts(location, now);
            // A missing file is no error: the accounts start empty with signup open, and the first
            // save makes the file.
            if (!File.Exists(location))
                return a;
            try
            {
                a.read(json.as_record(json.parse(File.ReadAllText(location)), "accounts"));
            }
            catch (Exception e) when (e is FormatException || e is IOException || e is UnauthorizedAccessException)
            {
                // Wrapping the error stops startup with it, instead of carrying on with empty
                // accounts that the next save would write over the file.
                throw new InvalidOperationException("The accounts in " + location + " cannot be read, and are not written anew: " + e.Message, e);
            }
            return a;
        }

        /// <summary>
        /// A missing or null time reads as default(DateTimeOffset), the earliest value, so a link
        /// without an expiry counts as long past.
        /// </summary>
        private static DateTimeOffset moment(json_value value, string what)
        {
            string text = json.as_maybe_text(value, what);
            return text == null ? default(DateTimeOffset) : DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        /// <summary>
        /// Round-trips through moment: full date, time, fraction with trailing zeros dropped, and
        /// the offset.
        /// </summary>
        public static string written(DateTimeOffset at) { return at.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz", CultureInfo.InvariantCulture); }

        private static List<string> texts(json_value value, string what)
        {
            // A missing list reads as empty; an item that is not text fails the whole read.
            return json.as_maybe_list(value, what, item => json.as_text(item, what)) ?? new List<string>();
        }

        private static Dictionary<string, string> named(json_value value, string what)
        {
            // Anything that is not a record, a missing value included, reads as empty rather than
            // failing.
            return value == null || value.kind != json_kind.record ? new Dictionary<string, string>() : json.as_texts(value, what);
        }

        private void read(json_value file)
        {
            json_value kept_mail = json.as_maybe_record(file.member("mail"), "mail");
            if (kept_mail != null)
                mail_kept = new mail_settings
                {
                    host = json.as_maybe_text(kept_mail.member("host"), "mail.host") ?? "",
                    port = json.as_maybe_whole(kept_mail.member("port"), "mail.port") ?? 587,
                    user = json.as_maybe_text(kept_mail.member("user"), "mail.user") ?? "",
                    password = json.as_maybe_text(kept_mail.member("password"), "mail.password") ?? "",
                    from = json.as_maybe_text(kept_mail.member("from"), "mail.from") ?? "",
                    public_url = json.as_maybe_text(kept_mail.member("publicUrl"), "mail.publicUrl") ?? ""
                };
            // Signup is open unless the file says otherwise, as in a new set of accounts.
            signup_kept = json.as_maybe_flag(file.member("signup"), "signup") ?? true;
            foreach (json_value value in json.as_maybe_list(file.member("groups"), "groups", item => json.as_record(item, "groups")) ?? new List<json_value>())
                groups.Add(new group_account
                {
                    id = json.as_text(value.member("id"), "groups.id"), name = json.as_maybe_text(value.member("name"), "groups.name") ?? "",
                    password = json.as_maybe_text(value.member("password"), "groups.password") ?? "",
                    guest_token = json.as_maybe_text(value.member("guestToken"), "groups.guestToken")
                });
            foreach (json_value value in json.as_maybe_list(file.member("users"), "users", item => json.as_record(item, "users")) ?? new List<json_value>())
                persons.Add(new person_account
                {
                    id = json.as_text(value.member("id"), "users.id"), email = json.as_text(value.member("email"), "users.email"),
                    name = json.as_maybe_text(value.member("name"), "users.name") ?? "", groups = texts(value.member("groups"), "users.groups"),
                    admin_of = texts(value.member("adminOf"), "users.adminOf"), stamp = json.as_maybe_text(value.member("stamp"), "users.stamp") ?? "",
                    created = moment(value.member("created"), "users.created"),
                    last_login = json.as_maybe_text(value.member("lastLogin"), "users.lastLogin") == null ? null : moment(value.member("lastLogin"), "users.lastLogin"),
                    voice = json.as_maybe_text(value.member("voice"), "users.voice") ?? "",
                    live = json.as_maybe_flag(value.member("live"), "users.live") ?? false,
                    metronome = json.as_maybe_flag(value.member("metronome"), "users.metronome") ?? false,
                    count_in = json.as_maybe_flag(value.member("countIn"), "users.countIn") ?? true,
                    tint = json.as_maybe_flag(value.member("tint"), "users.tint") ?? false,
                    cursor = json.as_maybe_flag(value.member("cursor"), "users.cursor") ?? true,
                    glow = json.as_maybe_flag(value.member("glow"), "users.glow") ?? true,
                    syllable = json.as_maybe_flag(value.member("syllable"), "users.syllable") ?? true,
                    rounds = json.as_maybe_whole(value.member("rounds"), "users.rounds") ?? 5,
                    venue = json.as_maybe_text(value.member("venue"), "users.venue") ?? "none",
                    tune = json.as_maybe_flag(value.member("tune"), "users.tune") ?? false,
                    hidden_shared = texts(value.member("hiddenShared"), "users.hiddenShared"), parts = named(value.member("parts"), "users.parts"),
                    places = named(value.member("places"), "users.places"), marks = named(value.member("marks"), "users.marks"), tours = named(value.member("tours"), "users.tours")
                });
            foreach (json_value value in json.as_maybe_list(file.member("tokens"), "tokens", item => json.as_record(item, "tokens")) ?? new List<json_value>())
                links.Add(new sent_link
                {
                    hash = json.as_text(value.member("hash"), "tokens.hash"), email = json.as_text(value.member("email"), "tokens.email"),
                    expires = moment(value.member("expires"), "tokens.expires"), code = json.as_maybe_text(value.member("code"), "tokens.code") ?? "",
                    code_expires = moment(value.member("codeExpires"), "tokens.codeExpires")
                });
            foreach (json_value value in json.as_maybe_list(file.member("waiting"), "waiting", item => json.as_record(item, "waiting")) ?? new List<json_value>())
                waiting.Add(new waiting_guest
                {
                    id = json.as_text(value.member("id"), "waiting.id"), group = json.as_maybe_text(value.member("group"), "waiting.group") ?? "",
                    name = json.as_maybe_text(value.member("name"), "waiting.name") ?? "", email = json.as_text(value.member("email"), "waiting.email"),
                    asked = moment(value.member("asked"), "waiting.asked")
                });
        }

        /// <summary>
        /// Every name written here must be the one read looks for; a field added to one and not the
        /// other is lost at the next start.
        /// </summary>
        private json_value as_json()
        {
            return json.record()
                .set("mail", json.record().set("host", json.text(mail_kept.host)).set("port", json.number(mail_kept.port)).set("user", json.text(mail_kept.user))
                    .set("password", json.text(mail_kept.password)).set("from", json.text(mail_kept.from)).set("publicUrl", json.text(mail_kept.public_url)))
                .set("signup", json.flag(signup_kept))
                .set("groups", json.list(groups, group => json.record().set("id", json.text(group.id)).set("name", json.text(group.name)).set("password", json.text(group.password))
                    .given("guestToken", json.maybe_text(group.guest_token))))
                .set("users", json.list(persons, user => json.record().set("id", json.text(user.id)).set("email", json.text(user.email)).set("name", json.text(user.name))
                    .set("groups", json.list(user.groups, json.text)).set("adminOf", json.list(user.admin_of, json.text)).set("stamp", json.text(user.stamp))
                    .set("created", json.text(written(user.created))).set("lastLogin", user.last_login == null ? json.nothing() : json.text(written(user.last_login.Value)))
                    .set("voice", json.text(user.voice)).set("live", json.flag(user.live)).set("metronome", json.flag(user.metronome)).set("countIn", json.flag(user.count_in))
                    .set("tint", json.flag(user.tint)).set("cursor", json.flag(user.cursor)).set("glow", json.flag(user.glow)).set("syllable", json.flag(user.syllable))
                    .set("rounds", json.number(user.rounds)).set("venue", json.text(user.venue)).set("tune", json.flag(user.tune))
                    .set("hiddenShared", json.list(user.hidden_shared, json.text)).set("parts", json.texts(user.parts)).set("places", json.texts(user.places))
                    .set("marks", json.texts(user.marks)).set("tours", json.texts(user.tours))))
                .set("tokens", json.list(links, link => json.record().set("hash", json.text(link.hash)).set("email", json.text(link.email)).set("expires", json.text(written(link.expires)))
                    .set("code", json.text(link.code)).set("codeExpires", json.text(written(link.code_expires)))))
                .set("waiting", json.list(waiting, guest => json.record().set("id", json.text(guest.id)).set("group", json.text(guest.group)).set("name", json.text(guest.name))
                    .set("email", json.text(guest.email)).set("asked", json.text(written(guest.asked)))));
        }

        /// <summary>
        /// Called only with gate held. Links past their time are dropped on every save, whatever
        /// the change was.
        /// </summary>
        private void save()
        {
            // A link past its time, cannot be used and is only a row.
            links.RemoveAll(link => link.expires < clock());
            string folder = Path.GetDirectoryName(file_location);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            string temporary = file_location + ".tmp";
            // Written in full to the .tmp file first; if that throws, the old file is untouched.
            File.WriteAllText(temporary, json.write(as_json(), indented: true), as_file);
            // Only after the full write does the new file take the old one's place.
            disk.insisting(() => File.Move(temporary, file_location, overwrite: true));
        }

        // The address sent in the link, and the one stored: lower case, surrounding blanks cut off.
        // An address typed with different capitals is still the same address, so it is the same person.
        public static string normalize(string email)
        {
            string value = (email ?? "").Trim().ToLowerInvariant();
            return value.Length > 3 && value.Length <= 254 && shape.IsMatch(value) ? value : null;
        }

        /// <summary>
        /// Every 3 bytes make 4 characters, with the padding cut off. So 32 bytes give 43
        /// characters, 12 give 16, 9 give 12 and 6 give 8. The guest-token length check relies on
        /// 32 giving 43.
        /// </summary>
        private static string random(int bytes)
        {
            // URL-safe base64, without padding.
            return Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Always 64 uppercase hex characters. Link hashes and code hashes are both stored and
        /// compared in this form.
        /// </summary>
        private static string hash_of(string token) { return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))); }

        /// <summary>
        /// FixedTimeEquals takes as long wherever the bytes differ, and is false for different
        /// lengths. So a link whose code is still "" never matches a 64-character hash.
        /// </summary>
        private static bool same(string one, string other) { return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(one), Encoding.UTF8.GetBytes(other)); }

        private person_account by_id(string id)
        {
            return id == null ? null : persons.Find(user => user.id == id);
        }

        // The account for this address, made on first use with a fresh id and stamp.
        private person_account get_or_create(string address)
        {
            // Compared exactly, so the address must already be normalized.
            person_account existing = persons.Find(user => user.email == address);
            if (existing != null) return existing;
            // Ids are "u" plus 12 characters, and the stamp is 16.
            person_account user = new person_account { id = "u" + random(9), email = address, stamp = random(12), created = clock() };
            persons.Add(user);
            return user;
        }

        private bool group_known(string group)
        {
            return groups.Exists(known => known.id == group);
        }

        public bool signup
        {
            get { lock (gate) return signup_kept; }
        }
        public mail_settings mail
        {
            // Null until both a host and a public URL are set; the other fields may be empty.
            get { lock (gate) return mail_kept.host.Length > 0 && mail_kept.public_url.Length > 0 ? mail_kept : null; }
        }

        public person_account find(string id)
        {
            lock (gate) return by_id(id);
        }
        public List<string> groups_of(string id)
        {
            // Ids of groups removed since are left out and duplicates collapse. An unknown person
            // gets an empty list, never null.
            lock (gate) { person_account user = by_id(id); return (user == null ? null : user.groups.Where(group => groups.Exists(known => known.id == group)).Distinct().ToList()) ?? new List<string>(); }
        }
        public List<string> admin_groups_of(string id)
        {
            // Only where they are still in the group: an admin who left a group does not run it.
            lock (gate) { person_account user = by_id(id); return user == null ? new List<string>() : user.admin_of.Where(group => user.groups.Contains(group) && groups.Exists(known => known.id == group)).Distinct().ToList(); }
        }
        public access access_of(bool admin, string id) { return new access(admin, id, groups_of(id), admin_groups_of(id)); }
        public string person_name(string id)
        {
            lock (gate) { return by_id(id)?.called; }
        }
        public string group_name(string id)
        {
            lock (gate) { return groups.Find(group => group.id == id)?.name; }
        }
        // The group with this name, made if it is not there. `add_group` refuses the same name twice,
        // so no second group with this label is ever made.
        public string group_for(string name)
        {
            lock (gate) { group_account existing = groups.Find(group => group.name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase)); if (existing != null) return existing.id; }
            return add_group(name);
        }

        // What the admin page shows: the mail settings without the password, the groups, and everyone with how many pieces they own.
        public accounts_overview overview(Func<string, int> own_pieces)
        {
            // The password itself is never part of the overview: only whether one is set, the
            // variable variable_of reports for it, and whether that variable is unset or empty in
            // this process. own_pieces runs inside the lock, once per person.
            lock (gate) return new accounts_overview(signup_kept,
                new mail_overview(mail_kept.host, mail_kept.port, mail_kept.user, mail_kept.from, mail_kept.public_url,
                    mail_kept.password.Length > 0, mail_settings.variable_of(mail_kept.password),
                    mail_settings.variable_of(mail_kept.password) is string using_variable && string.IsNullOrEmpty(Environment.GetEnvironmentVariable(using_variable))),
                groups.Select(group => new group_overview(group.id, group.name, group.password.Length > 0, group.guest_token)).ToList(),
                persons.OrderBy(user => user.email, StringComparer.Ordinal).Select(user => new user_overview(user.id, user.email, user.name, user.groups.ToList(),
                    user.admin_of.ToList(), user.last_login == null ? null : written(user.last_login.Value), own_pieces(user.id))).ToList());
        }

        // Everything one person's page is drawn with, in one lock, so it cannot be half of two saves.
        public session_user describe(string id)
        {
            // Lists and dictionaries are copied, so the result does not change with later edits.
            // Group names come in the order of the group list, not the person's.
            lock (gate) { person_account user = by_id(id); return user == null ? null : new session_user(user.id, user.email, user.name,
                groups.Where(group => user.groups.Contains(group.id)).Select(group => group.name).ToList(),
                groups.Where(group => user.groups.Contains(group.id)).Select(group => new membership(group.id, group.name, user.admin_of.Contains(group.id))).ToList(),
                user.voice, user.live, user.metronome, user.count_in, user.tint, user.cursor, user.glow, user.syllable, user.rounds, user.venue, user.tune,
                user.hidden_shared.ToList(), new Dictionary<string, string>(user.parts),
                new Dictionary<string, string>(user.places), new Dictionary<string, string>(user.marks), new Dictionary<string, string>(user.tours)); }
        }

        public void allow_signup(bool enabled)
        {
            lock (gate) { signup_kept = enabled; save(); }
        }
        public void use_mail(string host, int? port, string user, string password, string from, string public_url)
        {
            // A null password keeps the one already kept, so the settings can be saved without
            // sending it again, while "" clears it. A port that is missing or outside 1 to 65535
            // becomes 587. Trailing '/' is cut from public_url. A new object replaces the old, so
            // one already handed out by `mail` is never changed afterwards.
            lock (gate) { mail_kept = new mail_settings
            {
                host = (host ?? "").Trim(), port = port is int given && given > 0 && given < 65536 ? given : 587, user = (user ?? "").Trim(),
                password = password ?? mail_kept.password, from = (from ?? "").Trim(), public_url = (public_url ?? "").Trim().TrimEnd('/')
            }; save(); }
        }

        // Null if the group is already there: two groups with the same name is two answers to walk to.
        public string add_group(string name)
        {
            string value = (name ?? "").Trim();
            if (value.Length == 0 || value.Length > 60) return null;
            lock (gate)
            {
                if (groups.Exists(group => group.name.Equals(value, StringComparison.OrdinalIgnoreCase))) return null;
                // Ids are "g" plus 8 characters. Names are 1 to 60 characters after trimming and
                // are compared ignoring case.
                group_account added = new group_account { id = "g" + random(6), name = value }; groups.Add(added); save(); return added.id;
            }
        }
        // False if there is no such group; refused if that name belongs to another one already.
        public bool rename_group(string id, string name)
        {
            string value = (name ?? "").Trim();
            lock (gate)
            {
                // A name that is blank or over 60 characters gives false, the same as a missing
                // group.
                group_account found = value.Length == 0 || value.Length > 60 ? null : groups.Find(group => group.id == id);
                if (found == null) return false;
                if (groups.Exists(group => group != found && group.name.Equals(value, StringComparison.OrdinalIgnoreCase)))
                    throw new request_failed(400, "Der Name ist schon vergeben.");
                found.name = value; save(); return true;
            }
        }
        // The group's pieces are the owners' files: they stop being sent to this group, and so stop showing everywhere.
        public bool remove_group(string id)
        {
            lock (gate)
            {
                if (groups.RemoveAll(group => group.id == id) == 0) return false;
                // Requests waiting for the group go with it, and so do its memberships and admin
                // roles in every account.
                waiting.RemoveAll(guest => guest.group == id);
                foreach (person_account user in persons) { user.groups.Remove(id); user.admin_of.Remove(id); }
                save(); return true;
            }
        }

        // Whether any group can be entered with a password.
        public bool has_group_passwords
        {
            get { lock (gate) return groups.Exists(group => group.password.Length > 0); }
        }

        // A stamp for the group's guest link, or null when it has none.
        public string group_stamp(string id)
        {
            // The stamp is derived from the token, so it changes exactly when the token does.
            lock (gate) { string token = groups.Find(group => group.id == id)?.guest_token; return token == null || token.Length == 0 ? null : "guest-link:" + hash_of(token); }
        }
        public bool set_guest_link(string id, bool enabled)
        {
            lock (gate)
            {
                group_account group = groups.Find(group => group.id == id);
                if (group == null) return false;
                // Turning the link on keeps a token that is already there, so links already handed
                // out keep working. Turning it off drops the token, so turning it on again makes a
                // new one, and the old links and their stamp stop working. Either way the group
                // password is cleared.
                group.guest_token = enabled ? group.guest_token ?? random(32) : null;
                group.password = ""; // One answer per group: the link is the answer here.
                save(); return true;
            }
        }
        public (string id, string stamp)? group_by_guest_token(string token)
        {
            // 43 is the length random(32) gives: 32 bytes make 44 base64 characters, and the one
            // '=' is trimmed. No other length can be a guest token, so it is turned away before
            // taking the lock.
            if (token == null || token.Length != 43) return null;
            lock (gate) { group_account found = groups.Find(group => group.guest_token == token); return found == null ? null : (found.id, group_stamp(found.id)); }
        }

        // Returns the refusal to say, or null if it is set. A password shared by two groups is not allowed:
        // the one it would walk in to would no longer be the answer anyone was given.
        public string set_group_password(string id, string password)
        {
            string value = password ?? "";
            // "" clears the password; anything else must be 8 to 256 characters.
            if (value.Length > 0 && (value.Length < 8 || value.Length > 256)) return "Das Passwort braucht mindestens 8 Zeichen.";
            lock (gate)
            {
                group_account found = groups.Find(group => group.id == id);
                if (found == null) return "Die Gruppe gibt es nicht mehr.";
                // Checked by verifying the new password against every other group's stored hash,
                // one verification per group that has one. A stored value that parse cannot read
                // counts as no match.
                if (value.Length > 0 && groups.Exists(group => group != found && (password_hash.parse(group.password)?.verify(value) ?? false)))
                    return "Dieses Passwort hat schon eine andere Gruppe.";
                found.password = value.Length > 0 ? password_hash.create(value) : "";
                save();
                return null;
            }
        }

        // A new one waits until someone who runs the group answers. False only when the queue is full.
        public bool ask(string group, string name, string address)
        {
            lock (gate)
            {
                // group is "" to ask with no group, and must not be null. An unknown group answers
                // true just like a stored request, so the caller cannot tell which groups exist.
                if (group.Length > 0 && !group_known(group)) return true; // Unknown group: silence.
                person_account already = persons.Find(user => user.email == address);
                // With no group asked for, having any account at all counts as being in.
                if (already != null && (group.Length == 0 || already.groups.Contains(group))) return true; // Already in: nothing to wait for.
                waiting_guest pending = waiting.Find(guest => guest.email == address && guest.group == group);
                // Asking again keeps the first `asked` time, so the request keeps its place in the
                // oldest-first order of waiting_for.
                if (pending != null) { pending.name = name; save(); return true; } // Their name, perhaps this time.
                if (waiting.Count >= most_waiting) return false; // A full queue is full: nobody's request leaves it to make room.
                waiting.Add(new waiting_guest { id = "w" + random(9), group = group, name = name, email = address, asked = clock() }); save(); return true;
            }
        }

        // `deciding` is the groups this person runs: an admin decides for theirs, never for someone else's.
        public List<waiting_entry> waiting_for(List<string> deciding)
        {
            // A null `deciding` means every group. Requests come oldest first; a group removed
            // since shows with an empty name.
            lock (gate) return waiting.Where(guest => deciding == null || deciding.Contains(guest.group)).OrderBy(guest => guest.asked)
                .Select(guest => new waiting_entry(guest.id, guest.name, guest.email, guest.group, groups.Find(group => group.id == guest.group)?.name ?? "", written(guest.asked))).ToList();
        }

        // Only now does the person get an account: the address may be unused or mistyped.
        public (person_account user, string group_name)? approve(string id, List<string> deciding)
        {
            lock (gate)
            {
                waiting_guest found = waiting.Find(guest => guest.id == id);
                // `&&` binds before `||`: refused when not found, or when a list is given that
                // does not hold the request's group.
                if (found == null || deciding != null && !deciding.Contains(found.group)) return null;
                waiting.Remove(found);
                person_account user = get_or_create(found.email);
                // The requested name is used only if the account has none yet; an existing name is
                // kept.
                if (user.name.Length == 0) user.name = found.name;
                group_account group = groups.Find(known => known.id == found.group);
                // A request without a group, or for a group removed since, still makes the account
                // but adds no membership. The returned group name is then "".
                if (group != null && !user.groups.Contains(group.id)) user.groups.Add(group.id);
                save();
                return (user, group?.name ?? "");
            }
        }
        // Nothing is sent back: leaving the person out is the whole of "no".
        public bool decline(string id, List<string> deciding)
        {
            lock (gate)
            {
                if (waiting.RemoveAll(guest => guest.id == id && (deciding == null || deciding.Contains(guest.group))) == 0) return false;
                save(); return true;
            }
        }
        // Someone who never asked: made straight a member of those groups in `into` that exist.
        public person_account admit(string email, IEnumerable<string> into)
        {
            // Normalized here, unlike ask and issue_link, which take the address as given. Ids of
            // unknown groups are skipped; a null or empty `into` makes the account alone.
            string address = normalize(email);
            if (address == null) return null;
            lock (gate)
            {
                person_account user = get_or_create(address);
                foreach (string id in (into ?? Array.Empty<string>()).Where(id => groups.Exists(group => group.id == id) && !user.groups.Contains(id)).ToList()) user.groups.Add(id);
                save();
                return user;
            }
        }

        public bool remove_user(string id)
        {
            lock (gate)
            {
                person_account user = by_id(id);
                if (user == null) return false;
                persons.Remove(user);
                // The person's open links and codes go too, so a mail already sent no longer signs
                // in.
                links.RemoveAll(link => link.email == user.email);
                save();
                return true;
            }
        }

        // Only what was asked for, and only within what exists here: a name over the limit is refused rather
        // than cut off.
        public bool set_profile(string id, profile_request asked)
        {
            // A null field leaves that setting as it is. A name that is blank after trimming is
            // refused. voice must be one of `voices`, where "" clears it.
            string name = asked.name?.Trim();
            if (name != null && name.Length > 60 || name != null && name.Length == 0
                || asked.voice != null && !voices.Contains(asked.voice)) return false;
            lock (gate)
            {
                person_account user = by_id(id);
                if (user == null) return false;
                user.name = name ?? user.name;
                user.voice = asked.voice ?? user.voice;
                user.live = asked.live ?? user.live;
                user.metronome = asked.metronome ?? user.metronome;
                user.count_in = asked.count_in ?? user.count_in;
                user.tint = asked.tint ?? user.tint;
                user.cursor = asked.cursor ?? user.cursor;
                user.glow = asked.glow ?? user.glow;
                user.syllable = asked.syllable ?? user.syllable;
                // Out-of-range counts are clamped, not refused: 20 becomes 16 and 0 becomes 2.
                if (asked.rounds is int count) user.rounds = Math.Clamp(count, 2, 16);
                // An unknown venue is ignored while the other settings are still saved.
                if (asked.venue is "none" or "studio" or "hall" or "church" or "open") user.venue = asked.venue;
                user.tune = asked.tune ?? user.tune;
                save();
                return true;
            }
        }
        public bool set_shared_shown(string id, string piece, bool shown)
        {
            lock (gate)
            {
                if (!library_rules.is_safe_name(piece) || by_id(id) is not person_account user) return false;
                // Removing first keeps each piece in the list only once. Once most_pieces are
                // hidden, a further hide is not kept, though the call still answers true.
                user.hidden_shared.Remove(piece);
                if (!shown && user.hidden_shared.Count < most_pieces) user.hidden_shared.Add(piece);
                save();
                return true;
            }
        }
        // Which part this person takes in a piece; an empty one is refused.
        public bool set_part(string id, string piece, string part)
        {
            string text = (part ?? "").Trim();
            lock (gate)
            {
                // The most_pieces cap only stops a new piece; a piece already there can always be
                // changed.
                if (text.Length == 0 || text.Length > 80 || !library_rules.is_safe_name(piece) || by_id(id) is not person_account user
                    || user.parts.Count >= most_pieces && !user.parts.ContainsKey(piece)) return false;
                user.parts[piece] = text; save(); return true;
            }
        }
        // One tour step: "done", "off" or "skipped"; none or an empty one clears it, anything else is refused.
        // The name is theirs to choose, so it is held to the same rules as a name anywhere else — a tour name is never a
        // path, but this is the one place that takes one from a body.
        public bool set_tour(string id, string tour, string mark)
        {
            // tour must not be null. Names are 1 to 40 ASCII letters, digits, '-', '_' or '~'. At
            // most 200 tours are kept per person.
            if (tour.Length == 0 || tour.Length > 40 || !tour.All(letter => char.IsAsciiLetterOrDigit(letter) || letter is '-' or '_' or '~')
                || mark != null && mark.Length != 0 && mark != "done" && mark != "off" && mark != "skipped") return false;
            lock (gate)
            {
                if (by_id(id) is not person_account user) return false;
                if (string.IsNullOrEmpty(mark)) user.tours.Remove(tour);
                else { if (user.tours.Count >= 200 && !user.tours.ContainsKey(tour)) return false; user.tours[tour] = mark; }
                save();
                return true;
            }
        }
        // Where this person is in a piece: "" or "{}" clears it, a record is kept as it was sent.
        public bool set_places(string id, string piece, string places)
        {
            string text = (places ?? "").Trim();
            if (text.Length > 6000) return false;
            if (text.Length > 0)
            {
                // The text is stored as sent, only trimmed, not rewritten from the parsed value. A
                // record with no members counts as clearing.
                try { json_value record = json.parse(text); if (record == null || record.kind != json_kind.record) return false; if (record.names.Count == 0) text = ""; }
                catch (FormatException) { return false; } // Not a record — never saved under the piece's name to be read back as one.
            }
            lock (gate)
            {
                if (!library_rules.is_safe_name(piece) || by_id(id) is not person_account user) return false;
                if (text.Length == 0) user.places.Remove(piece);
                else { if (user.places.Count >= most_pieces && !user.places.ContainsKey(piece)) return false; user.places[piece] = text; }
                save();
                return true;
            }
        }
        // What has been done with this piece's bars, as a list kept as it was sent. An empty one clears it.
        public bool set_marks(string id, string piece, string marks)
        {
            string text = (marks ?? "").Trim();
            // At most most_marks characters for one piece, checked before parsing.
            if (text.Length > most_marks) return false;
            if (text.Length > 0)
            {
                // An empty list "[]" clears, like "".
                try { json_value list = json.parse(text); if (list == null || list.kind != json_kind.list) return false; if (list.items.Count == 0) text = ""; }
                catch (FormatException) { return false; } // Not a list — nothing is saved under the piece's name to be read back as one.
            }
            lock (gate)
            {
                if (!library_rules.is_safe_name(piece) || by_id(id) is not person_account user) return false;
                if (text.Length == 0) user.marks.Remove(piece);
                else
                {
                    // How much one person keeps is bounded in total as well as per piece.
                    if (user.marks.Count >= most_pieces && !user.marks.ContainsKey(piece)) return false;
                    // The piece's own old marks are left out of the sum, because they are about to
                    // be replaced. With 5,900,000 characters in other pieces, a new 200,000 makes
                    // 6,100,000 and is refused, whatever this piece held before. The sum is taken
                    // as long so the total cannot wrap.
                    if (user.marks.Where(kept => kept.Key != piece).Sum(kept => (long)kept.Value.Length) + text.Length > most_marks_in_all) return false;
                    user.marks[piece] = text;
                }
                save();
                return true;
            }
        }

        // A fresh link per asking, so an earlier one still in someone's mail keeps working; null when this
        // address may not be mailed now. Only the link's hash is stored, and redeeming it removes it again.
        public string issue_link(string address, TimeSpan life, bool invited = false)
        {
            lock (gate)
            {
                // Unless signup is open or they were invited, only an address someone already belongs to gets mail
                // by just asking: otherwise this form would mail any stranger's address.
                if (!persons.Exists(user => user.email == address) && !(signup_kept | invited)) return null;
                DateTimeOffset now = clock();
                // An invitation is not held back by the pause between mails.
                if (!invited && last_mail.TryGetValue(address, out DateTimeOffset sent) && now - sent < between_mails) return null;
                // Entries older than the pause decide nothing. Dropping them here keeps the map
                // from growing with every address ever asked for.
                foreach (string each in last_mail.Where(kept => now - kept.Value >= between_mails).Select(kept => kept.Key).ToList()) last_mail.Remove(each);
                // An invited mail also sets the time, so a plain ask for the same address right
                // after it still waits the 30 seconds.
                last_mail[address] = now;
                string token = random(32);
                // At most `most_links` open links per address: the oldest goes.
                while (links.Count(link => link.email == address) >= most_links) links.Remove(links.First(link => link.email == address));
                // A new link has no code yet: code stays "" and code_expires keeps its default
                // until issue_code sets them.
                links.Add(new sent_link { hash = hash_of(token), email = address, expires = now + life });
                save();
                return token;
            }
        }

        // A code to type instead of following the link: two letters from the address, then six random ones.
        public string issue_code(string token)
        {
            // Only whoever holds the link's token can get a code. A new code replaces the link's
            // earlier one, which then stops working.
            string hash = hash_of(token);
            lock (gate)
            {
                sent_link link = links.Find(link => link.hash == hash);
                if (link == null) return null;
                // The first two letters come from the address, so the same address always starts the same way.
                byte[] address_hash = SHA256.HashData(Encoding.UTF8.GetBytes(link.email));
                // code_letters has 25 characters; each of the first two hash bytes, modulo 25,
                // picks one.
                string prefix = $"{code_letters[address_hash[0] % code_letters.Length]}{code_letters[address_hash[1] % code_letters.Length]}";
                DateTimeOffset now = clock();
                string code;
                // Six random letters from 25 give 25^6 = 244,140,625 codes per prefix.
                do code = prefix + RandomNumberGenerator.GetString(code_letters.AsSpan(), 6);
                // No two open codes are the same.
                while (links.Exists(link => link.code == hash_of(code) && link.code_expires > now));
                link.code = hash_of(code); link.code_expires = now + code_life; save();
                // For example, "ACDEFGHJ" is shown as "AC DEF GHJ".
                return $"{code.Substring(0, 2)} {code.Substring(2, 3)} {code.Substring(5)}"; // Shown in groups of two, three and three.
            }
        }

        // The code typed in: good while both it and its link are in time, and used up once redeemed.
        public person_account redeem_code(string typed)
        {
            string value = code_of(typed); if (value == null) return null;
            string hash = hash_of(value);
            lock (gate)
            {
                DateTimeOffset now = clock();
                // Both the code and its link must be in time. A link that never got a code holds
                // "" and cannot match.
                sent_link link = links.Find(link => same(link.code, hash) && link.code_expires > now && link.expires > now);
                if (link == null) return null;
                // Redeeming the code removes the whole link, so the mailed link stops working too,
                // and the reverse holds as well.
                links.Remove(link);
                person_account user = get_or_create(link.email);
                user.last_login = now; save();
                return user;
            }
        }
        public person_account redeem(string token)
        {
            // Anything outside 21 to 99 characters is not a link this class made (those are 43),
            // and is refused without hashing or locking.
            if (token == null || token.Length <= 20 || token.Length >= 100) return null;
            string hash = hash_of(token);
            lock (gate)
            {
                sent_link link = links.Find(link => same(link.hash, hash));
                if (link == null) return null;
                // Used whether it was in time or not: a link that is opened is a link that has been seen by more than it should be.
                links.Remove(link);
                // The link is already gone, so an expired one is still saved away before returning
                // null.
                if (link.expires < clock()) { save(); return null; }
                person_account user = get_or_create(link.email);
                user.last_login = clock();
                save();
                return user;
            }
        }
    }
}
