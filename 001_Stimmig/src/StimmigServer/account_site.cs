namespace StimmigServer;

using Stimmig;

/// <summary>
/// The account routes. The administration signs in with its password; a person signs in with a link or
/// code mailed to an address the administration has admitted, and group guests come in through the
/// group's guest link.
/// </summary>
sealed class account_site(accounts people, mailer mails, content_library pieces,
    site_passwords passwords, visit here) : account_api
{
    /// <summary>
    /// A missing or unknown address must not be told apart from one whose link has run out, so
    /// those answers do not depend on which case it was.
    /// </summary>
    private readonly accounts people = people;
    private readonly mailer mails = mails;
    private readonly content_library pieces = pieces;
    private readonly site_passwords passwords = passwords;
    private readonly visit here = here;

    private caller who => here.who;

    private void limited()
    {
        // Every route that checks a password, code, link or token calls this first, so a refused
        // guess still counts against the visit.
        if (!here.may_try()) throw new request_failed(429, "Zu viele Versuche. Bitte in einer Minute noch einmal.");
    }

    private void signed_in()
    {
        if (who.role is null) throw new request_failed(401, "Bitte zuerst anmelden.");
    }

    private void administration()
    {
        signed_in();
        if (who.role != "admin") throw new request_failed(403, "Das kann nur die Verwaltung.");
    }

    /// <summary>
    /// Null for the administration and for guests; the remembering routes below refuse when it is
    /// null.
    /// </summary>
    private string person => who.role == "user" ? who.user : null!;

    /// <summary>Whether a sign-in code may stand in for the missing mail settings. Only on this machine,
    /// so that a finished installation, whose settings arrive as environment variables, does not print
    /// its codes where a visitor could read them.</summary>
    private bool shown => !mails.configured && here.local;

    /// <summary>The address mails point back to. The stored one, because a visitor who asks remotely has
    /// nobody's address behind the connection but the tunnel's.</summary>
    private string site_address => people.mail?.public_url ?? here.site;

    /// <summary>Whether a mail failed on the way out rather than in the program.</summary>
    private static bool undeliverable(Exception failed) =>
        failed is System.Net.Mail.SmtpException or InvalidOperationException or IOException or FormatException;

    /// <summary>Who signs in. The administration password, else a person's sign-in code.</summary>
    public async Task<signed_in> login(login_request asked)
    {
        limited();
        // A missing password, or one longer than 256 characters, is treated as empty, so verify
        // never sees an oversized input.
        string password = asked.password is { Length: > 0 and <= 256 } given ? given : "";
        // `== true` covers a site without an administration password: then nobody passes here, and
        // every attempt goes on to the code lookup.
        bool is_admin = passwords.administration?.verify(password) == true;
        if (password.Length == 0 || !is_admin)
        {
            // An administration-only form gets a plain false instead of a 401 and never reaches
            // the code lookup, so it cannot use up a person's code.
            if (asked.admin_only == true)
                return new signed_in(false);

            // Bei einer einmaligen Ziffernkombination ist es die Anmeldung einer Person.
            person_account? person_sign_in = people.redeem_code(password);
            if (person_sign_in is not null)
            {
                // A code sign-in is always remembered; asked.remember only applies to the
                // administration.
                await here.enter(new caller("user", user: person_sign_in.id), person_sign_in.stamp, stay.remembered);
                return new signed_in(false);
            }
            // The fixed wait before the refusal slows repeated guessing beyond what the per-minute
            // limit allows.
            await Task.Delay(400);
            throw new request_failed(401, "Das Passwort stimmt nicht.");
        }
        stay kept = asked.remember == true ? stay.remembered : stay.half_a_day;
        // The `!` holds because is_admin was only true when administration was not null.
        await here.enter(new caller("admin"), passwords.administration!.stamp, kept);
        // This is the only path that answers true.
        return new signed_in(is_admin);
    }

    /// <summary>An entry through a group's guest link: the link alone is what the person in the seat
    /// carries. It stays until the link is turned off or its number changes.</summary>
    public async Task<signed_in> login_guest(token_request asked)
    {
        limited();
        (string group, string stamp) =
            people.group_by_guest_token(asked.token) ?? throw new request_failed(401, "Der Gast-Link ist ungültig oder nicht mehr aktiv.");
        await here.enter(new caller("member", group: group), stamp, stay.remembered);
        return new signed_in(false);
    }

    /// <summary>Ends the visit.</summary>
    public Task logout() => here.leave();

    /// <summary>Sends the sign-in link to an address the Verwaltung has given access to.</summary>
    public async Task<link_sent> send_link(email_request asked)
    {
        limited();
        // Without mail settings the route still works on this machine, where the code is shown
        // instead of mailed.
        if (!mails.configured && !shown)
            throw new request_failed(503, "Die Anmeldung per E-Mail ist noch nicht eingerichtet.");
        // normalize gives null for an address it rejects.
        string email = accounts.normalize(asked.email)
            ?? throw new request_failed(400, "Bitte eine gültige E-Mail-Adresse eingeben.");
        string? shown_code = null;
        // issue_link gives null for an address nobody admitted; then no mail goes out, yet the
        // answer below is the same success.
        string? token = people.issue_link(email, TimeSpan.FromMinutes(10));
        if (token is not null)
        {
            try
            {
                // The code belongs to the token just issued, so the mail carries a link and a code
                // for one sign-in that lasts ten minutes.
                string code = people.issue_code(token);
                shown_code = await mails.send(email, "Dein Anmelde-Link für Stimmig",
                    mailer.link_mail("Anmelden bei Stimmig",
                        "Mit diesem Link meldest du dich an. Er gilt 10 Minuten und nur einmal.",
                        site_address + "/#/anmelden/" + token, "Anmelden",
                        "Wenn du das nicht warst, kannst du diese Mail einfach löschen.", code), shown);
            }
            catch (Exception problem) when (undeliverable(problem))
            {
                // The whole exception goes to the log; the visitor only gets the general 502.
                pieces.noted($"The sign-in mail could not be sent: {problem}");
                throw new request_failed(502, "Die E-Mail konnte nicht verschickt werden.");
            }
        }
        return new link_sent(true, shown_code, shown);
    }

    /// <summary>Signs in with the link from a mail. Whether the address is unknown or the link has
    /// run out could be told apart by a seat that guessed, so both are answered alike and after the same
    /// wait.</summary>
    public async Task<person_named> redeem(token_request asked)
    {
        limited();
        person_account? person = people.redeem(asked.token);
        if (person is null)
        {
            await Task.Delay(300);
            throw new request_failed(400, "Dieser Link ist abgelaufen oder wurde schon benutzt. Bitte fordere einen neuen an.");
        }
        await here.enter(new caller("user", user: person.id), person.stamp, stay.remembered);
        return new person_named(person.name);
    }

    /// <summary>A group guest giving his name. With an address he joins the waiting list instead, and a
    /// mail names him when the Verwaltung decides.</summary>
    public async Task<guest_named> name_guest(guest_request asked)
    {
        limited();
        signed_in();
        // 404 rather than 403, so the route reads as absent to anyone who is not in as a guest.
        if (who.role != "member") throw new request_failed(404, "Das ist für Gäste.");
        // Null counts as empty, and the name is trimmed before the 1 to 60 length check.
        string name = (asked.name ?? "").Trim();
        if (name.Length == 0 || name.Length > 60)
            throw new request_failed(400, "Bitte einen Namen mit höchstens 60 Zeichen eingeben.");
        string? email = null;
        // A blank address asks for nothing; a given one that does not normalize is refused rather
        // than dropped.
        if (!string.IsNullOrWhiteSpace(asked.email))
        {
            email = accounts.normalize(asked.email)
                ?? throw new request_failed(400, "Bitte eine gültige E-Mail-Adresse eingeben oder das Feld leer lassen.");
        }
        // A guest who asked before keeps waiting, even when no address is given this time.
        bool waits = who.asked;
        if (email is not null)
        {
            bool noted = people.ask(who.group ?? "", name, email!);
            if (!noted)
                throw new request_failed(503, "Die Warteliste ist gerade voll. Bitte melde dich bei der Leitung.");
            waits = true;
        }
        // The visit is entered again with the new name and waiting flag; as_before is passed
        // instead of remembered or half_a_day.
        await here.enter(who with { name = name, asked = waits }, null, stay.as_before);
        return new guest_named(name, waits);
    }

    /// <summary>The waiting entries of the groups the deciding person may decide; the Verwaltung decides
    /// all of them, which null says.</summary>
    public Task<List<waiting_entry>> waitlist()
    {
        signed_in();
        return Task.FromResult(people.waiting_for(deciding));
    }

    /// <summary>
    /// Null for the administration, which the stores read as every group; otherwise only the groups
    /// the person administers.
    /// </summary>
    private List<string>? deciding => who.role == "admin" ? null : people.admin_groups_of(person);

    /// <summary>Admits a waiting guest and, if the site can reach anybody, mails a sign-in link to the
    /// address that asked. The mail is best-effort: the guest is admitted either way.</summary>
    public async Task<mail_outcome> approve(string id)
    {
        signed_in();
        // Null covers both an unknown entry and one outside the deciding groups, and both are
        // answered as missing.
        var (guest, group_name) = people.approve(id, deciding)
            ?? throw new request_failed(404, "Diesen Eintrag hat die Warteliste nicht.");
        // Without mail the admission stands and only a note about it goes back.
        if (!mails.configured && !shown)
            return new mail_outcome(null, "Freigeschaltet. Eine Mail ging nicht hinaus, weil kein Mailversand eingerichtet ist: Die Person meldet sich mit ihrer E-Mail-Adresse an.");
        try
        {
            string token = people.issue_link(guest.email, TimeSpan.FromDays(7), invited: true);
            return new mail_outcome(await mails.send(guest.email, "Du bist bei Stimmig freigeschaltet",
                mailer.link_mail("Du bist freigeschaltet",
                    group_name.Length > 0 ? $"Du gehörst jetzt bei Stimmig zur Gruppe «{group_name}» und siehst, was für sie ist. Mit diesem Link meldest du dich an; er gilt 7 Tage und nur einmal." : "Du hast jetzt ein Konto bei Stimmig. Mit diesem Link meldest du dich an; er gilt 7 Tage und nur einmal.",
                    site_address + "/#/anmelden/" + token, "Stimmig öffnen",
                    "Später meldest du dich mit deiner E-Mail-Adresse an und bekommst jeweils einen neuen Link. Das Passwort brauchst du nicht mehr.", null), shown), null);
        }
        catch (Exception problem) when (undeliverable(problem))
        {
            // A failed mail does not undo the admission; the reason goes back to whoever decided.
            return new mail_outcome(null, $"Freigeschaltet, aber die Mail ging nicht hinaus: {problem.Message}");
        }
    }

    public Task decline(string id)
    {
        signed_in();
        // Same rule as approve: an entry outside the deciding groups reads as missing.
        if (!people.decline(id, deciding))
            throw new request_failed(404, "Diesen Eintrag hat die Warteliste nicht.");
        return Task.CompletedTask;
    }

    // Each remembering belongs to the signed-in person; without one there is nothing to remember against.

    private Task kept(System.Func<string, bool> set, string refusal = "Das lässt sich nicht merken.")
    {
        signed_in();
        string id = person;
        if (id is null || !set(id))
            throw new request_failed(400, refusal);
        return Task.CompletedTask;
    }

    public Task set_profile(profile_request asked) =>
        kept(id => people.set_profile(id, asked), "Bitte einen Namen mit höchstens 60 Zeichen eingeben.");

    /// <summary>Whether the takes shared under a piece are shown to the person.</summary>
    public Task show_shared(string piece, shown_request asked) =>
        kept(id => people.set_shared_shown(id, piece, asked.show == true));

    public Task set_tour(string tour, tour_request asked) =>
        kept(id => people.set_tour(id, tour, asked.state));

    public Task set_places(string piece, places_request asked) =>
        kept(id => people.set_places(id, piece, asked.places));

    public Task set_marks(string piece, marks_request asked) =>
        kept(id => people.set_marks(id, piece, asked.marks));

    public Task set_part(string piece, part_request asked) =>
        kept(id => people.set_part(id, piece, asked.part));

    public Task<accounts_overview> overview()
    {
        administration();
        return Task.FromResult(people.overview(pieces.count_private));
    }

    public Task set_signup(signup_request asked) { administration(); people.allow_signup(asked.enabled == true); return Task.CompletedTask; }

    /// <summary>Saves the mail settings. An empty host turns them off again; the password only changes
    /// when one is sent.</summary>
    public Task set_mail(mail_request asked)
    {
        administration();
        // The site address is checked only when a host is given, since mails then point to it; it
        // must be absolute http or https.
        if (!string.IsNullOrWhiteSpace(asked.host)
            && !(Uri.TryCreate(asked.public_url, UriKind.Absolute, out Uri? home)
                 && (home.Scheme == "http" || home.Scheme == "https")))
            throw new request_failed(400, "Bitte die Adresse der Seite angeben, zum Beispiel https://chor.example.ch.");
        people.use_mail(asked.host, asked.port, asked.user, asked.password, asked.from, asked.public_url);
        return Task.CompletedTask;
    }

    /// <summary>Sends a test mail so that a wrong server name is found where its cause is still known.</summary>
    public async Task<mail_outcome> try_mail(email_request asked)
    {
        administration();
        string email = accounts.normalize(asked.email) ?? throw new request_failed(400, "Bitte eine gültige E-Mail-Adresse eingeben.");
        try
        {
            return new mail_outcome(await mails.send(email, "Test von Stimmig",
                mailer.link_mail("Der Mailversand geht", "Diese Mail kommt von Stimmig.", site_address, "Zu Stimmig", "", null),
                here.local), null);
        }
        catch (Exception problem) when (undeliverable(problem))
        {
            // Unlike the admissions, a failed test is an error with the server's message, because
            // finding that message is the point.
            throw new request_failed(502, "Die Mail ging nicht hinaus: " + problem.Message);
        }
    }

    public Task<made_group> add_group(group_request asked)
    {
        administration();
        return Task.FromResult(new made_group(
            people.add_group(asked.name) ?? throw new request_failed(400, "Der Name fehlt, ist zu lang oder schon vergeben.")));
    }

    public Task rename_group(string id, group_request asked)
    {
        administration();
        if (!people.rename_group(id, asked.name))
            throw new request_failed(404, "Die Gruppe gibt es nicht.");
        return Task.CompletedTask;
    }

    public Task remove_group(string id)
    {
        administration();
        if (!people.remove_group(id))
            throw new request_failed(404, "Die Gruppe gibt es nicht.");
        // The group's notices are removed only after the group itself is gone, so a failed removal
        // leaves them as they were.
        pieces.remove_notices_of(id);
        return Task.CompletedTask;
    }

    /// <summary>Gast-Passwörter gibt es nicht mehr; angenommen wird nur noch das Entfernen eines
    /// Passworts.</summary>
    public Task set_group_password(string id, group_password_request asked)
    {
        administration();
        // Only null, the removal of a password, reaches the store.
        if (asked.password is not null)
            throw new request_failed(400, "Gast-Passwörter werden nicht mehr unterstützt. Bitte einen Gast-Link verwenden.");
        string? reason = people.set_group_password(id, asked.password);
        if (reason is not null) throw new request_failed(400, reason);
        return Task.CompletedTask;
    }

    /// <summary>Schaltet einen Gast-Link einer Gruppe ab oder erstellt bzw. reaktiviert ihn.</summary>
    public Task set_guest_link(string id, group_guest_link_request asked)
    {
        administration();
        // enabled is nullable, so a missing value is refused instead of being read as false.
        if (asked.enabled is null)
            throw new request_failed(400, "Bitte angeben, ob der Gast-Link aktiv sein soll.");
        if (!people.set_guest_link(id, asked.enabled.Value))
            throw new request_failed(404, "Die Gruppe gibt es nicht.");
        return Task.CompletedTask;
    }

    /// <summary>Gives an address access and, when it is to be asked, mails it a sign-in link. An invited
    /// person whose delivery fails stays in the list and may be asked again.</summary>
    public async Task<made_user> add_user(user_request asked)
    {
        administration();
        person_account person = people.admit(asked.email, asked.groups)
            ?? throw new request_failed(400, "Bitte eine gültige E-Mail-Adresse eingeben.");
        // Without invite the address is only admitted, and nothing is mailed.
        if (asked.invite != true)
            return new made_user(person.id, null, null);
        if (!mails.configured && !shown)
            return new made_user(person.id, null, "Die Adresse ist eingetragen. Eine Einladung konnte nicht verschickt werden, weil kein Mailversand eingerichtet ist.");
        try
        {
            string token = people.issue_link(person.email, TimeSpan.FromDays(7), invited: true);
            string? invited_code = await mails.send(person.email, "Einladung zu Stimmig",
                mailer.link_mail("Du bist eingeladen", "Bei Stimmig findest du Noten und Übungshilfen. Mit diesem Link meldest du dich an; er gilt 7 Tage und nur einmal.",
                    site_address + "/#/anmelden/" + token, "Stimmig öffnen",
                    "Später meldest du dich mit deiner E-Mail-Adresse an und bekommst jeweils einen neuen Link.", null), shown);
            return new made_user(person.id, invited_code, null);
        }
        catch (Exception problem) when (undeliverable(problem))
        {
            // The person stays admitted, so the invitation can be sent again later.
            return new made_user(person.id, null, "Die Adresse ist eingetragen, aber die Einladung ging nicht hinaus: " + problem.Message);
        }
    }

    public Task set_groups(string id, user_request asked)
    {
        administration();
        if (!people.set_groups(id, asked.groups, asked.admin_of))
            throw new request_failed(404, "Die Person gibt es nicht.");
        return Task.CompletedTask;
    }

    public Task remove_user(string id)
    {
        administration();
        if (!people.remove_user(id))
            throw new request_failed(404, "Die Person gibt es nicht.");
        // Private content is removed only once the person is gone.
        pieces.remove_private_of(id);
        return Task.CompletedTask;
    }
}
