namespace StimmigServer;

/// <summary>
/// Tests of the public player's store and site.
/// </summary>
internal static class player_tests
{
    /// <summary>A fresh temporary directory for one test.</summary>
    static string directory()
    {
        // The "N" format gives 32 hex digits, so no two tests share a player.json.
        string tree = Path.Combine(Path.GetTempPath(), "stimmig_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tree);
        return tree;
    }
}
