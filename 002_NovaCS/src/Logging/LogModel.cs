using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace NovaCS.Logging;

/// <summary>
/// One value that a message passed along with its template: the name that the message used for it,
/// the value itself, and the sensitivity that it was written under.
/// </summary>
public readonly record struct LogProperty(string Name, object? Value, Sensitivity Sensitivity);

/// <summary>
/// A message as a sink gets to see it. It is built once and handed the same way to every sink.
/// </summary>
public readonly struct LogEvent
{
    public LogEvent(
        DateTimeOffset time,
        Level level,
        string tag,
        string template,
        string message,
        IReadOnlyList<LogProperty> properties,
        Exception? exception,
        SourceLocation? location)
    {
        Time = time;
        Level = level;
        Tag = tag;
        Template = template;
        Message = message;
        Properties = properties;
        Exception = exception;
        Location = location;
    }

    /// <summary>
    /// Taken from the hub's clock, so that a test can fix it.
    /// </summary>
    public DateTimeOffset Time { get; }
    public Level Level { get; }
    public string Tag { get; }

    /// <summary>
    /// The message's format, with its placeholders spelled as written.
    /// </summary>
    public string Template { get; }

    /// <summary>
    /// The rendered message.
    /// </summary>
    public string Message { get; }

    /// <summary>
    /// The message's holes, in the order its template names them. Each one carries its value and the
    /// sensitivity that it was written under.
    /// </summary>
    public IReadOnlyList<LogProperty> Properties { get; }
    public Exception? Exception { get; }
    public SourceLocation? Location { get; }

    /// <summary>
    /// One line with the UTC time, the level, the tag and the message. The exception follows on the
    /// next line if there is one.
    /// </summary>
    public override string ToString()
    {
        // This is formatted with the invariant culture, so the time and padding do not change with
        // the thread's culture. The level name is left-aligned in five characters.
        FormattableString line =
            $"{Time.UtcDateTime:yyyy-MM-ddTHH:mm:ss.fff}Z {LevelNames.Upper(Level),-5} [{Tag}] {Message}";
        var text = line.ToString(CultureInfo.InvariantCulture);
        // The line break is always "\n", whatever the platform.
        return Exception == null ? text : text + "\n" + Exception;
    }
}

/// <summary>
/// How a host hands the key, the mode and the lookup store for sensitive values to a log hub.
/// </summary>
public sealed class SensitiveOptions
{
    /// <summary>
    /// The raw bytes of the HMAC key for tokenised values. They are copied when the options are read.
    /// A key with fewer than 16 bytes is refused.
    /// </summary>
    public byte[]? Key { get; set; }

    /// <summary>
    /// What a marked value may be turned into before it is written. <see cref="SensitiveMode.AsMarked"/> is what
    /// the source's markings say.
    /// </summary>
    public SensitiveMode Mode { get; set; }

    /// <summary>
    /// Where a tokenised value may be looked up again.
    /// </summary>
    public ILookupStore? LookupStore { get; set; }
}

/// <summary>
/// Everything a host decides about writing: the tag levels, the sinks, what outside logging is taken
/// in, how sensitive values are handled, and the clock.
/// </summary>
/// <remarks>
/// The defaults write Info and above, to no sink.
/// </remarks>
public sealed class LogOptions
{
    /// <summary>
    /// Which outside logging the hub takes in as its own events.
    /// </summary>
    public Capture Capture { get; set; }

    /// <summary>The level a tag without an entry of its own gets.</summary>
    public Level Minimum { get; set; } = Level.Info;

    /// <summary>
    /// Levels per tag. An entry also covers the tags below it, and the longest match rules.
    /// </summary>
    public Dictionary<string, Level> Tags { get; set; } =
        new(StringComparer.Ordinal);

    /// <summary>
    /// The hub's outputs. This list may be empty.
    /// </summary>
    public IList<ILogSink> Sinks { get; set; } = new List<ILogSink>();

    /// <summary>
    /// The HMAC key, the mode and the lookup store for sensitive values.
    /// </summary>
    public SensitiveOptions Sensitive { get; set; } = new();

    /// <summary>
    /// The clock that events are stamped with.
    /// </summary>
    public System.TimeProvider Clock { get; set; } = System.TimeProvider.System;
}

/// <summary>
/// The process's logging state, safe to use from any number of threads. Every event is written under
/// one settings object, which <see cref="Configure(LogOptions)"/> replaces whole. An event does not fail
/// because of a sink: the sink's failure is counted in <see cref="SinkFailures"/>.
/// </summary>
public sealed class LogHub
{
    /// <summary>
    /// The process's hub.
    /// </summary>
    public static LogHub Shared { get; } = new LogHub();

    private long sinkFailures;
    /// <summary>
    /// This is a copy of captures.Count written under the lock, so Capturing can be read without
    /// taking it.
    /// </summary>
    private int capturing;
    /// <summary>
    /// It is added to and removed from Trace.Listeners only under the captures lock, so the hub
    /// holds at most one.
    /// </summary>
    private TraceCapture? listener;

    /// <summary>Incremented on every change to the settings or the running captures.</summary>
    public int Version => Volatile.Read(ref version);

    /// <summary>
    /// How many times a sink threw.
    /// </summary>
    public long SinkFailures => Interlocked.Read(ref sinkFailures);

    /// <summary>
    /// Whether the hub takes in what Microsoft.Extensions.Logging writes.
    /// </summary>
    public bool CapturesExtensionsLogging => (Volatile.Read(ref settings).Capture & Capture.ExtensionsLogging) != 0;

    /// <summary>Replaces the settings whole, and starts or stops taking in trace output.</summary>
    public void Configure(LogOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Settings.Of copies and checks everything and may throw. It and the loop check below run
        // before any state changes, so a refused configuration leaves the old settings in force.
        var configured = Settings.Of(options);

        // Extensions logging is the system reading this hub's own output back, and a sink of the
        // configuration writes to it: each event would go round for ever.
        if ((configured.Capture & Capture.ExtensionsLogging) != 0
            && configured.Sinks.Any(sink => sink is IExtensionsLoggingSink))
            throw new ArgumentException(
                "Capture.ExtensionsLogging takes in what Microsoft.Extensions.Logging writes, and a sink of the " +
                "configuration writes to it: each event would go round for ever. Capture it, or forward to it, not both",
                nameof(options));

        // The captures list is also the lock for the settings, the listener and the version, so
        // Configure, Started and Ended never interleave.
        lock (captures)
        {
            // This is published with Volatile.Write to pair with the Volatile.Read in Current, and
            // readers take no lock.
            Volatile.Write(ref settings, configured);

            // Configuring Trace again while a listener exists keeps that listener rather than
            // adding a second.
            if ((configured.Capture & Capture.Trace) != 0 && listener == null)
            {
                listener = new TraceCapture(this);
                Trace.Listeners.Add(listener);
            }
            else if ((configured.Capture & Capture.Trace) == 0 && listener != null)
            {
                Trace.Listeners.Remove(listener);
                listener = null;
            }

            // answers cached against the version are stale now
            Interlocked.Increment(ref version);
        }
    }

    /// <summary>
    /// Until Configure runs there are no sinks, so LevelFor gives Off for every tag and only a
    /// capture receives events.
    /// </summary>
    private Settings settings = Settings.Unconfigured;
    private int version = 1;

    private readonly List<LogCapture> captures = new();

    internal Settings Current => Volatile.Read(ref settings);

    /// <summary>
    /// The level that a tag's events must reach to be written to the sinks. It is
    /// <see cref="NovaCS.Logging.Level.Off"/> when there are no sinks.
    /// </summary>
    internal Level ThresholdFor(string tag) => Current.LevelFor(tag);

    /// <summary>Whether a capture is alive anywhere.</summary>
    internal bool Capturing => Volatile.Read(ref capturing) > 0;

    internal void Started(LogCapture capture)
    {
        lock (captures)
        {
            captures.Add(capture);
            Volatile.Write(ref this.capturing, captures.Count);
            Interlocked.Increment(ref version);
        }
    }

    internal void Ended(LogCapture capture)
    {
        lock (captures)
        {
            // Removing a capture that is not in the list changes no count, but the version still
            // goes up.
            captures.Remove(capture);
            Volatile.Write(ref this.capturing, captures.Count);
            Interlocked.Increment(ref version);
        }
    }

    internal void Dispatch(in LogEvent e, Settings now, Level sinkThreshold)
    {
        // The sinks come from the snapshot the caller read, not from Current, so one event never
        // sees two configurations.
        if (e.Level >= sinkThreshold)
        {
            foreach (var sink in now.Sinks)
            {
                // A throwing sink is counted and skipped, and the sinks after it still get the
                // event.
                try { sink.Write(e); }
                catch (Exception) { Interlocked.Increment(ref sinkFailures); }
            }
        }
        // a running capture gets what it asked for, whatever the sinks' threshold
        for (var capture = LogCapture.Innermost; capture != null; capture = capture.Outer)
            if (capture.Hub == this && e.Level >= capture.Minimum) capture.Add(e);
    }

    /// <summary>
    /// Whether a message at this level for this tag is wanted anywhere. It is wanted when it reaches
    /// the tag's threshold, or when a running <see cref="LogCapture"/> on this hub accepts it.
    /// </summary>
    public bool Takes(Level level, string tag)
        => level >= Level.Trace && level < Level.Off && (level >= ThresholdFor(tag) || (Capturing && LogCapture.Accepts(this, level)));

    /// <summary>
    /// Writes one message, if <see cref="Takes"/> would say that it is wanted. A missing template or
    /// message is written as empty.
    /// </summary>
    public void Take(Level level, string tag, string? template, string? message,
        IReadOnlyList<LogProperty>? properties, Exception? exception)
    {
        ArgumentNullException.ThrowIfNull(tag);

        // One snapshot gives the threshold, the clock and the sinks for this event.
        var first = Current;
        var threshold = first.LevelFor(tag);
        // This is the same test as Takes, but against the snapshot's threshold rather than a fresh
        // read.
        if (level < Level.Trace || level >= Level.Off
            || (level < threshold && (!Capturing || !LogCapture.Accepts(this, level)))) return;

        var e = new LogEvent(first.Clock.GetUtcNow(), level, tag, template ?? "",
            message ?? "", properties ?? Array.Empty<LogProperty>(), exception, null);

        Dispatch(in e, first, threshold);
    }

    /// <summary>
    /// A message of the hub's own. Its template is the message, escaped.
    /// </summary>
    internal void Note(Level level, string tag, string message, Exception? exception = null)
    {
        var first = Current;
        var threshold = first.LevelFor(tag);
        if (level < threshold && (!Capturing || !LogCapture.Accepts(this, level))) return;
        var e = new LogEvent(first.Clock.GetUtcNow(), level, tag, LogSite.Escaped(message),
            message, Array.Empty<LogProperty>(), exception, null);

        Dispatch(in e, first, threshold);
    }

    internal void Failed() => Interlocked.Increment(ref sinkFailures);
}

/// <summary>
/// The configuration as the hub reads it: one immutable snapshot, which
/// <see cref="LogHub.Configure(LogOptions)"/> replaces whole.
/// </summary>
internal sealed class Settings
{
    public readonly Level Minimum;

    private readonly (string Tag, Level Level)[] tags;

    public readonly ILogSink[] Sinks;
    public readonly byte[]? Key;
    public readonly SensitiveMode Mode;
    public readonly ILookupStore? LookupStore;
    public readonly Capture Capture;
    public readonly System.TimeProvider Clock;

    /// <summary>
    /// This stays zero until FirstWithoutKey is first asked. Each Configure makes new settings, so
    /// the answer is true once per configuration.
    /// </summary>
    private int warned;

    private Settings(Level minimum, (string Tag, Level Level)[] tags, ILogSink[] sinks, byte[]? key, SensitiveMode mode,
        ILookupStore? lookupStore, Capture capture, System.TimeProvider clock)
    {
        Minimum = minimum;
        this.tags = tags;
        Sinks = sinks;
        Key = key;
        Mode = mode;
        LookupStore = lookupStore;
        Capture = capture;
        Clock = clock;
    }

    /// <summary>
    /// Checks and copies the options. The tags are sorted longest first, the sinks and the key are
    /// copied, and empty tags, null sinks and short keys are refused.
    /// </summary>
    public static Settings Of(LogOptions options)
    {
        // Tags are sorted longest first: with Db and Db.Sql configured, Db.Sql.Query is tried
        // against Db.Sql first. Equal lengths fall back to ordinal order only to fix the order,
        // since two different tags of one length cannot both match.
        var built = new List<(string Tag, Level Level)>();
        // The dictionary is read into a list, so later changes to LogOptions.Tags do not reach the
        // hub. A null Tags counts as empty.
        foreach (var rule in options.Tags ?? new Dictionary<string, Level>())
        {
            // Tags that are empty or white space are refused, but other tags are kept untrimmed.
            if (string.IsNullOrWhiteSpace(rule.Key))
                throw new ArgumentException($"a tag of {nameof(LogOptions)}.Tags is empty", nameof(options));
            built.Add((rule.Key, rule.Value));
        }

        // the longest tag is tried first, so the longest match rules
        built.Sort(static (left, right) =>
            right.Tag.Length != left.Tag.Length ? right.Tag.Length.CompareTo(left.Tag.Length)
                : string.CompareOrdinal(left.Tag, right.Tag));
        // The list is copied to an array, but the sinks themselves are shared with the options.
        var sinks = options.Sinks?.ToArray() ?? Array.Empty<ILogSink>();
        if (sinks.Any(sink => sink == null))
            throw new ArgumentException($"{nameof(LogOptions)}.Sinks holds null", nameof(options));

        var sens = options.Sensitive ?? new SensitiveOptions();
        var key = sens.Key;
        // An empty key counts as none. The key is cloned, so a later change to the caller's array
        // has no effect here.
        var fixedKey = key is { Length: > 0 } ? (byte[])key.Clone() : null;
        if (fixedKey != null && fixedKey.Length < 16)
            throw new ArgumentException(
                "SensitiveOptions.Key has fewer than 16 bytes, which a guess can find", nameof(options));

        return new Settings(options.Minimum, built.ToArray(), sinks, fixedKey, sens.Mode, sens.LookupStore,
            options.Capture, options.Clock ?? System.TimeProvider.System);
    }

    /// <summary>
    /// The level for a tag: the longest configured tag that the tag equals or lies below, or else the
    /// minimum. It is <see cref="Level.Off"/> when there are no sinks.
    /// </summary>
    public Level LevelFor(string tag)
    {
        // No sinks means Off for every tag, whatever Tags holds.
        if (Sinks.Length == 0) return Level.Off;
        foreach (var (name, level) in tags)
        {
            // An entry matches itself or a tag that continues with a dot: Db covers Db and Db.Sql
            // but not Dbx. The comparison is ordinal, so case counts.
            if (tag.StartsWith(name, StringComparison.Ordinal)
                && (tag.Length == name.Length || tag[name.Length] == '.')) return level;
        }
        return Minimum;
    }

    /// <summary>
    /// True only the first time it is asked for these settings.
    /// </summary>
    public bool FirstWithoutKey() => Interlocked.Exchange(ref warned, 1) == 0;

    /// <summary>
    /// These are the settings before any Configure: Info, no sinks, no key, nothing captured, and
    /// values written as marked.
    /// </summary>
    public static readonly Settings Unconfigured = new(Level.Info, Array.Empty<(string, Level)>(),
        Array.Empty<ILogSink>(), null, SensitiveMode.AsMarked, null, Capture.None, System.TimeProvider.System);
}

/// <summary>
/// The entry point that configures the process's hub.
/// </summary>
public static class Log
{
    public static void Configure(LogOptions options) => LogHub.Shared.Configure(options);

    /// <summary>The running process's instance.</summary>
    public static LogHub Hub => LogHub.Shared;
}
