namespace Stimmig;

/// <summary>
/// Figures for the administrator.
/// </summary>
interface statistics_api
{
    /// <summary>
    /// Read-only, and under /api/admin like the other administrator routes.
    /// </summary>
    [route("GET", "/api/admin/statistics")]
    System.Threading.Tasks.Task<site_statistics> statistics();
}
