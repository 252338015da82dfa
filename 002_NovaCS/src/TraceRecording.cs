using NovaCS.Runtime;

namespace NovaCS;

public sealed partial class TraceRecording
{
    /// <summary>
    /// Keeps one event. Each counts as one step, and its name and text count as characters. An event
    /// that would take either count past its limit is not kept: the recording stops with a Full event
    /// instead, and keeps nothing after that.
    /// </summary>
    internal void Add(TraceEventKind kind, int place, int frame, string name, string text)
    {
        lock (gate)
        {
            if (Full) return;
            if (steps + 1 > mostSteps) { Stop($"more than {mostSteps} steps"); return; }
            if (characters + name.Length + text.Length > mostCharacters) { Stop($"more than {mostCharacters} characters"); return; }
            steps++;
            characters += name.Length + text.Length;
            events.Add(new TraceEvent(kind, place, frame, ThreadNumber(), name, text));
        }
    }
}
