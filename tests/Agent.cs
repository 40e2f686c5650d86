using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zenrerix.EventLog.Agent.Tests;

/// <summary>
/// The agent reads and writes everything under the working directory that Util fixes when first
/// used, so all tests share one temporary directory, set before any test runs, and run one at a
/// time. The stand-in event log is read from its default folder there, eventlog/.
/// </summary>
internal static class Agent
{
    internal static readonly string Dir = Directory.CreateTempSubdirectory("agent-tests").FullName;
    internal static string Cache => Path.Combine(Dir, "cache");
    internal static string Bookmarks => Path.Combine(Dir, "bookmarks.json");
    internal static string Application => Path.Combine(Dir, "eventlog", "Application.xml");

    internal const string Sources = """
        [{ "name": "Application", "levels": [1, 2, 3, 4], "events": ["1000-1002"] },
         { "name": "Security", "levels": [0], "events": [4624, 4625] }]
        """;

    [ModuleInitializer]
    internal static void SetWorkingDirectory() => Environment.CurrentDirectory = Dir;

    /// <summary>
    /// A clean working directory with the sample store and config/agent.json: the sample sources,
    /// existing events read, a 1 s cache flush and 5 s bookmark writes, with the given changes.
    /// </summary>
    internal static void Configure(params (string Key, object? Value)[] changes)
    {
        foreach (var dir in new[] { "cache", "logs", "eventlog", "config" })
        {
            if (Directory.Exists(Path.Combine(Dir, dir))) Directory.Delete(Path.Combine(Dir, dir), true);
        }

        File.Delete(Bookmarks);
        Directory.CreateDirectory(Path.Combine(Dir, "eventlog", "providers"));
        Directory.CreateDirectory(Path.Combine(Dir, "config"));
        var store = Path.Combine(AppContext.BaseDirectory, "eventlog");
        foreach (var file in Directory.GetFiles(store, "*.xml", SearchOption.AllDirectories))
        {
            File.Copy(file, Path.Combine(Dir, "eventlog", Path.GetRelativePath(store, file)));
        }

        var agent = new JsonObject
        {
            ["system.log.level"] = 1,
            ["event.log.sources"] = JsonNode.Parse(Sources),
            ["read.existing.events"] = "yes",
            ["cache.flush.timer.seconds"] = 1,
            ["log.position.write.timer.seconds"] = 5
        };
        foreach (var (key, value) in changes)
        {
            agent[key] = value is string text && text.StartsWith('[') ? JsonNode.Parse(text) : JsonValue.Create(value);
        }

        File.WriteAllText(Path.Combine(Dir, "config", "agent.json"), new JsonObject { ["log.agent"] = agent }.ToJsonString());
    }

    /// <summary>
    /// ReadExistingEvents can only be turned on by a load; a test of the "no" path turns it off.
    /// </summary>
    internal static void ReadOnlyNewEvents() =>
        typeof(Util).GetProperty(nameof(Util.ReadExistingEvents), BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, false);

    /// <summary>
    /// Sets the logging level and runs EventLogWatcher.Start on its own thread, as Program.Main
    /// does, until it logs that the agent has started.
    /// </summary>
    internal static Running Start()
    {
        Assert.True(Util.SetLoggingLevel());
        var started = Started();
        var running = new Running();
        WaitFor(() => Started() > started);
        return running;
    }

    internal sealed class Running : IDisposable
    {
        internal readonly EventLogWatcher Watcher = new();
        private readonly Thread _thread;

        internal Running()
        {
            _thread = new Thread(Watcher.Start) { IsBackground = true };
            _thread.Start();
        }

        public void Dispose()
        {
            Watcher.Stop();
            Assert.True(_thread.Join(TimeSpan.FromSeconds(10)), "Start did not return after Stop");
        }
    }

    internal static void WaitFor(Func<bool> condition, int seconds = 20)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!Try(condition))
        {
            Assert.True(DateTime.Now < end, "timed out");
            Thread.Sleep(200);
        }
    }

    private static bool Try(Func<bool> condition)
    {
        try
        {
            return condition();
        }
        catch (Exception)
        {
            // A cache file still being written.
            return false;
        }
    }

    private static int Started() => Log().Split("Zenrerix EventLog Agent Started Successfully").Length;

    internal static string Log() => ReadLogs("*-Zenrerix EventLog Agent.log");

    internal static string EventLog() => ReadLogs("*-Event.log");

    private static string ReadLogs(string pattern)
    {
        var logs = Path.Combine(Dir, "logs");
        return Directory.Exists(logs) ? string.Concat(Directory.GetFiles(logs, pattern).Select(File.ReadAllText)) : "";
    }

    internal static string Bookmark(string log) => JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Bookmarks))![log];

    /// <summary>
    /// Every record of the cache files, Snappy-decoded and split on the record separator.
    /// </summary>
    internal static List<JsonElement> Records() =>
        Directory.GetFiles(Cache, "log-*.cache")
            .SelectMany(f => Encoding.UTF8.GetString(Snappier.Snappy.DecompressToArray(File.ReadAllBytes(f))).Split("_|@#|_", StringSplitOptions.RemoveEmptyEntries))
            .Select(r => JsonDocument.Parse(r).RootElement)
            .ToList();

    /// <summary>
    /// The event ID of a record in either envelope, in the order of the records.
    /// </summary>
    internal static int Id(JsonElement record) =>
        record.TryGetProperty("windows", out var windows)
            ? int.Parse(windows.GetProperty("Event").GetProperty("System").GetProperty("EventID").GetString()!)
            : record.GetProperty("id").GetInt32();

    internal static void Append(string log, int id, int level, string data) =>
        File.AppendAllText(log, $"<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System><Provider Name='Demo-App'/><EventID>{id}</EventID><Version>0</Version><Level>{level}</Level><Task>1</Task><Keywords>0x80000000000000</Keywords><TimeCreated SystemTime='2026-12-14T10:00:00.0000000Z'/></System><EventData><Data Name='Service'>{data}</Data></EventData></Event>\n");
}
