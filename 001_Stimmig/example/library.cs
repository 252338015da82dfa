// The library's jobs as the page does them, through remote_store over the HTTP transport, signed in
// as the administration: a new piece from a MusicXML file, a search, and an import of a file or of
// a whole exported library.
using Stimmig;

static class library_jobs
{
    static async Task<remote_store> opened(http_transport transport, string password)
    {
        await new account_requests(transport).login(new login_request(password, false));
        return await remote_store.open(new site_requests(transport));
    }

    /// A new piece from the MusicXML score in file; prints its id.
    public static async Task add(string server, string password, string title, string file)
    {
        using var transport = new http_transport(new Uri(server));
        var piece = await (await opened(transport, password)).create(title, await File.ReadAllTextAsync(file));
        Console.WriteLine($"{piece.id}  {piece.title}");
    }

    /// The pieces whose title or lyrics hold all the words, with the lyrics around the first.
    public static async Task search(string server, string password, string words)
    {
        using var transport = new http_transport(new Uri(server));
        foreach (var found in await (await opened(transport, password)).search(words))
            Console.WriteLine($"{found.id}  {found.text}");
    }

    /// A piece (.musicxml, .mxl, .mscz, .zip) or an exported library brought in; existing pieces
    /// are replaced when asked.
    public static async Task import(string server, string password, string file, bool replace)
    {
        using var transport = new http_transport(new Uri(server));
        var brought = await (await opened(transport, password)).bring(Path.GetFileName(file),
            new TypedArrays.Uint8Array(new TypedArrays.ArrayBuffer(await File.ReadAllBytesAsync(file))), null, replace);
        Console.WriteLine(brought.archive == true
            ? $"added: {string.Join(", ", brought.added)}; replaced: {string.Join(", ", brought.replaced)}; kept: {string.Join(", ", brought.existing)}; failed: {string.Join(", ", brought.failed)}"
            : brought.id);
    }
}
