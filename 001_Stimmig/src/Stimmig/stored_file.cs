namespace Stimmig;

/// <summary>
/// A file handed back: its type and its content as text.
/// </summary>
interface stored_file
{
    string type { get; }
    /// <summary>
    /// Content comes back as text whatever the type, and is read asynchronously.
    /// </summary>
    System.Threading.Tasks.Task<string> text();
}
