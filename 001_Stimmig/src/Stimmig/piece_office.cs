/*
 * Declares the piece work beyond the score: attaching and removing files and links, searching,
 * bringing in zipped pieces, export addresses, the choir's name and notices, and placing a piece
 * in a folder. The add and remove calls each hand back a piece entry rather than changing nothing
 * visible.
 */
namespace Stimmig;

/// <summary>
/// Looking after the pieces beyond their scores: files, links, folders and
/// the choir's notices.
/// </summary>
interface piece_office
{
    bool administers { get; }

    System.Threading.Tasks.Task<System.Collections.Generic.List<found_piece>> search(string query);
    /// <summary>
    /// Each attachment call resolves to a piece entry, so callers use the returned one after the
    /// change.
    /// </summary>
    System.Threading.Tasks.Task<piece_entry> add_file(piece_entry piece, string name, TypedArrays.Uint8Array content);
    System.Threading.Tasks.Task<piece_entry> remove_file(piece_entry piece, string file);
    System.Threading.Tasks.Task<piece_entry> add_link(piece_entry piece, string url, string label);
    System.Threading.Tasks.Task<piece_entry> remove_link(piece_entry piece, string url);
    System.Threading.Tasks.Task<brought_pieces> bring(string name, TypedArrays.Uint8Array content, string replace, bool replace_existing);
    /// <summary>
    /// Unlike the rest, this answers at once with a string; it takes the same folder and piece as
    /// the export route.
    /// </summary>
    string export_address(string folder, string piece);
    System.Threading.Tasks.Task save_choir(string name, System.Collections.Generic.List<notice_entry> notices);
    System.Threading.Tasks.Task save_notices(string group, System.Collections.Generic.List<notice_entry> notices);
    System.Threading.Tasks.Task name_choir(string name);
    /// <summary>
    /// The order may be null.
    /// </summary>
    System.Threading.Tasks.Task place(piece_entry piece, string folder, int? order);
}
