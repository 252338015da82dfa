/*
 * Declares the site's main HTTP routes as attributed methods: health, session, the library, piece
 * files, creating, copying, describing, saving, restoring and removing pieces, attaching files and
 * links, choir details and notices, and packing or bringing in zips. Each method's route attribute
 * fixes the verb and path, with braces naming the parameters filled from the path or query; bodies
 * marked with sent_as travel as that media type, and at_most caps their size with the given
 * message.
 */
namespace Stimmig;

/// <summary>
/// The core endpoints.
/// </summary>
interface site_api
{
    [route("GET", "/api/health")]
    System.Threading.Tasks.Task<health> health();

    [route("GET", "/api/session")]
    System.Threading.Tasks.Task<site_session> session();

    [route("GET", "/api/library")]
    System.Threading.Tasks.Task<library> library();

    /// <summary>
    /// A file out of the piece's own folder.
    /// </summary>
    [route("GET", "/content/{piece}/{file}")]
    System.Threading.Tasks.Task<stored_file> content(string piece, string file);

    /// <summary>
    /// The title travels in the query string while the score itself is the XML body.
    /// </summary>
    [route("POST", "/api/pieces/new?title={title}")]
    System.Threading.Tasks.Task<made_piece> create(
        string title,
        [sent_as("application/xml")] string notes);

    [route("PUT", "/api/pieces/{id}")]
    System.Threading.Tasks.Task describe(string id, piece_request details);

    [route("GET", "/api/search?q={query}")]
    System.Threading.Tasks.Task<System.Collections.Generic.List<found_piece>> search(string query);

    [route("POST", "/api/pieces/{id}/copy")]
    System.Threading.Tasks.Task<made_piece> copy(string id);

    /// <summary>
    /// The upload cap is 80 × 1024 × 1024 = 83,886,080 bytes.
    /// </summary>
    [route("POST", "/api/pieces/{id}/files?name={name}")]
    System.Threading.Tasks.Task add_file(
        string id,
        string name,
        [at_most(80 * 1024 * 1024, "Die Datei ist zu gross (höchstens 80 MB).")] [sent_as("application/octet-stream")] TypedArrays.Uint8Array content);

    [route("DELETE", "/api/pieces/{id}/files/{file}")]
    System.Threading.Tasks.Task remove_file(string id, string file);

    /// <summary>
    /// A link with a name, filed under the piece.
    /// </summary>
    [route("POST", "/api/pieces/{id}/links")]
    System.Threading.Tasks.Task add_link(string id, link_request added);

    /// <summary>
    /// The link to remove is named by its url in the query.
    /// </summary>
    [route("DELETE", "/api/pieces/{id}/links?url={url}")]
    System.Threading.Tasks.Task remove_link(string id, string url);

    [route("PUT", "/api/admin/choir")]
    System.Threading.Tasks.Task save_choir(choir_request choir);

    [route("PUT", "/api/notices")]
    System.Threading.Tasks.Task save_notices(notices_request asked);

    /// <summary>
    /// The new choir name reuses the person_named body type.
    /// </summary>
    [route("PUT", "/api/admin/choir/name")]
    System.Threading.Tasks.Task name_choir(person_named asked);

    /// <summary>
    /// Takes the same folder and piece as piece_office.export_address.
    /// </summary>
    [route("GET", "/api/admin/export?folder={folder}&piece={piece}")]
    System.Threading.Tasks.Task<stored_file> pack(string folder, string piece);

    /// <summary>
    /// Both replace and existing arrive as query strings; the zip is capped at 314,572,800 bytes.
    /// </summary>
    [route("POST", "/api/admin/pieces?name={name}&replace={replace}&existing={existing}")]
    System.Threading.Tasks.Task<brought_pieces> bring(
        string name,
        string replace,
        string existing,
        [at_most(300 * 1024 * 1024, "Die Datei ist zu gross (höchstens 300 MB).")]
            [sent_as("application/zip")] sent_file content);

    /// <summary>
    /// The query's base value is passed on as started, beside the XML score.
    /// </summary>
    [route("PUT", "/api/pieces/{id}/score?base={started}")]
    System.Threading.Tasks.Task<kept_notes> save(
        string id,
        string started,
        [sent_as("application/xml")] string notes);

    /// <summary>
    /// Restoring also carries the base value, like saving.
    /// </summary>
    [route("POST", "/api/pieces/{id}/score/restore?base={started}")]
    System.Threading.Tasks.Task<kept_notes> restore(string id, string started);

    [route("DELETE", "/api/pieces/{id}")]
    System.Threading.Tasks.Task remove(string id);
}
