/*
 * Keeps trace state for each build name in a process-wide table and decides which recording hears
 * a build's events. Listen pushes a listening onto an async-local chain and makes its recording
 * the build's latest. The handle it returns undoes both, once. Listener prefers the nearest
 * listening for this build in the current flow and otherwise falls back to the latest. Current
 * holds the innermost traced frame for each async flow.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading;

namespace NovaCS.Runtime;

public sealed class TraceBuild
{
    /// <summary>
    /// Counts active listenings across all builds, so Listener can return null at once when nothing
    /// listens.
    /// </summary>
    private static int Listeners;
    private TraceRecording? latest;
    private int[]? numbers;

    private static readonly ConcurrentDictionary<string, TraceBuild> Builds =
        new(StringComparer.Ordinal);
    private static readonly AsyncLocal<Listening?> Flow = new();

    internal static TraceBuild Named(string build) =>
        Builds.GetOrAdd(build, _ => new TraceBuild());

    public static void Number(string build, int[] numbers) =>
        Named(build).numbers = numbers;

    public static IDisposable Hear(string build, TraceRecording recording)
    {
        recording.Hearing(1);
        return Listen(Named(build), recording, () => recording.Hearing(-1));
    }

    internal static IDisposable Listen(TraceBuild build, TraceRecording recording, Action stopped)
    {
        var before = Flow.Value;
        Flow.Value = new Listening(build, recording, before);
        // Keeps the previous latest so that Stop can put it back if this recording is still the
        // latest at that point.
        var previous = Volatile.Read(ref build.latest);
        Volatile.Write(ref build.latest, recording);
        Interlocked.Increment(ref Listeners);
        return new Stop(build, recording, before, previous, stopped);
    }

    internal int Numbered(int place)
    {
        var numbers = this.numbers;
        // Maps a place through the table set by Number. The place is kept unchanged when no table
        // is set or the place is out of range. With numbers [7, 9], place 1 gives 9 and place 5
        // gives 5.
        return numbers is null || place < 0 || place >= numbers.Length
            ? place
            : numbers[place];
    }

    public static TraceBuild Of(string build, System.Reflection.Assembly assembly)
    {
        var named = Named(build);
        // The assembly is a weak key, so registering it does not keep it alive.
        named.loaded.AddOrUpdate(assembly, named);
        return named;
    }

    internal bool IsProgram(System.Reflection.Assembly assembly) =>
        loaded.TryGetValue(assembly, out _);

    internal TraceRecording? Listener
    {
        get
        {
            if (Volatile.Read(ref Listeners) == 0)
                return null;
            var flow = Flow.Value;
            for (var listening = flow; listening is not null; listening = listening.Next)
                if (ReferenceEquals(listening.Build, this))
                    return listening.Recording;
            return Volatile.Read(ref latest);
        }
    }

    internal TraceFrame? Current
    {
        get => current.Value;
        set => current.Value = value;
    }

    private readonly ConditionalWeakTable<System.Reflection.Assembly, object> loaded = [];
    private readonly AsyncLocal<TraceFrame?> current = new();

    private sealed record Listening(TraceBuild Build, TraceRecording Recording, Listening? Next);

    private sealed class Stop : IDisposable
    {
        private TraceBuild build;
        private TraceRecording recording;
        private Listening? before;
        private TraceRecording? previous;
        private Action stopped;
        private int done;

        public Stop(TraceBuild build, TraceRecording recording, Listening? before, TraceRecording? previous, Action stopped)
        {
            this.build = build;
            this.recording = recording;
            this.before = before;
            this.previous = previous;
            this.stopped = stopped;
        }

        public void Dispose()
        {
            // Only the first Dispose takes effect. Flow goes back to its value at Listen, so
            // listenings should end in reverse order and in the flow that started them. latest is
            // reset only if no later Listen replaced it.
            if (Interlocked.Exchange(ref done, 1) == 1)
                return;
            Flow.Value = before;
            Interlocked.CompareExchange(ref build.latest, previous, recording);
            Interlocked.Decrement(ref Listeners);
            stopped();
        }
    }
}
