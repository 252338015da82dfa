/*
 * Checks the tracing runtime through Twice, a hand-written traced method that calls the hooks as
 * instrumented code would, with Leave in a finally block. A recording started under a build's name
 * captures that build's events only inside its using scope. Said flattens those events into one
 * string, so each test compares the whole sequence at once.
 */
using NovaCS.Runtime;
using Xunit;

namespace NovaCS.Tests;

public class TracingTests
{
    sealed class Order { }

    static int Twice(TraceBuild build, int n)
    {
        var frame = TraceHooks.Enter(build, 0);
        try
        {
            TraceHooks.Value(frame, "n", "int", n);
            TraceHooks.Step(frame, 1);
            TraceHooks.Returned(frame, "int", n * 2);
            return n * 2;
        }
        finally
        {
            TraceHooks.Leave(frame);
        }
    }

    /// <summary>
    /// Parts that print as empty are dropped, so a Full event shows no name. Thread is left out
    /// here and checked on its own.
    /// </summary>
    static string Said(TraceRecording recording) =>
        string.Join("; ", recording.Events.Select(e => string.Join(" ", new object[] { e.Kind, e.Place, e.Frame, e.Name, e.Text }.Where(part => $"{part}" != ""))));

    [Fact]
    public void A_traced_call_records_its_frame_steps_and_values_in_order()
    {
        var build = TraceBuild.Of("tracing.call", typeof(TracingTests).Assembly);
        // Place 0 becomes 7 and place 1 becomes 9 in the Enter and Step events, while Value and
        // Return carry place -1.
        TraceBuild.Number("tracing.call", [7, 9]);
        var recording = new TraceRecording();

        using (recording.Start("tracing.call"))
            Twice(build, 21);
        // The recording has been disposed by now, so none of these events may appear in the
        // expected string.
        Twice(build, 5);

        Assert.Equal("Enter 7 1; Value -1 1 n 21; Step 9 1; Return -1 1 42; Leave 7 1", Said(recording));
        Assert.Equal(1, recording.Events[0].Thread);
        Assert.False(recording.Full);
    }

    [Fact]
    public void A_recording_stops_with_a_Full_event_past_its_step_limit()
    {
        var build = TraceBuild.Of("tracing.steps", typeof(TracingTests).Assembly);
        var recording = new TraceRecording(steps: 3);

        using (recording.Start("tracing.steps"))
        {
            Twice(build, 1);
            Assert.Null(TraceHooks.Enter(build, 0));
        }

        // Enter, Value and Step fill the limit of 3, so Full takes the place of Returned and
        // nothing after it is kept. Without a numbering, places stay 0 and 1.
        Assert.Equal("Enter 0 1; Value -1 1 n 1; Step 1 1; Full -1 0 more than 3 steps", Said(recording));
        Assert.True(recording.Full);
    }

    [Fact]
    public void A_recording_stops_with_a_Full_event_past_its_character_limit()
    {
        var recording = new TraceRecording(characters: 10);

        // Name and text count together: 4 plus 6 is exactly 10 and still fits. The next call's 0
        // plus 1 makes 11, so Full is recorded instead and the third call is dropped.
        recording.Say(TraceEventKind.Step, 1, "name", "123456");
        recording.Say(TraceEventKind.Step, 2, "", "x");
        recording.Say(TraceEventKind.Step, 3);

        Assert.Equal("Step 1 0 name 123456; Full -1 0 more than 10 characters", Said(recording));
    }

    [Fact]
    public void Values_show_as_assertions_show_them_and_the_programs_own_as_their_declared_type()
    {
        var build = TraceBuild.Of("tracing.values", typeof(TracingTests).Assembly);

        Assert.Equal("\"a\\tb\"", TraceValues.Shown("a\tb", "string", build));
        Assert.Equal("[1, 2]", TraceValues.Shown(new List<int> { 1, 2 }, "List<int>", build));
        Assert.Equal("Order", TraceValues.Shown(new Order(), "Order", build));
        Assert.Equal("object", TraceValues.Shown(new object(), "object", build));
        Assert.Equal("Full", TraceValues.Shown(TraceEventKind.Full, "TraceEventKind", build));
        Assert.Equal("InvalidOperationException: no stock", TraceValues.Exception(new InvalidOperationException("no stock")));
    }
}
