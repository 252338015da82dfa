// What ncsc would write into a program, written here by hand: one failing assertion, a log site with
// a masked hole, a token, Trace taken in, a traced call, coverage flags and a failing contract.
using System.Diagnostics;
using NovaCS;
using NovaCS.Logging;
using NovaCS.Runtime;

var store = new MemoryLookupStore();
Log.Configure(new LogOptions
{
    Capture = Capture.Trace,
    Sinks = { new ConsoleSink() },
    Sensitive = { Key = "example key, 32 bytes long......"u8.ToArray(), LookupStore = store },
});
using var capture = LogCapture.Start();

// assert(x > 0 && y == x * 2), with its clauses numbered in pre-order.
var (x, y) = (5, 9);
var recorder = new AssertRecorder(7, "x > 0 && y == x * 2", "x > 0 && y == x * 2",
    "a,0,19,0,6,2,0,19,6,2,-,0,0,-,-;v,0,5,1,2,1,0,5,2,1,-,0,0,-,-;e,0,1,2,0,1,0,1,0,1,-,0,0,-,-;" +
    "v,9,10,1,11,2,9,10,11,2,-,0,0,-,-;e,9,1,2,9,1,9,1,9,1,-,0,0,-,-;e,14,5,2,16,1,14,5,16,1,-,0,0,-,-;e,14,1,3,14,1,14,1,14,1,-,0,0,-,-",
    new SourceLocation("Program.cs", 26, 9, "<Main>$"), strict: true);
try
{
    using (Assertion.Use(failure => Console.WriteLine($"handler: {failure.Tree.Count(node => node.Failed)} clause failed in {failure.Expression}")))
        recorder.Holds(recorder.Held(0, recorder.Held(1, recorder.Held(2, x) > 0)
            && recorder.Held(3, recorder.Held(4, y) == recorder.Held(5, recorder.Held(6, x) * 2))));
}
catch (AssertionFailedException failed)
{
    Console.WriteLine(failed.Message);
}

// log.Info($"card {card:mask(last 4)} paid {amount:0.00}")
var paid = new LogSite(Level.Info, "Shop.Orders", new SourceLocation("Program.cs", 37, 1, "<Main>$"), ["card ", " paid ", ""],
    [new LogHole("card", Sensitivity: Sensitivity.Mask, ShowLastChars: 4), new LogHole("amount", "0.00")]);
if (paid.IsEnabled) paid.Write(null, "4111111111111111", 12.5m);

// An address kept apart as a token, and Trace's own output taken into the hub.
var token = LogRedact.Value("ada@example.org", Sensitivity.Anonymize, 0, 0, "Email");
Console.WriteLine($"token:   {token} (the store holds {store.Remembered.Count})");
Trace.WriteLine("cache warmed");
Console.WriteLine("captured:\n  " + string.Join("\n  ", capture.Lines));

// A traced call: places 0 to 2 of the build "example".
var build = TraceBuild.Of("example", typeof(Program).Assembly);
var recording = new TraceRecording();
using (recording.Start("example")) Twice(build, 21);
Console.WriteLine("traced:\n  " + string.Join("\n  ", recording.Events.Select(e => $"{e.Kind} place {e.Place} frame {e.Frame} {e.Name} {e.Text}".TrimEnd())));

// Coverage of a counting build with three places, of which two are reached.
var flags = Coverage.Flags("example", 3);
flags[0] = true;
flags[2] = true;
Console.WriteLine("reached: " + string.Join(" ", Coverage.Reached("example")));

// requires amount > 0
try
{
    Pay(0);
}
catch (ContractException broken)
{
    Console.WriteLine("contract: " + broken.Message);
}

static int Twice(TraceBuild build, int n)
{
    var frame = TraceHooks.Enter(build, 0);
    try
    {
        TraceHooks.Value(frame, "n", "int", n);
        TraceHooks.Step(frame, 1);
        var result = n * 2;
        TraceHooks.Value(frame, "result", "int", result);
        TraceHooks.Step(frame, 2);
        TraceHooks.Returned(frame, "int", result);
        return result;
    }
    finally
    {
        TraceHooks.Leave(frame);
    }
}

static void Pay(decimal amount) => ContractChecks.Check(amount > 0, "precondition", "amount > 0", "Program.cs", 86, 37, "Pay");

sealed class ConsoleSink : ILogSink
{
    public void Write(in LogEvent e) => Console.WriteLine($"sink:    {e.Message}");
}

sealed class MemoryLookupStore : ILookupStore
{
    public Dictionary<string, string> Remembered { get; } = new();
    public void Remember(string token, string text, DateTimeOffset time) => Remembered[token] = text;
}
