namespace StimmigServer;

// What bringing in an archive did with each of its files.
internal sealed class brought_archive
{
    /// <summary>
    /// The fields are readonly, so the lists can be filled but never replaced with other lists.
    /// </summary>
    public readonly List<string> added = new();
    public readonly List<string> replaced = new();
    public readonly List<string> existing = new();
    public readonly List<string> failed = new();
}
