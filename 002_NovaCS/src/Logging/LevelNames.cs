namespace NovaCS.Logging;

/// <summary>
/// Off, and any value outside the named levels, is written as OFF.
/// </summary>
internal static class LevelNames
{
    /// <summary>
    ///     The level as the sinks write it: upper case. Never local: the
    ///     text sink, the console and a test all read the same characters.
    /// </summary>
    public static string Upper(Level level) => level switch {
        Level.Trace => "TRACE",
        Level.Debug => "DEBUG",
        Level.Info => "INFO",
        Level.Warn => "WARN",
        Level.Error => "ERROR",
        Level.Fatal => "FATAL",
        _ => "OFF"
    };
}
