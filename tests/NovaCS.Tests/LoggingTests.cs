/*
 * Tests LogHub and LogSite together: per-tag thresholds, sites that recompute IsEnabled on each
 * configuration or capture, sink failures, and Trace output taken in. Tests that configure the
 * process's own hub through Log.Configure share the LogHub.Shared collection so that they run one
 * at a time. The rest build a private LogHub and hand it to their sites.
 */
using System.Diagnostics;
using NovaCS.Logging;
using Xunit;

namespace NovaCS.Tests;

/// <summary>Keeps what a hub hands it.</summary>
sealed class ListSink : ILogSink
{
    public List<LogEvent> Events { get; } = new();
    public List<string> Messages => Events.Select(e => e.Message).ToList();
    public void Write(in LogEvent e) => Events.Add(e);
}

/// <summary>The tests that configure the process's own hub run one after another.</summary>
[CollectionDefinition("LogHub.Shared")]
public class SharedHubCollection { }

[Collection("LogHub.Shared")]
public class LoggingTests
{
    internal static readonly SourceLocation Here = new("Tests.cs", 3, 9, "Test");

    [Fact]
    public void A_configured_site_writes_to_the_sinks_at_their_level_and_to_a_capture_at_its_own()
    {
        var sink = new ListSink();
        Log.Configure(new LogOptions { Minimum = Level.Info, Sinks = { sink } });
        var low = new LogSite(Level.Warn, "Shop", Here, ["low stock: ", ""], [new LogHole("count")]);
        var checkedSite = new LogSite(Level.Debug, "Shop", Here, ["checked ", ""], [new LogHole("count")]);

        // The capture takes the Debug line as well, while the sinks at Info take only the Warn
        // line. Capture lines read LEVEL [tag] message.
        using (var capture = LogCapture.Start())
        {
            if (low.IsEnabled) low.Write(null, 3);
            if (checkedSite.IsEnabled) checkedSite.Write(null, 4);
            Assert.Equal(["WARN [Shop] low stock: 3", "DEBUG [Shop] checked 4"], capture.Lines);
        }

        // Once the capture ends, the Debug site is off again, since only the sinks' Info minimum
        // remains.
        Assert.False(checkedSite.IsEnabled);
        Assert.Equal(["low stock: 3"], sink.Messages);
        Assert.Equal("low stock: {count}", sink.Events[0].Template);
    }

    [Fact]
    public void The_longest_configured_tag_that_a_tag_lies_under_sets_its_threshold()
    {
        var hub = new LogHub();
        hub.Configure(new LogOptions { Minimum = Level.Warn, Sinks = { new ListSink() }, Tags = { ["Db"] = Level.Error, ["Db.Sql"] = Level.Debug } });

        // Db.Sql.Query lies under both Db and Db.Sql, and the longer one, at Debug, wins. Db.Cache
        // falls to Db at Error. Dbx lies under neither, since sharing the letters Db is not
        // enough, so it takes the Warn minimum, and Off is not taken.
        Assert.True(hub.Takes(Level.Debug, "Db.Sql.Query"));
        Assert.False(hub.Takes(Level.Warn, "Db.Cache"));
        Assert.False(hub.Takes(Level.Info, "Dbx"));
        Assert.True(hub.Takes(Level.Warn, "Dbx"));
        Assert.False(hub.Takes(Level.Off, "Dbx"));
    }

    [Fact]
    public void A_site_follows_each_new_configuration_and_without_sinks_writes_only_to_a_capture()
    {
        var hub = new LogHub();
        var site = new LogSite(Level.Info, "Web", Here, ["up"], [], hub);
        hub.Configure(new LogOptions { Minimum = Level.Info });
        // With no sink and no capture, a site stays off even at the minimum level.
        Assert.False(site.IsEnabled);

        using (LogCapture.Start(Level.Warn, hub))
            Assert.False(site.IsEnabled);
        using (var capture = LogCapture.Start(Level.Info, hub))
        {
            Assert.True(site.IsEnabled);
            site.Write(null);
            Assert.Equal(["INFO [Web] up"], capture.Lines);
        }

        // The same site object follows each later Configure without being rebuilt.
        hub.Configure(new LogOptions { Minimum = Level.Info, Sinks = { new ListSink() } });
        Assert.True(site.IsEnabled);
        hub.Configure(new LogOptions { Minimum = Level.Error, Sinks = { new ListSink() } });
        Assert.False(site.IsEnabled);
    }

    [Fact]
    public void A_sink_that_throws_is_counted_and_the_sinks_after_it_still_write()
    {
        var hub = new LogHub();
        var sink = new ListSink();
        hub.Configure(new LogOptions { Sinks = { new ThrowingSink(), sink } });
        var site = new LogSite(Level.Error, "Db", Here, ["lost ", ""], [new LogHole("table")], hub);

        site.Write(null, "orders");

        // The throwing sink comes first, yet its exception is only counted, and the next sink
        // still gets the event.
        Assert.Equal(1, hub.SinkFailures);
        Assert.Equal(["lost orders"], sink.Messages);
        // More values than the site has holes is refused.
        Assert.Throws<ArgumentException>(() => site.Write(null, "orders", "again"));
    }

    [Fact]
    public void Trace_output_is_taken_into_the_hub_while_Capture_Trace_is_configured()
    {
        var hub = new LogHub();
        using var capture = LogCapture.Start(hub: hub);
        hub.Configure(new LogOptions { Capture = Capture.Trace });
        // Configuring Trace twice still yields each line only once in the capture.
        hub.Configure(new LogOptions { Capture = Capture.Trace });

        Trace.Write("cache ");
        Trace.WriteLine("warmed {fully}");
        Trace.TraceError("disk {0} full", 2);
        // A configuration without Capture.Trace stops the taking, so the next line is missing.
        hub.Configure(new LogOptions());
        Trace.WriteLine("not taken");

        Assert.Equal(["DEBUG [Trace] cache warmed {fully}", "ERROR [Trace] disk 2 full"], capture.Lines);
        // Write's text waits for WriteLine and joins its line. Braces in the line are doubled in
        // its template.
        Assert.Equal("cache warmed {{fully}}", capture.Events[0].Template);
    }

    [Fact]
    public void A_hub_refuses_to_take_in_extensions_logging_that_one_of_its_sinks_writes_to()
    {
        var hub = new LogHub();
        var sink = new ListSink();
        hub.Configure(new LogOptions { Sinks = { sink } });

        Assert.Throws<ArgumentException>(() => hub.Configure(new LogOptions { Capture = Capture.ExtensionsLogging, Sinks = { new ForwardingSink() } }));
        // The refused configuration leaves the earlier one in force, with its sink kept and no
        // extensions logging taken in.
        Assert.False(hub.CapturesExtensionsLogging);
        Assert.True(hub.Takes(Level.Info, "Web"));
    }

    sealed class ThrowingSink : ILogSink
    {
        public void Write(in LogEvent e) => throw new IOException("disk full");
    }

    sealed class ForwardingSink : IExtensionsLoggingSink
    {
        public void Write(in LogEvent e) { }
    }
}
