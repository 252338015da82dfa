namespace Stimmig;

/// <summary>
/// Handing pieces out and taking back answers, both zips, both only the
/// administrator's.
/// </summary>
interface learning_api
{
    /// <summary>
    /// Folder and piece travel in the query, not the path. The package comes back as a stored_file.
    /// </summary>
    [route("GET", "/api/admin/learning?folder={folder}&piece={piece}")]
    System.Threading.Tasks.Task<stored_file> learning_package(string folder, string piece);

    /// <summary>
    /// Another machine's answers, zipped.
    /// </summary>
    [route("POST", "/api/admin/answers")]
    System.Threading.Tasks.Task<taken_answers> take_answers(
        [at_most(300 * 1024 * 1024, "Die Datei ist zu gross (höchstens 300 MB).")]
            [sent_as("application/zip")] sent_file content);
}
