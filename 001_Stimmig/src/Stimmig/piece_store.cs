namespace Stimmig;

/// <summary>
/// Where the library's pieces are kept.
/// </summary>
interface piece_store
{
    /// <summary>
    /// False when new pieces cannot be kept.
    /// </summary>
    bool can_create { get; }

    System.Threading.Tasks.Task<library> read();
    /// <summary>
    /// Answers with the new entry. can_create tells whether new pieces can be kept.
    /// </summary>
    System.Threading.Tasks.Task<piece_entry> create(string title, string notes);

    /// <summary>
    /// The piece's score.
    /// </summary>
    System.Threading.Tasks.Task<string> notes(piece_entry piece);

    /// <summary>
    /// What to hand out.
    /// </summary>
    System.Threading.Tasks.Task<string> hand_out(piece_entry piece);

    /// <summary>
    /// Gives an address at once, without awaiting anything.
    /// </summary>
    string address(piece_entry piece, string file);

    System.Threading.Tasks.Task<saved_notes> save(piece_entry piece, string notes);

    System.Threading.Tasks.Task<piece_entry> restore(piece_entry piece);

    /// <summary>
    /// Like copy, this answers with an entry that callers should use from then on.
    /// </summary>
    System.Threading.Tasks.Task<piece_entry> describe(piece_entry piece, piece_details details);

    /// <summary>
    /// A second copy of the piece; the returned entry is the copy.
    /// </summary>
    System.Threading.Tasks.Task<piece_entry> copy(piece_entry piece);

    System.Threading.Tasks.Task remove(piece_entry piece);

    /// <summary>
    /// backup and take_backup carry all of the packed work as one string in each direction.
    /// </summary>
    bool can_back_up { get; }

    /// <summary>
    /// All of this choir's work, packed to bring to another machine.
    /// </summary>
    System.Threading.Tasks.Task<string> backup();

    /// <summary>
    /// Takes in what backup made.
    /// </summary>
    System.Threading.Tasks.Task<string> take_backup(string written);

    piece_office office { get; }
}
