using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.StaticFiles;
using Photino.NET;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.IO.Compression;
using System.Net.Mail;
using System.Net.Sockets;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Threading.RateLimiting;
using System.Xml.Linq;

namespace Stimmig;

/// <summary>Die Noten wurden im Standard zwischendurch an anderer Stelle geändert als die eigene Ansicht sie kannte.</summary>
internal sealed class notes_changed_elsewhere() : Exception("Die Noten wurden inzwischen an anderer Stelle geändert. Bitte die Seite neu laden; deine Korrekturen hier gehen dabei verloren.");

/// <summary>Das Archiv auf dem Server dieser Seite.</summary>
internal sealed class remote_store(site_api api, site_session told) : piece_store, piece_office
{
    /// <summary>
    /// Maps a piece id to the hash of the notes this view last read or saved. Save and restore send
    /// that hash, so the server can answer 409 when the notes changed elsewhere in between; an id
    /// with no entry sends null.
    /// </summary>
    private readonly Dictionary<string, string> handed = new();

    public piece_office office => this;
    /// <summary>Was der Server dieser Sitzung durchgehen lässt.</summary>
    public bool administers => told.admin;
    /// <summary>Die Suchtreffer, mappt auf die Siteapi-Methode.</summary>
    public Task<List<found_piece>> search(string query) => api.search(query);

    public async Task<piece_entry> add_file(piece_entry piece, string name, TypedArrays.Uint8Array content)
    {
        await api.add_file(piece.id, name, content);
        // Each change reads the whole library again and returns the fresh entry, or throws
        // InvalidOperationException if the piece is gone.
        return await entry(piece.id);
    }

    public async Task<piece_entry> remove_file(piece_entry piece, string file)
    {
        await api.remove_file(piece.id, file);
        return await entry(piece.id);
    }

    public async Task<piece_entry> add_link(piece_entry piece, string url, string label)
    {
        await api.add_link(piece.id, new link_request(url, label));
        return await entry(piece.id);
    }

    public async Task<piece_entry> remove_link(piece_entry piece, string url)
    {
        await api.remove_link(piece.id, url);
        return await entry(piece.id);
    }
    // Mappt auf die Siteapi-Methode, die Schreiber der siteoffice.

    public Task<brought_pieces> bring(string name, TypedArrays.Uint8Array content, string? replace, bool replace_existing)
        => api.bring(name, replace, replace_existing ? "replace" : null, new sent_file(content, null));

    /// <summary>Die Adresse des Exports: ein Stück, ein Ordner oder das ganze Archiv.</summary>
    public string export_address(string? folder, string? piece)
        => "/api/admin/export" + (piece is not null ? "?piece=" + request_sender.part(piece) : folder is not null && folder.Length > 0 ? "?folder=" + request_sender.part(folder) : "");

    /// <summary>Mappt auf die Siteapi-Methode, die Schreiber der siteoffice.</summary>
    public Task save_choir(string name, List<notice_entry> notices)
        => api.save_choir(new choir_request(name, notices.Select(said => new notice_request(said.title, said.text, said.folder, said.group)).ToList()));

    /// <summary>Mappt auf die Siteapi-Methode, die Schreiber der siteoffice.</summary>
    public Task save_notices(string group, List<notice_entry> notices)
        => api.save_notices(new notices_request(group, notices.Select(said => new notice_request(said.title, said.text, said.folder, null)).ToList()));

    /// <summary>Mappt auf die Siteapi-Methode, die Schreiber der siteoffice.</summary>
    public Task name_choir(string name) => api.name_choir(new person_named(name));

    /// <summary>Mappt auf die Siteapi-Methode, die Schreiber der siteoffice.</summary>
    public Task place(piece_entry piece, string folder, int? order)
        => api.describe(piece.id, new piece_details(piece.title, piece.subtitle, order, piece.tempo, folder, null, null, null, null, null, null, null, null, null).request());

    /// <summary>Das Archiv dieser Seite, mit der Sitzung, die der Server meldet.</summary>
    public static async Task<remote_store> open(site_api api)
    {
        var told = await api.session();
        return new remote_store(api, told);
    }

    /// <summary>
    /// Any signed-in user may create pieces, not only admins.
    /// </summary>
    public bool can_create => told.admin || told.user is not null;
    /// <summary>Alle Stücke des Archivs.</summary>
    public Task<library> read() => api.library();

    /// <summary>Der Eintrag einer Kennung.</summary>
    private async Task<piece_entry> entry(string id)
        => (await api.library()).pieces.FirstOrDefault(piece => piece.id == id)
           ?? throw new InvalidOperationException("Das Stück gibt es nicht mehr.");

    /// <summary>Ein neues Stück.</summary>
    public async Task<piece_entry> create(string title, string notes)
    {
        var made = await api.create(title, notes);
        return await entry(made.id);
    }

    /// <summary>Die gespeicherten Noten.<br />Leer, solange keine Noten angehängt sind.</summary>
    public async Task<string> notes(piece_entry piece)
    {
        var file = await api.content(piece.id, piece.score);
        // A piece with no score attached yields an empty string, not null.
        return file is null ? "" : await file.text();
    }

    /// <summary>Die gespeicherten Noten, samt ihrem Fingerabdruck.</summary>
    public async Task<string> hand_out(piece_entry piece)
    {
        var written = await notes(piece);
        // Records the hash of exactly what was handed out, so a later save is checked against this
        // reading.
        handed[piece.id] = notes_hash.of(written);
        return written;
    }

    /// <summary>Die Adresse einer Datei des Stücks.</summary>
    public string address(piece_entry piece, string file)
        => "/content/" + request_sender.part(piece.id) + "/" + request_sender.part(file);
    // Die angenommene Fassung und ihr Eintrag.

    public async Task<saved_notes> save(piece_entry piece, string notes)
    {
        kept_notes said;
        // Without an earlier hand_out for this piece, null goes out as the base hash.
        try { said = await api.save(piece.id, handed.GetValueOrDefault(piece.id), notes); }
        catch (request_failed error) when (error.status == 409) { throw new notes_changed_elsewhere(); }
        // The server's new hash becomes the base, so the next save from this view is not refused
        // as a clash with its own earlier save.
        handed[piece.id] = said.hash;
        return new saved_notes(await entry(piece.id), null);
    }

    public async Task<piece_entry> restore(piece_entry piece)
    {
        // Restoring changes the stored notes too, so the base hash moves to the restored version.
        try { handed[piece.id] = (await api.restore(piece.id, handed.GetValueOrDefault(piece.id))).hash; }
        catch (request_failed error) when (error.status == 409) { throw new notes_changed_elsewhere(); }
        return await entry(piece.id);
    }

    /// <summary>Der geänderte Eintrag.</summary>
    public async Task<piece_entry> describe(piece_entry piece, piece_details details)
    {
        await api.describe(piece.id, details.request());
        return await entry(piece.id);
    }

    public async Task<piece_entry> copy(piece_entry piece)
    {
        var made = await api.copy(piece.id);
        return await entry(made.id);
    }

    public async Task remove(piece_entry piece)
    {
        await api.remove(piece.id);
        // Drops the hash so removed pieces leave nothing behind in the map.
        handed.Remove(piece.id);
    }

    /// <summary>Der Standard sichert nichts.<br />Die Stücke stehen auf dem Server, der sie ohnehin sichert.</summary>
    public bool can_back_up => false;
    /// <summary>
    /// Callers should check can_back_up first; both backup calls always throw here.
    /// </summary>
    public Task<string> backup() => throw new NotSupportedException("Die Stücke dieser Seite sichert ihr Server.");
    public Task<string> take_backup(string written) => throw new NotSupportedException("Die Stücke dieser Seite sichert ihr Server.");
}
