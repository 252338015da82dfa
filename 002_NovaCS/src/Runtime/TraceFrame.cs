/*
 * One traced call: the build and recording it reports to, its number from the recording, its entry
 * place and its calling frame. Last keeps the latest raw step place, and is -1 before any step.
 */
namespace NovaCS.Runtime;

public sealed class TraceFrame
{
    internal TraceFrame(TraceBuild build, TraceRecording recording, int number, int place, TraceFrame? parent)
    {
        Build = build;
        Recording = recording;
        Number = number;
        Place = place;
        Parent = parent;
    }

    internal TraceBuild Build { get; }
    internal TraceRecording Recording { get; }
    internal int Number { get; }
    internal int Place { get; }
    internal TraceFrame? Parent { get; }
    internal int Last { get; set; } = -1;
    internal bool Heard => Recording.Hears;
}
