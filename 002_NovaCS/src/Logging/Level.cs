namespace NovaCS.Logging;

/// <summary>
/// How much a message matters, in ascending order. A site writes at a level from Trace to Fatal; Off
/// is only a threshold, above every level an event can carry. Each value fits the low byte that
/// <see cref="LogSite"/> packs a threshold into.
/// </summary>
public enum Level
{
    Trace,
    Debug,
    Info,
    Warn,
    Error,
    Fatal,
    Off
}
