using System.Runtime.CompilerServices;
using NovaCS.Runtime;

namespace NovaCS;

public sealed record TraceEvent(TraceEventKind Kind, int Place, int Frame, int Thread, string Name = "", string Text = "");

/// <summary>The data from one traced program; per Place, per Frame, per Thread, and whichever thing the last event still open is.</summary>
public sealed partial class TraceRecording(int steps = 20000, int characters = 400000)
{
    /// <summary>
    /// These limit the number of events and the total text a recording keeps.
    /// </summary>
    readonly int mostSteps = steps, mostCharacters = characters;
    int steps, characters, frames;
    bool listening;
    int hearing;
    readonly object gate = new();
    readonly List<TraceEvent> events = new();
    readonly Dictionary<int, int> threads = new();
    public IReadOnlyList<TraceEvent> Events { get { lock (gate) return events.ToList(); } }
    public bool Full { get; private set; }
    /// <summary>Turns it on until disposed; not twice at once, because two would take each others' frames.</summary>
    public IDisposable Start(string build)
    {
        // The flag is set under the gate before listening begins, so a second Start throws. The
        // callback passed on clears it again when the returned handle is disposed.
        lock (gate) { if (listening) throw new InvalidOperationException("this recording listens already"); listening = true; }
        return TraceBuild.Listen(TraceBuild.Named(build), this, () => { lock (gate) listening = false; });
    }
    /// <summary>
    /// hearing counts deliveries still in progress. Hears stays true while it is above zero, even
    /// after listening has ended.
    /// </summary>
    internal void Hearing(int change) { lock (gate) hearing += change; }
    internal int NewFrame() { lock (gate) return ++frames; }
    public void Say(TraceEventKind kind, int place, string name = "", string text = "") => Add(kind, place, 0, name, text);
    /// <summary>
    /// Full is set before the event is added, so Hears answers false from here on. Place -1 marks
    /// an event that belongs to no place.
    /// </summary>
    void Stop(string why) { Full = true; events.Add(new TraceEvent(TraceEventKind.Full, -1, 0, ThreadNumber(), "", why)); }
    /// <summary>
    /// Threads are numbered densely from 1 in the order they are first seen.
    /// </summary>
    int ThreadNumber() { var thread = Environment.CurrentManagedThreadId; return threads.TryGetValue(thread, out var number) ? number : threads[thread] = threads.Count + 1; }
    /// <summary>Whether this recording still asks for more, its own gate and the listener's together, so that nothing is assigned while something is being given away.</summary>
    internal bool Hears { get { lock (gate) return (listening || hearing > 0) && !Full; } }
}
