namespace NovaCS;

using System.Collections.Concurrent;

/// <summary>Per Place, did any program on the build currently loaded ever stand at it.</summary>
public static class Coverage
{
    /// <summary>
    /// This returns a copy, so a reader cannot set flags. An unknown build gives an empty array.
    /// </summary>
    public static bool[] Reached(string build) => Builds.TryGetValue(build, out var flags) ? flags.ToArray() : Array.Empty<bool>();
    /// <summary>The flags a Counting build owns, one per Place: the same array to every caller, and on a build told a number different from the one its flags were made with, an error that says both numbers.</summary>
    public static bool[] Flags(string build, int count)
    {
        // The first caller's count fixes the length. Under a race the factory may run twice, but
        // only one array is kept and handed out.
        var flags = Builds.GetOrAdd(build, _ => new bool[count]);
        if (flags.Length != count) throw new InvalidOperationException($"the counting build {build} has {count} places, and this process holds {flags.Length} for that number");
        return flags;
    }
    static readonly ConcurrentDictionary<string, bool[]> Builds = new(StringComparer.Ordinal);
}
