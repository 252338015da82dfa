using System.Globalization;
using Stimmig;

namespace StimmigServer;

/// <summary>Abstimmungen des Chors: Lieder vorschlagen, mit Punkten abstimmen und darüber reden.
/// <para>
/// Wer eine Abstimmung sieht, folgt den Zugängen aus <see cref="accounts"/>. Eine Abstimmung für
/// eine Gruppe sieht, wer der Gruppe angehört. Eine Abstimmung für den ganzen Chor sehen alle.
/// Die Verwaltung sieht jede Abstimmung. Eröffnen darf die Verwaltung für den ganzen Chor und für
/// jede Gruppe; wer eine Gruppe leitet, darf für diese Gruppe eröffnen.</para>
/// <para>Ändern, beenden und löschen darf, wer die Abstimmung eröffnet hat, wer ihre Gruppe
/// leitet, und die Verwaltung. Bei geheimer Abstimmung sehen die anderen die Stimmzettel ohne
/// Namen.</para></summary>
internal sealed class vote_site : votes_api
{
    // ----- Fehler ---------------------------------------------------------------------------

    /// <summary>Diese Abstimmung gibt es nicht, oder sie ist für den Fragenden nicht sichtbar.</summary>
    public const string missing = "Diese Abstimmung gibt es nicht.";

    /// <summary>Das Mitmachen haben sich Sängerinnen und Sänger vorbehalten.</summary>
    public const string persons_only = "Zum Abstimmen bitte mit der E-Mail-Adresse anmelden.";

    /// <summary>Eine beendete Stimme bleibt, wie sie ist.</summary>
    public const string closed = "Die Abstimmung ist beendet.";

    /// <summary>Verwalten darf nur, wer sie eröffnet hat, wer ihre Gruppe leitet, und die Verwaltung.</summary>
    public const string not_yours = "Das darf, wer die Abstimmung eröffnet hat, wer die Gruppe leitet, und die Verwaltung.";

    /// <summary>Höchstens so viele Lieder je Abstimmung, und höchstens so viele Punkte oder Werte
    /// je Person.</summary>
    private const int most_songs_of_a_vote = 200;

    /// <summary>Höchstens so viele Beiträge je Abstimmung; zugleich die größte Länge der
    /// Beschreibung.</summary>
    private const int most_posts_of_a_vote = 2_000;

    // ----- Der Laden ------------------------------------------------------------------------

    private readonly vote_store polls;
    private readonly content_library library;
    private readonly accounts accounts_db;
    private readonly caller caller;
    private readonly Func<DateTimeOffset> clock;

    /// <summary>Die Uhr ist austauschbar: Ende und Offenstand hängen von ihr ab.</summary>
    public vote_site(vote_store polls, content_library pieces, accounts people, caller asking, Func<DateTimeOffset> now)
    {
        this.polls = polls;
        library = pieces;
        accounts_db = people;
        caller = asking;
        clock = now;
    }

    /// <summary>
    /// Without an explicit clock, the current UTC time is used.
    /// </summary>
    public vote_site(vote_store polls, content_library pieces, accounts people, caller asking)
        : this(polls, pieces, people, asking, () => DateTimeOffset.UtcNow)
    {
    }

    // ----- Wer darf es sehen ----------------------------------------------------------------

    private bool admin => caller.role == "admin";

    /// <summary>Die Person dazu, oder <c>null</c> für die Website und die Verwaltung.</summary>
    private person_account? person => caller.role == "user" ? accounts_db.find(caller.user!) : null;

    /// <summary>Wer da ist, als Kennung und Name: die Verwaltung unter ihrem Nutzernamen, sonst
    /// die Person mit ihrer Nummer.</summary>
    private (string who, string name) taking_part()
    {
        // No role gives 401. Any role other than admin or user, or a user without an account,
        // gives 403.
        if (caller.role is null)
        {
            throw new request_failed(401, "Bitte zuerst anmelden.");
        }
        if (admin)
        {
            // Fallback id and name for an admin caller without user or name.
            return (caller.user ?? "admin", caller.name ?? "Verwaltung");
        }
        if (person is { } asking)
        {
            return (asking.id, asking.called);
        }
        throw new request_failed(403, persons_only);
    }

    /// <summary>Jetzt, als Text, den alle Rechner gleich lesen.</summary>
    private string moment()
    {
        return clock().ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
    }

    /// <summary>Eine Gruppenabstimmung sieht, wer der Gruppe angehört; die Verwaltung und
    /// Abstimmungen für den ganzen Chor sehen alle.</summary>
    private bool sees(vote_poll poll)
    {
        // Votes with an empty group belong to the whole choir. For a group vote a non-admin must
        // be a member, and a caller without a person account sees no group votes at all.
        if (!admin && poll.group.Length != 0)
        {
            return person is { } asking && accounts_db.groups_of(asking.id).Contains(poll.group);
        }
        return true;
    }

    /// <summary>
    /// Group leaders manage only group votes; a whole-choir vote is managed by its opener and the
    /// admin alone.
    /// </summary>
    private bool manages(vote_poll poll, string you) =>
        admin || poll.opener == you
        || (poll.group.Length > 0 && accounts_db.admin_groups_of(you).Contains(poll.group));

    /// <summary>Offen, solange niemand sie beendet und die Zeit des Endes noch nicht da ist.</summary>
    public static bool is_open(vote_poll poll, DateTimeOffset at)
    {
        if (poll.ended.Length > 0)
        {
            return false;
        }
        // Without a closing time, a vote stays open until it is ended. A closing time that cannot
        // be parsed also counts as open. At the exact closing instant the vote is already closed,
        // because the comparison is at >= end.
        return poll.closes.Length == 0 || !(moment_of(poll.closes) is { } end && at >= end);
    }

    /// <summary>
    /// AssumeUniversal makes a text without an offset count as UTC, not as the server's local time.
    /// </summary>
    private static DateTimeOffset? moment_of(string said) =>
        DateTimeOffset.TryParse(said, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset when)
            ? when
            : null;

    /// <summary>Die Abstimmung, wie der Ansehende sie sehen darf: bei geheimer Wahl die fremden
    /// Stimmzettel ohne Namen und Zeitpunkt.</summary>
    private vote_detail detail(vote_poll poll, string you)
    {
        // In secret votes only other people's ballots lose voter, name and cast time. The viewer's
        // own ballot stays whole, so they can still see their own picks. The group name is read
        // fresh, falling back to the stored one if the group no longer has a name.
        vote_poll counted = poll with
        {
            group_name = poll.group.Length > 0 ? accounts_db.group_name(poll.group) ?? poll.group_name : "",
            ballots = poll.secret == true
                ? poll.ballots.Select(ballot => ballot.voter == you ? ballot : ballot with { voter = "", voter_name = "", cast = "" }).ToList()
                : poll.ballots,
        };
        return new vote_detail(counted, is_open(poll, clock()), manages(poll, you), true, you);
    }

    /// <summary>Nur, was man sehen darf.</summary>
    private vote_poll seen(string id)
    {
        // A missing vote and an invisible vote give the same 404, so the answer does not reveal
        // whether the vote exists.
        vote_poll? poll = polls.find(id);
        if (poll is null || !sees(poll))
        {
            throw new request_failed(404, missing);
        }
        return poll;
    }

    /// <summary>Der Text ohne Leerraum an den Enden, höchstens so lang wie erlaubt.</summary>
    private static string text(string? said, int most, string refusal)
    {
        // Null counts as empty, and the length is measured after trimming.
        string trimmed = (said ?? "").Trim();
        if (trimmed.Length > most)
        {
            throw new request_failed(400, refusal);
        }
        return trimmed;
    }

    /// <summary>Ein Ende in der Zukunft, ausgerichtet auf UTC: der Vergleich geschieht auf dem
    /// Server.</summary>
    private string closing(string? said)
    {
        if (said is null || said.Trim().Length == 0)
        {
            return "";
        }
        // The end must lie strictly after now; it is stored in UTC so that is_open compares on the
        // server clock.
        DateTimeOffset end = moment_of(said.Trim()) ?? throw new request_failed(400, "Das Ende der Abstimmung ist kein Zeitpunkt.");
        if (end <= clock())
        {
            throw new request_failed(400, "Das Ende der Abstimmung liegt in der Vergangenheit.");
        }
        return end.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
    }

    /// <summary><c>0</c> heißt ohne Grenze.</summary>
    private static int most_songs(int? said)
    {
        // Null and 0 both mean no limit; the allowed range is 0 to 100.
        if (said is not (null or 0) and (< 0 or > 100))
        {
            throw new request_failed(400, "Wie viele Lieder jemand vorschlägt, ist eine Zahl von 0 bis 100.");
        }
        return said ?? 0;
    }

    /// <summary>Wie vielen Liedern jemand Punkte gibt: eins bis zweihundert, ohne Angabe drei.</summary>
    private static int ranks(int? said)
    {
        // Without a value, each person ranks three songs.
        if (said is not null and (< 1 or > most_songs_of_a_vote))
        {
            throw new request_failed(400, $"Wie vielen Liedern jemand Punkte gibt, ist eine Zahl von {1} bis {most_songs_of_a_vote}.");
        }
        return said ?? vote_rules.usual_ranks;
    }

    /// <summary>Wie viele Werte ein Lied von einer Person bekommt: null bis zweihundert, ohne
    /// Angabe eins.</summary>
    private static int per_song(int? said)
    {
        // Without a value, a song gets one value per person.
        if (said is not null and (< 0 or > most_songs_of_a_vote))
        {
            throw new request_failed(400, $"Wie viele Werte ein Lied von einer Person bekommt, ist eine Zahl von 0 bis {most_songs_of_a_vote}.");
        }
        return said ?? 1;
    }

    /// <summary>Die Meldung, wenn ein Lied von einer Person zu viele Werte bekäme.</summary>
    private static string too_often(vote_poll poll) => vote_rules.per_song(poll) == 1
        ? "Ein Lied bekommt von jeder Person nur einen Wert."
        : $"Ein Lied bekommt von jeder Person höchstens {vote_rules.per_song(poll)} Werte.";

    // ----- Lesen ----------------------------------------------------------------------------

    public Task<vote_overview> votes()
    {
        (string you, _) = taking_part();
        // Open votes come first, then the newest first. Comparing "opened" ordinally works because
        // moment() always writes UTC in the round-trip format, which has a fixed width, so text
        // order equals time order.
        List<vote_summary> shown = polls.all()
            .Where(sees)
            .OrderBy(poll => is_open(poll, clock()) ? 0 : 1)
            .ThenByDescending(poll => poll.opened, StringComparer.Ordinal)
            .Select(poll =>
            {
                // A leader is shown only if it actually has points, so a vote without ballots
                // shows none.
                vote_song? first = vote_rules.ranked(poll).FirstOrDefault();
                return new vote_summary(
                    poll.id, poll.title, poll.group.Length > 0 ? accounts_db.group_name(poll.group) ?? poll.group_name : "",
                    poll.opener_name, poll.opened, poll.closes, is_open(poll, clock()),
                    poll.songs.Count, poll.ballots.Count,
                    poll.ballots.Any(ballot => ballot.voter == you),
                    first is not null && vote_rules.points(poll, first.id) > 0 ? first.title : "",
                    poll.secret);
            })
            .ToList();
        // Die Verwaltung darf Abstimmungen für den ganzen Chor und jede Gruppe eröffnen; sonst
        // kommen nur die Gruppen in Frage, die man leitet.
        List<membership> choices = admin
            ? accounts_db.overview(_ => 0).groups.Select(group => new membership(group.id, group.name, true)).ToList()
            : (accounts_db.describe(person!.id)?.memberships ?? []).Where(group => group.admin).ToList();
        return Task.FromResult(new vote_overview(shown, choices, admin));
    }

    // ----- Eröffnen und Ändern --------------------------------------------------------------

    /// <summary>Eröffnen darf die Verwaltung für den ganzen Chor oder eine Gruppe, und wer eine
    /// Gruppe leitet, für diese Gruppe.</summary>
    public Task<vote_detail> open_vote(vote_request asked)
    {
        (string who, string name) = taking_part();
        string title = text(asked.title, 120, "Der Titel ist zu lang.");
        if (title.Length == 0)
        {
            throw new request_failed(400, "Bitte einen Titel angeben.");
        }
        string group = (asked.group ?? "").Trim();
        string group_name = "";
        // Only the admin may leave the group empty to open a vote for the whole choir.
        if (group.Length == 0 && !admin)
        {
            throw new request_failed(403, "Eine Abstimmung für den ganzen Chor eröffnet die Verwaltung.");
        }
        if (group.Length > 0)
        {
            // An unknown group is rejected with 400 before leadership is checked.
            group_name = accounts_db.group_name(group) ?? throw new request_failed(400, "Diese Gruppe gibt es nicht.");
            if (!admin && !accounts_db.admin_groups_of(who).Contains(group))
            {
                throw new request_failed(403, "Eine Abstimmung für eine Gruppe eröffnet, wer die Gruppe leitet.");
            }
        }

        // Every field check runs before add, so a refused field stores nothing.
        var poll = new vote_poll(
            Guid.NewGuid().ToString("N"), title,
            text(asked.about, most_posts_of_a_vote, "Die Beschreibung ist zu lang."), group, group_name,
            who, name, moment(), closing(asked.closes), "", most_songs(asked.most_songs),
            [], [], [], asked.secret ?? false, ranks(asked.ranks), per_song(asked.per_song));
        // add returning false means the store takes no more votes.
        if (!polls.add(poll))
        {
            throw new request_failed(409, "Es gibt schon zu viele Abstimmungen.");
        }
        return Task.FromResult(detail(poll, who));
    }

    public Task<vote_detail> vote(string id)
    {
        (string you, _) = taking_part();
        return Task.FromResult(detail(seen(id), you));
    }

    /// <summary>Ändert eine Abstimmung, die der Fragende sieht und verwaltet.</summary>
    private vote_detail managed(string id, Func<vote_poll, vote_poll> change)
    {
        (string who, string name) you = taking_part();
        // The checks run on the poll as update finds it, not on an earlier separate read. A null
        // result means there is no vote with this id.
        vote_poll? changed = polls.update(id, found =>
        {
            if (!sees(found))
            {
                throw new request_failed(404, missing);
            }
            if (!manages(found, you.who))
            {
                throw new request_failed(403, not_yours);
            }
            return change(found);
        });
        if (changed is null)
        {
            throw new request_failed(404, missing);
        }
        return detail(changed, you.who);
    }

    /// <summary>Ändert eine Abstimmung, die der Fragende sieht, im Namen dessen, der da ist.</summary>
    private vote_detail taken_part(string id, Func<vote_poll, (string who, string name), vote_poll> change)
    {
        (string who, string name) you = taking_part();
        // Only visibility is checked here; each caller decides who may change what.
        vote_poll? changed = polls.update(id, found =>
        {
            if (!sees(found))
            {
                throw new request_failed(404, missing);
            }
            return change(found, you);
        });
        if (changed is null)
        {
            throw new request_failed(404, missing);
        }
        return detail(changed, you.who);
    }

    /// <summary>Wer sie verwaltet, ändert sie: die Titelzeile, die Beschreibung, das Ende, die
    /// Punkte, die Werte je Lied, die Obergrenze und ob geheim abgestimmt wird.</summary>
    public Task<vote_detail> change_vote(string id, vote_request asked) =>
        Task.FromResult(managed(id, found =>
        {
            // A missing title keeps the old one, but a title that is empty after trimming is
            // rejected rather than kept.
            string title = asked.title is null ? found.title : text(asked.title, 120, "Der Titel ist zu lang.");
            if (title.Length == 0)
            {
                throw new request_failed(400, "Bitte einen Titel angeben.");
            }
            // Ist schon geheim abgestimmt worden, wird die Abstimmung nicht mehr öffentlich.
            if (asked.secret == false && found.secret == true && found.ballots.Count > 0)
            {
                throw new request_failed(409, "Hier wurde schon geheim abgestimmt: die Punkte bleiben geheim.");
            }
            // Zuerst Punkte und Werte je Lied; ändert sich die Zahl der Punkte, werden die
            // vorhandenen Stimmzettel umgerechnet.
            vote_poll changed = found with
            {
                per_song = asked.per_song is null ? found.per_song : per_song(asked.per_song),
                ranks = asked.ranks is null ? found.ranks : ranks(asked.ranks),
            };
            // Ballots are refitted only when the effective number of ranks changes. Each keeps its
            // cast time, and a ballot left with no song is dropped because ballot_of returns null.
            if (vote_rules.ranks(changed) != vote_rules.ranks(found))
            {
                // Ein Zettel, auf dem danach kein Lied mehr steht, verschwindet.
                changed = changed with
                {
                    ballots = found.ballots
                        .Select(ballot => ballot_of(changed, ballot.voter, ballot.voter_name,
                            vote_rules.refit(vote_rules.picks(found, ballot), vote_rules.ranks(found),
                                vote_rules.ranks(changed), vote_rules.per_song(changed)), ballot.cast))
                        .Where(ballot => ballot is not null)
                        .Cast<vote_ballot>()
                        .ToList(),
                };
            }
            // Jeder Zettel muss zu den neuen Regeln passen, sonst bleibt alles, wie es war.
            if (!changed.ballots.All(ballot => vote_rules.fits(changed, vote_rules.picks(changed, ballot))))
            {
                // This also catches lowering per_song without touching ranks. Throwing here leaves
                // title, end and the other fields unchanged, because they are applied only after
                // this check.
                throw new request_failed(409, "Hier hat schon jemand einem Lied mehr Werte gegeben.");
            }
            // Null fields keep their old value. An empty closes text clears the end, and a new end
            // must still lie in the future.
            return changed with
            {
                title = title,
                about = asked.about is null ? found.about : text(asked.about, most_posts_of_a_vote, "Die Beschreibung ist zu lang."),
                closes = asked.closes is null ? found.closes : closing(asked.closes),
                most_songs = asked.most_songs is null ? found.most_songs : most_songs(asked.most_songs),
                secret = asked.secret ?? found.secret,
            };
        }));

    /// <summary>Abstimmung beenden: die Uhr des Servers wird der Zeitpunkt. Auch vor dem Ende
    /// geht das, und eine schon beendete bleibt, was sie ist.</summary>
    public Task<vote_detail> end_vote(string id) =>
        Task.FromResult(managed(id, found => is_open(found, clock()) ? found with { ended = moment() } : found));

    /// <summary>Löschen darf, wer die Abstimmung verwaltet.</summary>
    public Task remove_vote(string id)
    {
        // The no-op change still runs the visibility and manager checks inside update, so a caller
        // who may not see or manage the vote gets 404 or 403 before anything is removed.
        managed(id, found => found);
        polls.remove(id);
        return Task.CompletedTask;
    }

    // ----- Vorschlagen ----------------------------------------------------------------------

    /// <summary>Vorschlagen darf, wer die Abstimmung sieht, solange sie offen ist: ein Stück aus
    /// der Bibliothek oder ein Lied mit Titel und Links. Die Verwaltung schlägt auch im Namen von
    /// jemand anderem vor; dann vermerkt der Vorschlag, von wem er kommt.</summary>
    public Task<vote_detail> propose(string id, song_request asked) =>
        Task.FromResult(taken_part(id, (found, you) =>
        {
            // Proposals are possible only while the vote is open.
            if (!is_open(found, clock()))
            {
                throw new request_failed(409, closed);
            }
            bool on_behalf = asked.for_user is not null and not "" || asked.for_name?.Trim().Length > 0;
            if (on_behalf && !admin)
            {
                throw new request_failed(403, "Ein Lied im Namen von jemand anderem schlägt die Verwaltung vor.");
            }
            string by = you.who;
            string called = you.name;
            // for_user takes precedence over for_name when both are given.
            if (asked.for_user is not null and not "")
            {
                by = asked.for_user;
                called = accounts_db.find(asked.for_user)?.called
                    ?? throw new request_failed(400, "Diese Person gibt es nicht.");
            }
            else if (on_behalf)
            {
                by = "";
                called = text(asked.for_name, 80, "Der Name ist zu lang.");
            }
            string piece = (asked.piece ?? "").Trim();
            string title = "";
            var links = new List<string>();
            if (piece.Length > 0)
            {
                // Ein Stück der Bibliothek: den Titel gibt das Stück, und vorschlagen kann es nur,
                // wer es sehen darf.
                if (!(library.rights_to(piece, accounts_db.access_of(admin, person?.id))?.see == true)
                    || library.title_of(piece) is not { } registered)
                {
                    throw new request_failed(404, "Das Stück gibt es nicht.");
                }
                // Pieces are deduplicated by id. Free titles are deduplicated case-insensitively
                // only against other free titles, so a free title may equal a library piece's
                // title.
                if (found.songs.Any(song => song.piece == piece))
                {
                    throw new request_failed(409, "Dieses Stück ist schon vorgeschlagen.");
                }
                title = registered;
            }
            else
            {
                title = text(asked.title, 120, "Der Titel ist zu lang.");
                if (title.Length == 0)
                {
                    throw new request_failed(400, "Bitte einen Titel angeben oder ein Stück wählen.");
                }
                if (found.songs.Any(song => song.piece.Length == 0 && string.Equals(song.title, title, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new request_failed(409, "Dieses Lied ist schon vorgeschlagen.");
                }
                foreach (string said in asked.links ?? [])
                {
                    string link = said.Trim();
                    if (link.Length == 0)
                    {
                        continue;
                    }
                    if (link.Length > 500 || !Uri.TryCreate(link, UriKind.Absolute, out Uri? uri)
                        || uri.Scheme is not ("http" or "https"))
                    {
                        throw new request_failed(400, "Ein Link beginnt mit http:// oder https://.");
                    }
                    links.Add(link);
                }
                // Blank links are skipped before counting, so up to five non-blank links pass.
                if (links.Count > 5)
                {
                    throw new request_failed(400, "Ein Lied hat höchstens fünf Links.");
                }
            }
            // Die Obergrenze je Person bindet die Verwaltung nicht; 0 heißt ohne Grenze.
            if (!admin && found.most_songs > 0 && found.songs.Count(song => song.by == by) >= found.most_songs)
            {
                throw new request_failed(409, found.most_songs == 1
                    ? "In dieser Abstimmung schlägt jede Person ein Lied vor."
                    : $"In dieser Abstimmung schlägt jede Person höchstens {found.most_songs} Lieder vor.");
            }
            // The total cap of 200 songs binds the admin too, unlike the per-person limit above.
            if (found.songs.Count >= most_songs_of_a_vote)
            {
                throw new request_failed(409, "Die Abstimmung hat schon zu viele Lieder.");
            }
            var song = new vote_song(
                Guid.NewGuid().ToString("N"), title, piece, links,
                text(asked.note, 500, "Die Bemerkung ist zu lang."), by, called,
                on_behalf ? you.name : "", moment());
            return found with { songs = [.. found.songs, song] };
        }));

    public Task<vote_detail> withdraw(string id, string song) =>
        Task.FromResult(taken_part(id, (found, you) =>
        {
            vote_song? listed = found.songs.FirstOrDefault(listed => listed.id == song)
                ?? throw new request_failed(404, "Dieses Lied gibt es in der Abstimmung nicht.");
            // Wer die Abstimmung verwaltet, streicht jedes Lied; sonst nimmt zurück, wer es
            // vorgeschlagen hat, und das nur, solange noch abgestimmt wird.
            if (!manages(found, you.who) && (listed.by != you.who || !is_open(found, clock())))
            {
                throw new request_failed(403, "Ein Lied nimmt zurück, wer es vorgeschlagen hat, solange die Abstimmung offen ist.");
            }
            // The withdrawn song becomes an empty slot, so the other picks keep their positions. A
            // ballot with nothing left is removed.
            return found with
            {
                songs = found.songs.Where(listed => listed.id != song).ToList(),
                ballots = found.ballots
                    .Select(ballot => ballot_of(found, ballot.voter, ballot.voter_name,
                        vote_rules.picks(found, ballot).Select(given => given == song ? "" : given).ToArray(), ballot.cast))
                    .Where(ballot => ballot is not null)
                    .Cast<vote_ballot>()
                    .ToList(),
            };
        }));

    // ----- Abstimmen ------------------------------------------------------------------------

    /// <summary>Abstimmen, solange die Abstimmung offen ist. Wie vielen Liedern jemand Punkte
    /// gibt und wie viele Werte ein Lied bekommt, legt die Abstimmung fest.</summary>
    public Task<vote_detail> cast(string id, ballot_request asked) =>
        Task.FromResult(taken_part(id, (found, you) =>
        {
            if (!is_open(found, clock()))
            {
                throw new request_failed(409, closed);
            }
            // Die Lieder der Reihe nach, oder in der alten Form drei, zwei, eins.
            string[] said = asked.picks?.Select(song => song ?? "").ToArray()
                            ?? [asked.three ?? "", asked.two ?? "", asked.one ?? ""];
            // Empty entries beyond the rank count are allowed; only filled ones are rejected.
            if (said.Skip(vote_rules.ranks(found)).Any(song => song.Length > 0))
            {
                throw new request_failed(400, vote_rules.ranks(found) == 1
                    ? "In dieser Abstimmung gibt jede Person einem Lied ihren Punkt."
                    : $"In dieser Abstimmung gibt jede Person {vote_rules.ranks(found)} Liedern Punkte.");
            }
            // The picks are padded or cut to exactly the rank count, e.g. ranks 3 and ["a"] give
            // ["a", "", ""].
            string[] picks = Enumerable.Range(0, vote_rules.ranks(found))
                .Select(index => index < said.Length ? said[index] : "")
                .ToArray();
            if (picks.Any(song => song.Length > 0 && !found.songs.Any(listed => listed.id == song)))
            {
                throw new request_failed(400, "Dieses Lied gibt es in der Abstimmung nicht.");
            }
            // Noch einmal abstimmen ersetzt den eigenen Zettel; ein leerer Zettel nimmt die
            // Stimme zurück.
            if (!vote_rules.fits(found, picks))
            {
                throw new request_failed(400, too_often(found));
            }
            // The caller's old ballot is removed first, so a new ballot replaces it with a fresh
            // cast time, and an all-empty one simply withdraws the vote.
            var ballots = found.ballots.Where(ballot => ballot.voter != you.who).ToList();
            vote_ballot? ballot = ballot_of(found, you.who, you.name, picks, moment());
            return found with { ballots = ballot is null ? ballots : [.. ballots, ballot] };
        }));

    /// <summary>Ein Stimmzettel, oder <c>null</c>, wenn kein Lied darauf steht. Die ersten drei
    /// Lieder stehen auch in den einzelnen Feldern; die ganze Liste nur, wenn nicht drei Liedern
    /// Punkte gegeben werden.</summary>
    private static vote_ballot? ballot_of(vote_poll poll, string voter, string voter_name, string[] given, string cast)
    {
        // An empty array also counts as no song.
        if (given.All(song => song.Length == 0))
        {
            return null;
        }
        // Only the first three picks go into the single fields. With ranks 5 the fields hold picks
        // one to three and the list holds all five; with ranks 3 the list is null.
        return new vote_ballot(
            voter, voter_name,
            given.Length > 0 ? given[0] : "", given.Length > 1 ? given[1] : "", given.Length > 2 ? given[2] : "",
            cast, vote_rules.ranks(poll) == 3 ? null : given.ToList());
    }

    /// <summary>Einen Beitrag zur Diskussion schreibt, wer die Abstimmung sieht, auch nach ihrem
    /// Ende.</summary>
    public Task<vote_detail> write(string id, post_request asked) =>
        Task.FromResult(taken_part(id, (found, you) =>
        {
            // Posts are allowed after the end as well, up to 4000 characters.
            string text = vote_site.text(asked.text, 4000, "Der Beitrag ist zu lang.");
            if (text.Length == 0)
            {
                throw new request_failed(400, "Der Beitrag ist leer.");
            }
            // The cap of 2000 posts is the same constant that limits the description length.
            if (found.posts.Count >= most_posts_of_a_vote)
            {
                throw new request_failed(409, "Die Diskussion hat schon zu viele Beiträge.");
            }
            vote_post post = new(Guid.NewGuid().ToString("N"), you.who, you.name, text, moment());
            return found with { posts = [.. found.posts, post] };
        }));

    /// <summary>Zurücknehmen darf, wer ihn geschrieben hat, oder wer die Abstimmung verwaltet.</summary>
    public Task<vote_detail> unwrite(string id, string post) =>
        Task.FromResult(taken_part(id, (found, you) =>
        {
            vote_post? listed = found.posts.FirstOrDefault(listed => listed.id == post);
            if (listed is null)
            {
                throw new request_failed(404, "Diesen Beitrag gibt es nicht.");
            }
            // Besides the author, anyone who manages the vote may remove a post.
            if (listed.author != you.who && !manages(found, you.who))
            {
                throw new request_failed(403, "Einen Beitrag nimmt zurück, wer ihn geschrieben hat.");
            }
            return found with { posts = found.posts.Where(listed => listed.id != post).ToList() };
        }));

}
