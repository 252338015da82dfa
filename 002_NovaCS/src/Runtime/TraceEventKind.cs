namespace NovaCS.Runtime;

public enum TraceEventKind
{
    /// <summary>
    /// Enter and Leave bracket a frame. The other kinds are recorded within one.
    /// </summary>
    Enter, Leave, Step, Value, Return, Caught,
    /// <summary>
    /// The last event of a recording that reached one of its limits; its text says which.
    /// </summary>
    Full,
}
