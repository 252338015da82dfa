namespace Stimmig;

using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Photino.NET;

/// <summary>
/// personal is true only for pieces with an owner; group is empty for library pieces.
/// </summary>
internal sealed record rights(bool see, bool edit, bool manage,
                              bool own, bool personal, string group,
                              bool files);

/// <summary>
/// The rules for the pages, for proofs, for names and for notes -
/// no server.
/// </summary>
internal static class library_rules
{
    /// <summary>
    /// The largest notes text in bytes.
    /// </summary>
    public const int most_notes = 5 * 1024 * 1024;

    /// <summary>
    /// The special letters we make everyday letters of, grouped by
    /// the plain letter they become.
    /// </summary>
    private const string accented =
        "àáâãäåāăą çćč ďđ èéêëēęě ğ ìíîïī ł ñńň " +
        "òóôõöőøō ŕř śşšß ţť ùúûüűūů ýÿ źżž";

    /// <summary>
    /// Each plain letter sits at an even index, in the same order as the groups in «accented». Both
    /// strings must keep the same order and number of groups.
    /// </summary>
    private const string plain_of =
        "a c d e g i l n o r s t u y z";

    /// <summary>
    /// What someone may do with a piece.
    /// </summary>
    public static rights rights_of(piece_file file, access who)
    {
        // A piece without an owner belongs to the library. Admins see all of it. Others see a
        // piece unless it is hidden, and when it has groups, only if they are in one of them.
        if (string.IsNullOrEmpty(file.owner))
        {
            var grouped = file.groups is {Count: > 0};
            var visible = who.admin ||
                          (file.hidden != true
                           && (!grouped
                               || file.groups!.Any(
                                   name => who.groups.Contains(name))));
            // Editing without being an admin needs admin rights in every group of the piece. The
            // grouped check keeps All from being true on an empty list.
            var own = !(file.hidden == true)
                      && grouped
                      && file.groups!.All(
                          name => who.admin_groups.Contains(name));
            // Library pieces are never managed, owned or personal.
            return new rights(visible, who.admin || own, false, false,
                              false, "", who.admin || own);
        }
        // A personal piece: the owner sees and edits it. Admins of its group, and admins in
        // general once a group is set, also manage it and its files. Plain members only see it.
        // Without a group only the owner has rights.
        var group = file.group ?? "";
        // Anonymous users never own a piece.
        var mine = who.user != null && file.owner == who.user;
        var the_groups = group.Length > 0
                         && (who.admin || who.admin_groups.Contains(group));
        return new rights(mine || the_groups
                          || (group.Length > 0
                              && who.groups.Contains(group)),
                          mine || the_groups, the_groups, mine, true,
                          group, the_groups);
    }

    /// <summary>
    /// One piece card from its file - null if nothing of it may be
    /// seen. «exists» tells whether a stored file is there.
    /// </summary>
    public static piece_entry? view(
        string id, piece_file file, access who,
        Func<string, bool> exists, Func<string, string> person,
        Func<string, string> group, bool versions = false)
    {
        var rights = rights_of(file, who);
        // A piece without a stored score gets no card even when it may be seen.
        if (!rights.see || file.score == null || !exists(file.score))
        {
            return null;
        }

        // The title falls back to the id, and group lists go to admins only. Files missing from
        // storage and links that are no web address are dropped. An unknown warm-up direction
        // reads as "up", an unknown accompaniment as "on".
        return new piece_entry(
            id, string.IsNullOrWhiteSpace(file.title) ? id : file.title,
            file.subtitle ?? "",
            (file.folder ?? "").Trim(),
            file.hidden == true,
            who.admin ? file.groups ?? new List<string>()
                      : new List<string>(),
            rights.personal, rights.own,
            rights.personal && file.owner != null
                ? person(file.owner) ?? "" : "",
            rights.group,
            rights.group.Length > 0 ? group(rights.group) ?? "" : "",
            folder_path(file.shared_folder), rights.edit, rights.manage,
            file.order, file.tempo, file.score_edited != null,
            file.parts ?? new List<string>(), file.score,
            file.pdf != null && exists(file.pdf) ? file.pdf : null,
            file.source != null && exists(file.source) ? file.source : null,
            (file.audio ?? new List<audio_file>())
                .Where(sound => exists(sound.file))
                .Select(sound => new audio_entry(
                    sound.label ?? sound.part ?? sound.file,
                    sound.part, sound.file)).ToList(),
            (file.documents ?? new List<document_file>())
                .Where(sheet => exists(sheet.file))
                .Select(sheet => new document_entry(
                    sheet.label ?? sheet.file, sheet.file)).ToList(),
            (file.links ?? new List<link>())
                .Where(found => is_web_address(found.url))
                .Select(found => new link_entry(found.label ?? "", found.url))
                .ToList(),
            file.no_print != true, rights.files,
            file.warmup == true,
            file.warmup_direction is "down" or "canon"
                ? file.warmup_direction : "up",
            file.tutorial is "guest" or "choir" ? file.tutorial : null,
            file.comp is "off" or "none" ? file.comp : "on",
            versions && rights.edit);
    }

    /// <summary>
    /// The library page from the choir file and the cards of the
    /// pieces (who sees which announcement).
    /// </summary>
    public static library read(choir_file choir,
                               IEnumerable<piece_entry> pieces,
                               access? who = null)
    {
        // Notices with neither title nor text are dropped. Group notices show to admins and
        // members only, never to anonymous readers. Pieces without an order come after all with
        // one, then follow the lower-case title and then the id, so the order is total.
        return new library(
            choir.name ?? "",
            (choir.notices ?? new List<notice_file>())
                .Where(said => !string.IsNullOrWhiteSpace(said.title)
                               || !string.IsNullOrWhiteSpace(said.text))
                .Where(said => string.IsNullOrEmpty(said.group)
                               || who?.admin == true
                               || (who != null
                                   && who.groups.Contains(said.group)))
                .Select(said => new notice_entry(
                    said.title ?? "", said.text ?? "",
                    folder_path(said.folder),
                    string.IsNullOrEmpty(said.group) ? null
                                                     : said.group)).ToList(),
            pieces.OrderBy(found => found.order ?? int.MaxValue)
                .ThenBy(found => found.title.ToLower(),
                        StringComparer.Ordinal)
                .ThenBy(found => found.id, StringComparer.Ordinal)
                .ToList());
    }

    /// <summary>
    /// Is a file held back because the piece may not be printed? The
    /// PDF, the source and the documents are.
    /// </summary>
    public static bool is_withheld(piece_file file, string name)
    {
        // With printing allowed nothing is withheld; audio is never withheld.
        if (file.no_print != true)
        {
            return false;
        }
        if (name == file.pdf || name == file.source)
        {
            return true;
        }
        foreach (var document in file.documents ?? new List<document_file>())
        {
            if (document.file == name)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// What text is wrong with a title (nothing - null - if it is
    /// fine)?
    /// </summary>
    public static string? title_problem(string title)
    {
        // The length counts UTF-16 letters; whitespace alone counts as missing.
        return string.IsNullOrWhiteSpace(title) || title.Length > 200
            ? "Der Titel fehlt oder ist zu lang." : null;
    }

    /// <summary>
    /// The id a title gets - made of plain letters and digits (over
    /// 100 letters it is cut) - counted onwards as long as «taken»
    /// says the id is taken.
    /// </summary>
    public static string free_id(string title, Func<string, bool> taken)
    {
        // An empty slug falls back to "stueck". If "ave-maria" is taken, the next tries are
        // "ave-maria-2" and "ave-maria-3". «taken» must turn false at some point or this never
        // ends.
        var base_id = slug(title).Length > 0 ? slug(title) : "stueck";
        var id = base_id;
        for (var count = 2; taken(id); count++)
        {
            id = $"{base_id}-{count}";
        }
        return id;
    }

    /// <summary>
    /// A new piece's file - title and owner put in, the score file
    /// named, everything else empty.
    /// </summary>
    public static piece_file new_file(string title, string owner)
    {
        // The values are positional; their order must follow piece_file's constructor.
        return new piece_file(title.Trim(), "", null, null,
                              new List<string>(), "score.musicxml",
                              null, null, new List<audio_file>(), null, null,
                              null, null, owner, null, null, null, null, null,
                              null, null, null, null, null);
    }

    /// <summary>
    /// What text is wrong with the first values of a piece?
    /// </summary>
    public static string? details_problem(piece_details details)
    {
        // A subtitle over 300 letters gets the title message too.
        if (title_problem(details.title) != null
            || details.subtitle.Length > 300)
        {
            return "Der Titel fehlt oder ist zu lang.";
        }
        // A tempo of 20 is refused and 400 is accepted; no tempo at all is fine.
        return details.tempo is {} tempo && (tempo <= 20 || tempo > 400)
            ? "Das Tempo muss zwischen 20 und 400 liegen." : null;
    }

    /// <summary>
    /// The piece with the first values put in.
    /// </summary>
    public static piece_file described(piece_file file,
                                       piece_details details)
    {
        // Order and tempo are always overwritten, null included. Folder, printing, warm-up and
        // accompaniment change only when given. An accompaniment other than "off" or "none"
        // becomes null, which view reads as "on".
        return file with
        {
            title = details.title.Trim(),
            subtitle = details.subtitle.Trim(),
            folder = details.folder != null
                ? folder_path(details.folder) : file.folder,
            order = details.order,
            tempo = details.tempo,
            no_print = details.printable is {} printable
                ? !printable : file.no_print,
            warmup = details.warmup ?? file.warmup,
            warmup_direction = details.warmup_direction is {} direction
                ? (direction is "down" or "canon"
                   ? direction : "up") : file.warmup_direction,
            comp = details.comp is {} played
                ? (played is "off" or "none" ? played : null) : file.comp
        };
    }

    /// <summary>
    /// What text is wrong with a change to a piece (nothing - null -
    /// if it is fine)?
    /// </summary>
    public static string? request_problem(piece_request request)
    {
        if (request.title == null || title_problem(request.title) != null
            || (request.subtitle != null && request.subtitle.Length > 300))
        {
            return "Der Titel fehlt oder ist zu lang.";
        }
        if (request.tempo is {} tempo && (tempo <= 20 || tempo > 400))
        {
            return "Das Tempo muss zwischen 20 und 400 liegen.";
        }
        // Lengths are of the raw text, before folder_path tidies it.
        return request.folder != null && request.folder.Length > 200
               || request.shared_folder != null
               && request.shared_folder.Length > 200
            ? "Der Name des Ordners ist zu lang." : null;
    }

    /// <summary>
    /// Is the piece in warm-up use but the score does not fit that
    /// (one voice for «a single voice», voices with entries for
    /// «a round»)?
    /// </summary>
    public static string? use_problem(piece_request request,
                                      rights may, Func<string?> notes)
    {
        // Checked only for someone with file rights who asks for a warm-up or a round. The stored
        // values are not looked at.
        if (!may.files
            || request.warmup != true && request.warmup_direction != "canon")
        {
            return null;
        }
        xml_element? score = null;
        // Notes that are missing, fail to load or are no XML count as no score, so the checks
        // below report them instead of throwing.
        try
        {
            var reading = notes();
            if (reading != null)
            {
                score = xml.read(reading).root;
            }
        }
        catch (Exception)
        {
            score = null;
        }
        if (request.warmup == true && (score?.children("part").Count ?? 0) != 1)
        {
            return "Ein Einsingen braucht genau eine Stimme in den Noten "
                   + "(Akkorde dürfen dabei sein).";
        }
        // A round needs at least two rehearsal marks anywhere in the score.
        if (request.warmup_direction == "canon"
            && (score?.descendants("rehearsal").Count ?? 0) < 2)
        {
            return "Ein Kanon braucht in den Noten die Einsätze der "
                   + "Stimmen: im Editor unter «Kanon» die 1 am Anfang "
                   + "und die 2 (3, 4 …) dort setzen, wo die nächste "
                   + "Stimme beginnt.";
        }
        return null;
    }

    /// <summary>
    /// The changes someone may make to a piece - what they may not
    /// change is left out, sharing with a group they are not in is
    /// refused.
    /// </summary>
    public static piece_patch? patch_for(piece_request request, rights may,
                                         access who)
    {
        String? share = null;
        // A null share, or the current group again, leaves the group alone. An empty share
        // unshares the piece. Sharing with a group needs the owner and a group they belong to;
        // anything else fails with 403.
        if (may.personal && request.share != null
            && request.share != may.group)
        {
            if (request.share.Length == 0
                || (may.own && who.groups.Contains(request.share)))
            {
                share = request.share;
            }
            else
            {
                throw new request_failed(403,
                    "Mit dieser Gruppe kannst du das Stück nicht teilen.");
            }
        }
        // True for library pieces. Hidden, groups and tutorial change only there and only by
        // admins. The folder changes there or by the owner, the shared folder only by managers,
        // and warm-up and accompaniment only with file rights.
        var library_piece = !may.personal;
        return new piece_patch(
            request.title, request.subtitle, request.tempo, request.order,
            library_piece || may.own ? request.folder : null,
            library_piece && who.admin ? request.hidden : null,
            library_piece && who.admin ? request.groups : null, share,
            may.manage ? request.shared_folder : null,
            request.printable, may.files ? request.warmup : null,
            may.files ? request.warmup_direction : null,
            library_piece && who.admin ? request.tutorial : null,
            may.files ? request.comp : null);
    }

    /// <summary>
    /// The whole card with a change put in - the other fields stay as
    /// they were.
    /// </summary>
    public static json_value patched(json_value kept, piece_patch patch)
    {
        // Title, subtitle, tempo and order are always written, a null tempo or order as empty. The
        // title must not be null; request_problem refuses a missing one.
        kept.@set("title", json.text(patch.title.Trim()))
            .@set("subtitle", json.text((patch.subtitle ?? "").Trim()))
            .@set("tempo", json.maybe_number(patch.tempo))
            .@set("order", json.maybe_number(patch.order));
        if (patch.folder != null)
        {
            kept.@set("folder", json.text(folder_path(patch.folder)));
        }
        if (patch.hidden != null)
        {
            kept.@set("private", json.flag((bool) patch.hidden));
        }
        if (patch.groups != null)
        {
            // Duplicate group names are dropped.
            kept.@set("groups", json.list(patch.groups.Distinct().ToList(),
                                     json.text));
        }
        if (patch.share != null)
        {
            // Moving the piece to another group clears its shared folder, which belonged to the
            // old group. A shared folder in the same patch is set afterwards and wins.
            var kept_group = kept.member("group");
            if (patch.share != (kept_group != null
                                && kept_group.kind == json_kind.text
                                    ? kept_group.text : ""))
            {
                kept.@set("sharedFolder", json.text(""));
            }
            kept.@set("group", json.text(patch.share));
        }
        if (patch.shared_folder != null)
        {
            kept.@set("sharedFolder", json.text(folder_path(patch.shared_folder)));
        }
        if (patch.printable != null)
        {
            // Stored inverted: printable true writes noPrint false.
            kept.@set("noPrint", json.flag(!(bool) patch.printable));
        }
        if (patch.warmup != null)
        {
            kept.@set("warmup", json.flag((bool) patch.warmup));
        }
        if (patch.warmup_direction != null)
        {
            kept.@set("warmupDirection", json.text(
                patch.warmup_direction is "down" or "canon"
                    ? patch.warmup_direction : "up"));
        }
        if (patch.comp != null)
        {
            if (patch.comp is "off" or "none")
            {
                kept.@set("comp", json.text(patch.comp));
            }
            else
            {
                // Any other value removes the key, which view reads as "on".
                kept.without("comp");
            }
        }
        if (patch.tutorial != null)
        {
            if (patch.tutorial == "guest" || patch.tutorial == "choir")
            {
                kept.@set("tutorial", json.text(patch.tutorial));
            }
            else
            {
                // Any other value removes the tutorial.
                kept.without("tutorial");
            }
        }
        return kept;
    }

    /// <summary>
    /// The same piece once more as a new file of the owner - title,
    /// subtitle, tempo and voices come along.
    /// </summary>
    public static piece_file copied(string id, piece_file file,
                                    string owner)
    {
        // Only the title with " (Kopie)", the subtitle, the tempo and the voices are carried over.
        // The copy starts with the default score name and no group, audio or documents.
        return new_file((string.IsNullOrWhiteSpace(file.title)
                             ? id : file.title) + " (Kopie)", owner) with
        {
            subtitle = file.subtitle ?? "",
            tempo = file.tempo,
            parts = file.parts ?? new List<string>()
        };
    }

    /// <summary>
    /// How many bytes the text takes in UTF-8.
    /// </summary>
    public static int bytes_of(string text)
    {
        var bytes = 0;
        foreach (var letter in text)
        {
            // A letter outside the basic plane is a pair of surrogates, counted 2 each, so 4 in
            // all, as UTF-8 writes it. "a" is 1, "é" is 2 and "€" is 3.
            bytes += letter < 128 ? 1 : letter < 2048 ? 2
                     : letter >= 55296 && letter <= 57343 ? 2 : 3;
        }
        return bytes;
    }

    /// <summary>
    /// What is wrong with the text of the notes (a MusicXML
    /// partitur)? Its bars are not counted.
    /// </summary>
    public static string? notes_problem(string notes)
    {
        // most_notes is 5 × 1024 × 1024 = 5,242,880 bytes.
        return bytes_of(notes) > most_notes ? "Die Noten sind zu gross." : null;
    }

    /// <summary>
    /// The partitur inside the notes text—or why it has none.
    /// </summary>
    private static (xml_element? score, string? problem) score_of(string notes)
    {
        // Size is checked first, so oversized text is never parsed.
        var problem = notes_problem(notes);
        if (problem != null)
        {
            return (null, problem);
        }
        try
        {
            var score = xml.read(notes).root;
            // Only a score-partwise root is accepted; score-timewise is refused.
            return score.name == "score-partwise"
                ? (score, null)
                : ((xml_element?) null, "Die Datei ist keine MusicXML-Partitur.");
        }
        catch (Exception failure)
        {
            return (null, "Die Noten sind kein gültiges XML: " + failure.Message);
        }
    }

    /// <summary>
    /// What is wrong with new notes (too big, no valid XML, not a
    /// partitur or without a voice)?
    /// </summary>
    public static string? new_score_problem(string notes)
    {
        var (score, problem) = score_of(notes);
        return problem ?? (score!.child("part") != null
            ? null : "Die Datei ist keine MusicXML-Partitur.");
    }

    /// <summary>
    /// What is wrong with notes being saved (a note without duration,
    /// voices with different numbers of bars)?
    /// </summary>
    public static string? score_problem(string notes)
    {
        var (score, problem) = score_of(notes);
        if (problem != null)
        {
            return problem;
        }
        // Grace notes may have no duration.
        if (score!.descendants("note").Any(
            note => note.child("grace") == null
                    && note.child("duration") == null))
        {
            return "Eine Note hat keine Dauer.";
        }
        var bars = score.children("part")
            .Select(part => part.children("measure").Count).ToList();
        // At least one voice is needed, the first with at least one bar, and all voices with the
        // same count. Bars of 12, 12 and 11 are refused.
        return bars.Count == 0 || bars[0] == 0
               || bars.Any(count => count != bars[0])
            ? "Die Stimmen haben nicht gleich viele Takte." : null;
    }

    /// <summary>
    /// The folder path without empty parts and gaps around the parts.
    /// </summary>
    public static string folder_path(string? folder)
    {
        // " A / /B " becomes "A/B", and null becomes "".
        return string.Join("/", (folder ?? "").Split('/')
            .Select(part => part.Trim()).Where(part => part.Length > 0));
    }

    /// <summary>
    /// Is it an http or https address (no spaces, 500 letters at the
    /// most)?
    /// </summary>
    public static bool is_web_address(string url)
    {
        var head = url.Length >= 8
            ? url.Substring(0, 8).ToLowerInvariant() : url.ToLowerInvariant();
        var rest = head.StartsWith("https://") ? url.Substring(8)
            : head.StartsWith("http://") ? url.Substring(7) : "";
        return rest.Length > 0 && rest[0] != '/' && url.Length <= 500
               && !url.Contains(" ");
    }

    /// <summary>
    /// Is the name a safe file name - letters, digits, dot, underscore
    /// and dash, starting with a letter or digit, with no two points
    /// next to each other?
    /// </summary>
    public static bool is_safe_name(string name)
    {
        // At most 121 letters and no ".." anywhere. The first letter must be an ASCII letter or
        // digit, so "a.b" passes and ".a" fails.
        if (name.Length == 0 || name.Length > 120 + 1 || name.Contains(".."))
        {
            return false;
        }
        for (var at = 0; at < name.Length; at++)
        {
            var letter = name[at];
            var strict = letter is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z')
                         or (>= '0' and <= '9');
            var allowed = strict
                             || (at > 0 && letter is '.' or '_' or '-');
            if (!allowed)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The special letters without accents, the rest as it is.
    /// </summary>
    public static char without_accent(char letter)
    {
        // The number of space-separated groups before the letter picks the plain letter. 'ç'
        // follows one group, so the split gives 2 parts and plain_of[2] is 'c'. The space itself
        // is a separator and stays as it is.
        var at = accented.IndexOf(letter);
        return at < 0 || letter == ' '
            ? letter
            : plain_of[accented.Substring(0, at).Split(' ').Length * 2 - 2];
    }

    /// <summary>
    /// The plain letters (a to z and the digits, 0 to 9) of a text,
    /// accents taken off, other letters as one dash between the words,
    /// never more than 100 letters.
    /// </summary>
    public static string slug(string text)
    {
        var slug_text = "";
        var lower = text.ToLower();
        for (var at = 0; at < lower.Length; at++)
        {
            var letter = without_accent(lower[at]);
            if (letter is (>= 'a' and <= 'z') or (>= '0' and <= '9'))
            {
                slug_text += letter;
            }
            else if (letter is < '\u0300' or > '\u036f'
                     && slug_text.Length > 0 && !slug_text.EndsWith("-"))
            {
                slug_text += "-";
            }
        }
        // The cut comes before the trailing dash is dropped, so a slug can end up 99 letters long.
        if (slug_text.Length > 100)
        {
            slug_text = slug_text.Substring(0, 100);
        }
        return slug_text.EndsWith("-") ? slug_text.Substring(0, slug_text.Length - 1)
            : slug_text;
    }

    /// <summary>
    /// The name of the back-up file - «one piece» with the piece,
    /// «the whole library» with the folder shown, else «the
    /// repertoire».
    /// </summary>
    public static string export_file(string? title, string? piece,
                                     string? folder, string day)
    {
        var named = slug(title ?? "");
        // A piece's name comes from its title, else from the piece id; other archives take the
        // folder. An empty result becomes "repertoire": export_file(null, null, null, day) gives
        // "stimmig-repertoire-" + day + ".zip".
        var rest = piece != null ? (named.Length > 0 ? named : slug(piece))
                                 : slug(folder ?? "");
        return $"stimmig-{(rest.Length > 0 ? rest : "repertoire")}-{day}.zip";
    }

    /// <summary>
    /// What a piece is called - its title, or its folder where the
    /// title is missing or not usable.
    /// </summary>
    public static string unread_name(string? title, string folder)
    {
        // A blank title or one over 200 letters gives the folder; a usable title is trimmed.
        return title == null || title_problem(title) != null
            ? folder : title.Trim();
    }
}
