namespace Stimmig;

/// <summary>
/// What the signing-in page shows.
/// </summary>
interface appearance_api
{
    [route("GET", "/api/appearance")]
    System.Threading.Tasks.Task<appearance> appearance();

    /// <summary>
    /// Only the colours are sent. Like the picture routes, it answers with the whole appearance.
    /// </summary>
    [route("PUT", "/api/admin/appearance")]
    System.Threading.Tasks.Task<appearance> colour(appearance_colours colours);

    /// <summary>
    /// The picture shown on the signing-in page.
    /// </summary>
    [route("PUT", "/api/admin/appearance/image")]
    System.Threading.Tasks.Task<appearance> picture(
        [at_most(2 * 1024 * 1024, "Das Bild ist zu gross (höchstens 2 MB).")]
            [sent_as("application/octet-stream")] TypedArrays.Uint8Array content);

    /// <summary>
    /// Answers with the appearance as it stands without the picture.
    /// </summary>
    [route("DELETE", "/api/admin/appearance/image")]
    System.Threading.Tasks.Task<appearance> unpicture();
}
