/*
 * Makes a new folder under the system's temporary path, named by a fresh GUID, so no two calls
 * share one.
 */
namespace StimmigServer
{
    internal static class statistics_tests
    {
        private static string directory()
        {
            var result = Path.Combine(Path.GetTempPath(), "stimmig_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(result);
            return result;
        }
    }
}
