namespace Stimmig;

/// <summary>
/// The video tutorials a singer can reach.
/// </summary>
interface tutorials_api
{
    [route("GET", "/api/tutorials")]
    System.Threading.Tasks.Task<tutorial_list> tutorials();

    /// <summary>
    /// One video's bytes in the body, its title in the query.
    /// </summary>
    [route("POST", "/api/admin/tutorials?title={title}")]
    System.Threading.Tasks.Task<tutorial_video> upload(
        string title,
        [at_most(int.MaxValue, "Das Video ist zu gross.")] [sent_as("application/octet-stream")] sent_file content);

    /// <summary>
    /// Each administrator change answers with the whole tutorial_list, so callers can replace their
    /// copy.
    /// </summary>
    [route("PUT", "/api/admin/tutorials/{id}")]
    System.Threading.Tasks.Task<tutorial_list> describe_video(string id, tutorial_text text);

    /// <summary>
    /// The preview picture for one video.
    /// </summary>
    [route("PUT", "/api/admin/tutorials/{id}/poster?seconds={seconds}")]
    System.Threading.Tasks.Task<tutorial_list> poster(
        string id, string seconds,
        [at_most(1024 * 1024, "Das Vorschaubild ist zu gross (höchstens 1 MB).")]
            [sent_as("image/jpeg")] TypedArrays.Uint8Array content);

    /// <summary>
    /// The order is put to the collection route itself, not to one video.
    /// </summary>
    [route("PUT", "/api/admin/tutorials")]
    System.Threading.Tasks.Task<tutorial_list> order_videos(tutorial_order order);

    /// <summary>
    /// Answers with the list that is left after the removal.
    /// </summary>
    [route("DELETE", "/api/admin/tutorials/{id}")]
    System.Threading.Tasks.Task<tutorial_list> remove_video(string id);
}
