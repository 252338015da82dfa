/*
 * Enter opens a frame only when the build has a recording that hears, and every other hook does
 * nothing for a null frame. Frames form a stack through Build.Current: Enter pushes onto it and
 * Leave pops from it.
 */
namespace NovaCS.Runtime;

public static class TraceHooks
{
    public static TraceFrame? Enter(TraceBuild build, int place)
    {
        var recording = build.Listener;
        if (recording is null || !recording.Hears)
            return null;
        var frame = new TraceFrame(build, recording, recording.NewFrame(), place, build.Current);
        build.Current = frame;
        recording.Add(TraceEventKind.Enter, build.Numbered(place), frame.Number, "", "");
        return frame;
    }

    public static void Leave(TraceFrame? frame)
    {
        if (frame is null)
            return;
        // Current is restored even when the recording no longer hears, so the frame stack stays
        // balanced.
        frame.Build.Current = frame.Parent;
        if (frame.Heard)
            frame.Recording.Add(TraceEventKind.Leave, frame.Build.Numbered(frame.Place), frame.Number, "", "");
    }

    public static void Step(TraceFrame? frame, int place)
    {
        if (frame is null)
            return;
        // Last is set before the hearing check and holds the raw place, which is what From
        // compares. For example, after Step(frame, 5), From(frame, 3, 7) is true.
        frame.Last = place;
        if (frame.Heard)
            frame.Recording.Add(TraceEventKind.Step, frame.Build.Numbered(place), frame.Number, "", "");
    }

    public static void StepHere(TraceBuild build, int place) =>
        Step(build.Current, place);

    public static bool From(TraceFrame frame, int first, int last) =>
        frame.Last >= first && frame.Last <= last;

    public static void Value(TraceFrame? frame, string name, string declared, object? value)
    {
        // Value and return events carry place -1 and the text TraceValues makes from the value,
        // the declared string and the build.
        if (frame is not null && frame.Heard)
            frame.Recording.Add(TraceEventKind.Value, -1, frame.Number, name,
                TraceValues.Shown(value, declared, frame.Build));
    }

    public static void Returned(TraceFrame? frame, string declared, object? value)
    {
        if (frame is not null && frame.Heard)
            frame.Recording.Add(TraceEventKind.Return, -1, frame.Number, "",
                TraceValues.Shown(value, declared, frame.Build));
    }

    public static void Caught(TraceFrame? frame, Exception caught)
    {
        if (frame is not null && frame.Heard)
            frame.Recording.Add(TraceEventKind.Caught, -1, frame.Number, "",
                caught is null ? "" : TraceValues.Exception(caught));
    }
}
