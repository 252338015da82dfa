using System.Diagnostics;
using System.Text;

namespace NovaCS.Logging;

/// <summary>
/// The outside logging a hub takes in as its own events.
/// </summary>
[Flags]
public enum Capture
{
    None = 0,

    /// <summary>
    /// What System.Diagnostics.Trace writes.
    /// </summary>
    Trace = 1,

    /// <summary>
    /// What Microsoft.Extensions.Logging writes.
    /// </summary>
    ExtensionsLogging = 2
}

/// <summary>
/// The listener that a hub adds to Trace.Listeners under <see cref="Capture.Trace"/>. Each line that
/// Trace writes becomes one event with the tag Trace: a traced event at the level of its type, anything
/// else at Debug.
/// </summary>
internal sealed class TraceCapture(LogHub hub) : TraceListener
{
    private const string Tag = "Trace";

    /// <summary>
    /// Text written without a line break, kept until the line ends.
    /// </summary>
    private readonly StringBuilder pending = new();

    public override void Write(string? message)
    {
        lock (pending) {
            pending.Append(message);
        }
    }

    public override void WriteLine(string? message) => Take(Level.Debug, message);

    public override void TraceEvent(TraceEventCache? eventCache, string source, TraceEventType eventType, int id, string? message) =>
        Take(eventType switch {
            TraceEventType.Critical => Level.Fatal,
            TraceEventType.Error => Level.Error,
            TraceEventType.Warning => Level.Warn,
            TraceEventType.Information => Level.Info,
            _ => Level.Debug
        }, message);

    public override void TraceEvent(TraceEventCache? eventCache, string source, TraceEventType eventType, int id, string? format, params object?[]? args) =>
        TraceEvent(eventCache, source, eventType, id, args is null ? format : string.Format(System.Globalization.CultureInfo.InvariantCulture, format ?? "", args));

    /// <summary>
    /// The line is the pending text followed by the message. Its template is the line, escaped, as for
    /// the hub's own messages.
    /// </summary>
    private void Take(Level level, string? message)
    {
        string line;
        lock (pending) {
            line = pending.Append(message).ToString();
            pending.Clear();
        }
        hub.Take(level, Tag, LogSite.Escaped(line), line, null, null);
    }
}
