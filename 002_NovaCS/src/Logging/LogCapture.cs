using System.Threading;

namespace NovaCS.Logging;

/// <summary>
///     Everything that is written while the capture has not been closed yet.
/// </summary>
public sealed class LogCapture : IDisposable
{
    /// <summary>
    /// Because this is AsyncLocal, a capture follows the async flow that started it. A capture
    /// started inside an awaited async method is not seen by the caller once that method returns.
    /// </summary>
    private static readonly AsyncLocal<LogCapture?> innermost = new();

    private readonly List<LogEvent> events = [];
    private bool ended;

    private LogCapture(Level minimum, LogHub hub)
    {
        Minimum = minimum;
        Hub = hub;
        // Outer is read before Start makes this capture the innermost, which links the flow's
        // captures into a chain.
        Outer = innermost.Value;
    }

    /// <summary>
    ///     Starts keeping the messages of a log, until <see cref="Dispose"/>.
    /// </summary>
    public static LogCapture Start(Level minimum = Level.Trace, LogHub? hub = null)
    {
        var capture = new LogCapture(minimum, hub ?? LogHub.Shared);
        innermost.Value = capture;
        capture.Hub.Started(capture);
        return capture;
    }

    /// <summary>
    ///     The innermost capture of the current flow of work.
    /// </summary>
    internal static LogCapture? Innermost => innermost.Value;

    /// <summary>Somebody, somewhere, keeps events at the level and in the hub.</summary>
    internal static bool Accepts(LogHub hub, Level level)
    {
        for (var capture = innermost.Value; capture is not null; capture = capture.Outer) {
            // Ended captures can stay in the chain, so they are skipped here.
            if (ReferenceEquals(capture.Hub, hub) && level >= capture.Minimum && !capture.ended) {
                return true;
            }
        }
        return false;
    }

    /// <summary>What was open before, and still is after this one.</summary>
    internal LogCapture? Outer { get; }

    internal LogHub Hub { get; }

    public Level Minimum { get; }

    /// <summary>Everything that came in, in the order of the writers.</summary>
    public IReadOnlyList<LogEvent> Events
    {
        get {
            lock (events) {
                // This returns a copy, so a test can enumerate it while writers keep adding.
                return events.ToArray();
            }
        }
    }

    /// <summary>
    ///     The captured lines in the text sinks' way, without the site: for a
    ///     test that only looks at what was written.
    ///
    ///     A value is written the way its hole says: redacted values as the
    ///     sinks write them - censored, masked or as a token.
    /// </summary>
    public IReadOnlyList<string> Lines =>
        Events.Select(e => $"{LevelNames.Upper(e.Level)} [{e.Tag}] {e.Message}").ToArray();

    internal void Add(in LogEvent e)
    {
        lock (events) {
            // Events that arrive after Dispose are dropped.
            if (!ended) {
                events.Add(e);
            }
        }
    }

    public void Clear()
    {
        lock (events) {
            events.Clear();
        }
    }

    public void Dispose()
    {
        lock (events) {
            if (ended) {
                return;
            }
            ended = true;
        }

        Hub.Ended(this);
        // The innermost capture is restored only if it is still this one. Disposing out of order
        // leaves the inner capture in place.
        if (ReferenceEquals(innermost.Value, this)) {
            innermost.Value = Outer;
        }
    }
}
