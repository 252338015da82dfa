namespace NovaCS.Logging;

/// <summary>
/// One output of a hub. A sink gets every event that reaches its tag's threshold; one that throws is
/// counted and skipped.
/// </summary>
public interface ILogSink
{
    void Write(in LogEvent e);
}

/// <summary>
/// A sink that forwards to Microsoft.Extensions.Logging. A hub that takes in that logging refuses it,
/// since each event would come back round.
/// </summary>
public interface IExtensionsLoggingSink : ILogSink
{
}

/// <summary>
/// Where a token may be looked up again: the plain text it stands for, and when it was made.
/// </summary>
public interface ILookupStore
{
    void Remember(string token, string text, DateTimeOffset time);
}
