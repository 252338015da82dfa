/*
 * Routes for recordings shared on a piece: listing them, fetching one as a stored file, uploading
 * raw bytes and deleting one by id; every route names the piece in its path.
 */
namespace Stimmig;

/// <summary>
/// Recordings shared for a piece.
/// </summary>
interface shared_api
{
    [route("GET", "/api/pieces/{piece}/shared")]
    System.Threading.Tasks.Task<System.Collections.Generic.List<shared_take>> shared(string piece);

    [route("GET", "/api/pieces/{piece}/shared/{id}")]
    System.Threading.Tasks.Task<stored_file> shared_sound(string piece, string id);

    /// <summary>
    /// The body is raw octet-stream bytes, capped at 30 × 1024 × 1024 = 31,457,280 bytes.
    /// </summary>
    [route("POST", "/api/pieces/{piece}/shared")]
    System.Threading.Tasks.Task<shared_take> share(
        string piece,
        [at_most(30 * 1024 * 1024, "Die Aufnahme ist zu lang zum Teilen.")]
            [sent_as("application/octet-stream")] TypedArrays.Uint8Array content);

    [route("DELETE", "/api/pieces/{piece}/shared/{id}")]
    System.Threading.Tasks.Task unshare(string piece, string id);
}
