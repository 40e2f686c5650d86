/*
 * Runs the agent end to end on the sample event-log store. Each test rebuilds the working
 * directory and config with Agent.Configure, starts the watcher on a background thread with
 * Agent.Start, and waits for cache records, bookmarks or log lines. It then disposes the handle to
 * stop the agent and checks what was written. Records are counted by decoding the cache files, so
 * a check passes only after a flush has written them. All tests share one directory and run one at
 * a time, so each begins with Configure.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Zenrerix.EventLog.Agent.Tests;

/// <summary>
/// The agent's jobs, run through EventLogWatcher.Start on the sample store as Program.Main joins it.
/// </summary>
public class AgentTests
{
    [Fact]
    public void Main_EndsWithFatal_WhenTheConfigIsMissingOrInvalid()
    {
        // A level of "high" makes the first load fail, and the deleted agent.json makes the second
        // fail; each run must log its own FATAL line, which gives the count of two below.
        Agent.Configure(("system.log.level", "high"));
        Program.Main();
        File.Delete(Path.Combine(Agent.Dir, "config", "agent.json"));
        Program.Main();

        var log = Agent.Log();
        Assert.Equal(2, Regex.Matches(log, @"FATAL \[Main\]:Failed to Start Zenrerix EventLog Agent, reason: configuration loading problem").Count);
        // Neither failed load may reach the watcher.
        Assert.DoesNotContain("Starting Zenrerix EventLog Watcher", log);
    }

    [Fact]
    public void XmlEnvelope_ShipsTheAcceptedEventsWithResolvedNames()
    {
        Agent.Configure();
        // Written with no EventRecordID: the record number is its place in the log.
        Agent.Append(Agent.Application, 1000, 4, "sixth");
        // Application.xml holds five events, so the appended one is record 6. Three Application
        // events and two Security events pass the filters, which with it makes six.
        using (Agent.Start())
        {
            // Written by the flush timer, before Stop.
            Agent.WaitFor(() => Agent.Records().Count == 6);
        }

        // The only digit allowed after "log-" is 0 or 1, followed by a number.
        Assert.All(Directory.GetFiles(Agent.Cache), f => Assert.Matches(@"^log-[01]-\d+\.cache$", Path.GetFileName(f)));
        var records = Agent.Records();
        // Dropped: 1002 at level 5, 1003 and 4672, none of them configured.
        Assert.Equal(new[] { 1000, 1000, 1001, 1002, 4624, 4625 }, records.Select(Agent.Id).Order());
        var sixth = records.Single(r => r.ToString().Contains("sixth")).GetProperty("windows").GetProperty("Event").GetProperty("System");
        Assert.Equal(("1000", "6"), (sixth.GetProperty("EventID").GetString(), sixth.GetProperty("EventRecordID").GetString()));

        var failure = records.Single(r => Agent.Id(r) == 4625).GetProperty("windows").GetProperty("Event");
        var system = failure.GetProperty("System");
        var data = failure.GetProperty("EventData").GetProperty("Data");
        // The event is at level 0, the only level configured for Security, and that level is shown
        // as "Informational".
        Assert.Equal(("Informational", "Logon", "Info", "Audit Failure"),
            (system.GetProperty("Level").GetString(), system.GetProperty("Task").GetString(), system.GetProperty("Opcode").GetString(), system.GetProperty("Keywords").GetString()));
        Assert.Equal("Unknown user name or bad password.", data.GetProperty("FailureReason").GetString());
        // FailureReason comes out as text while Status keeps its raw hex code.
        Assert.Equal("0xc000006d", data.GetProperty("Status").GetString());
        Assert.Equal("An account failed to log on.", failure.GetProperty("summary").GetString());
        Assert.Equal("This event is generated when a logon request fails.", failure.GetProperty("description").GetString());

        var logon = records.Single(r => Agent.Id(r) == 4624).GetProperty("windows").GetProperty("Event");
        Assert.Equal("Impersonation", logon.GetProperty("EventData").GetProperty("Data").GetProperty("ImpersonationLevel").GetString());
        // The provider's own opcode name, from its metadata.
        var backup = records.Single(r => Agent.Id(r) == 1001).GetProperty("windows").GetProperty("Event").GetProperty("System");
        Assert.Equal(("Error", "Backup", "Verify"), (backup.GetProperty("Level").GetString(), backup.GetProperty("Task").GetString(), backup.GetProperty("Opcode").GetString()));

        // With debug on, each record also goes to the event log.
        Assert.Equal(6, File.ReadAllLines(Directory.GetFiles(Path.Combine(Agent.Dir, "logs"), "*-Event.log").Single()).Length);
    }

    [Fact]
    public void ClassicEnvelope_FillsTheMessage_AndTwentyIdsAreFilteredByTheWorker()
    {
        // Six levels and twenty IDs leave the Application query unfiltered: the workers filter.
        Agent.Configure(("event.envelope.format", "classic"), ("system.log.level", 2), ("event.log.sources", """
            [{ "name": "Application", "levels": [0, 1, 2, 3, 4, 6], "events": ["1001-1020"] },
             { "name": "Security", "levels": [0], "events": [4625] }]
            """));
        using (Agent.Start())
        {
            Agent.WaitFor(() => Agent.Records().Count == 4);
        }

        var records = Agent.Records();
        // Dropped by the workers: 1000 by its ID, 1002 at level 5 by its level.
        Assert.Equal(new[] { 1001, 1002, 1003, 4625 }, records.Select(Agent.Id).Order());

        var failure = records.Single(r => Agent.Id(r) == 4625);
        // event.timestamp is milliseconds since the Unix epoch in UTC.
        Assert.Equal(new DateTimeOffset(2026, 12, 1, 9, 10, 0, TimeSpan.Zero).ToUnixTimeMilliseconds(), failure.GetProperty("event.timestamp").GetInt64());
        // Level 0 gives "Informational" as the level and "LogAlways" as its description.
        Assert.Equal(("Microsoft-Windows-Security-Auditing", "Security", "Informational", "LogAlways", "Logon", "Audit Failure"),
            (failure.GetProperty("provider").GetString(), failure.GetProperty("source").GetString(), failure.GetProperty("level").GetString(),
                failure.GetProperty("level.description").GetString(), failure.GetProperty("task").GetString(), failure.GetProperty("audit").GetString()));
        var message = failure.GetProperty("message").GetString()!;
        Assert.StartsWith("An account failed to log on.\r\n", failure.GetProperty("template").GetString());
        // HexInt fields as 0x hex, %% codes resolved, text as written.
        Assert.Contains("\tStatus:\t\t\t0xc000006d\r\n\tSub Status:\t\t0xc000006a\r\n", message);
        Assert.Contains("\tFailure Reason:\t\tUnknown user name or bad password.\r\n", message);
        Assert.Contains("\tAccount Name:\t\tbob\r\n", message);

        // A hexBinary field as the hex of its text's bytes.
        var backup = records.Single(r => Agent.Id(r) == 1001);
        Assert.Equal("Backup of volume D: failed.\r\n\r\nSignature:\t30413142\r\n\r\nThe next backup runs at its usual time.", backup.GetProperty("message").GetString());
        Assert.Equal(("Error", "Backup", "Classic"), (backup.GetProperty("level").GetString(), backup.GetProperty("task").GetString(), backup.GetProperty("audit").GetString()));

        // With debug off there is no debug output and no event log.
        Assert.DoesNotContain(" DEBUG ", Agent.Log());
        // Log level 2 turns debug off, so the Event.log files must stay empty or absent.
        Assert.Equal("", Agent.EventLog());
    }

    [Fact]
    public void Bookmarks_AreWrittenAndResumed_AndACorruptFileIsDeleted()
    {
        Agent.Configure(("read.existing.events", "no"));
        // Both steps are needed: the "no" in the config and the property set by reflection.
        Agent.ReadOnlyNewEvents();
        using (Agent.Start())
        {
            Agent.Append(Agent.Application, 1000, 4, "first");
            // RecordId 6 is the appended event. The wait spans the 5 s bookmark timer.
            Agent.WaitFor(() => Agent.Bookmark("Application").Contains("RecordId='6'"));
            Agent.WaitFor(() => Agent.Log().Contains("event rate of worker"));
        }

        // Without a saved position only the new event was read.
        Assert.Equal(new[] { 1000 }, Agent.Records().Select(Agent.Id));
        Assert.Equal("<BookmarkList><Bookmark Channel='Application' RecordId='6' IsCurrent='true'/></BookmarkList>", Agent.Bookmark("Application"));

        // A restart resumes after the saved position.
        Directory.Delete(Agent.Cache, true);
        Agent.Append(Agent.Application, 1001, 2, "second");
        using (Agent.Start())
        {
            Agent.WaitFor(() => Agent.Records().Count == 1);
            // Waits 1.5 s, past another 1 s flush, so that a re-read of old events would show up
            // in the count below.
            Thread.Sleep(1500);
        }

        Assert.Equal(new[] { 1001 }, Agent.Records().Select(Agent.Id));

        // A corrupt file is deleted, and the existing events are read from the start.
        Directory.Delete(Agent.Cache, true);
        // With an unparseable bookmarks file, the agent falls back to the config, which is
        // switched back to "yes" to read existing events.
        File.WriteAllText(Agent.Bookmarks, "{ not json");
        var config = Path.Combine(Agent.Dir, "config", "agent.json");
        File.WriteAllText(config, File.ReadAllText(config).Replace("\"no\"", "\"yes\""));
        using (Agent.Start())
        {
            // Start returns only after the started line is logged, so by then the corrupt file is
            // already gone.
            Assert.False(File.Exists(Agent.Bookmarks));
            // Seven records: the five sample events that pass the filters, plus "first" and
            // "second".
            Agent.WaitFor(() => Agent.Records().Count == 7);
        }

        Assert.Contains("Bookmarks are corrupted...", Agent.Log());
    }

    [Fact]
    public void BackPressure_SuspendsTheWatchersAboveTheThreshold_AndResumesBelowIt()
    {
        // The threshold is checked every 30 s, so the waits below allow 40 s.
        Agent.Configure(("backpressure.threshold.size.bytes", 10 * 1024 * 1024), ("backpressure.check.timer.seconds", 30));
        var backlog = Path.Combine(Agent.Cache, "log-backlog.tmp");
        using (Agent.Start())
        {
            Agent.WaitFor(() => Agent.Records().Count == 5);
            // One byte over the 10 MiB threshold. The .tmp name keeps Records, which reads only
            // log-*.cache, from parsing it.
            File.WriteAllBytes(backlog, new byte[10 * 1024 * 1024 + 1]);
            Agent.WaitFor(() => Agent.Log().Contains("eventlog watchers suspended..."), 40);

            Agent.Append(Agent.Application, 1000, 4, "waiting");
            // Three seconds span three flush periods; the appended event must not ship while
            // suspended.
            Thread.Sleep(3000);
            Assert.Equal(5, Agent.Records().Count);

            File.Delete(backlog);
            Agent.WaitFor(() => Agent.Log().Contains("eventlog watchers resumed..."), 40);
            Agent.WaitFor(() => Agent.Records().Any(r => r.ToString().Contains("waiting")));
        }

        // After the resume the held-back event ships exactly once.
        Assert.Single(Agent.Records(), r => r.ToString().Contains("waiting"));
    }

    [Fact]
    public void Reset_RecreatesTheWatcherOfALogThatCannotBeRead()
    {
        Agent.Configure();
        using (Agent.Start())
        {
            Agent.WaitFor(() => Agent.Records().Count == 5);
            File.Move(Agent.Application, Agent.Application + ".away");
            Agent.WaitFor(() => Agent.Log().Contains("Resetting done for the watcher Application..."));

            File.Move(Agent.Application + ".away", Agent.Application);
            Agent.Append(Agent.Application, 1000, 4, "back");
            // A record after the move back shows that the recreated watcher reads the log again.
            Agent.WaitFor(() => Agent.Records().Any(r => r.ToString().Contains("back")));
        }

        Assert.Contains("Unexpected Error The handle is invalid. occurred while watching the eventlog Application", Agent.Log());
        Assert.Single(Agent.Records(), r => r.ToString().Contains("back"));
    }

    [Fact]
    public void Stop_WritesWhatTheWorkersHold_AndEndsStart()
    {
        // With an hour-long flush timer, nothing reaches the cache until Stop.
        Agent.Configure(("cache.flush.timer.seconds", 3600));
        using (Agent.Start())
        {
            // Each accepted record goes to the event log as it is buffered.
            Agent.WaitFor(() => Agent.EventLog().Split('\n', StringSplitOptions.RemoveEmptyEntries).Length == 5);
            Assert.Empty(Directory.GetFiles(Agent.Cache));
        }

        // All five buffered records are written by Stop itself.
        Assert.Equal(5, Agent.Records().Count);
        Assert.Contains("worker 0 has been shutdown...", Agent.Log());
        Assert.Contains("worker 1 has been shutdown...", Agent.Log());
    }
}
