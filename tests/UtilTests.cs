/*
 * Exercises Util's configuration loading through config/agent.json. Each test writes settings with
 * Agent.Configure or writes the file directly, calls Util.LoadEventLogWatcherConfiguration or
 * Util.SetLoggingLevel, then checks the static values Util exposes afterwards. All tests share one
 * file and Util's static state, so each one rewrites the configuration before loading.
 */
using Xunit;

namespace Zenrerix.EventLog.Agent.Tests;

/// <summary>
/// The configuration rules of Util, read from config/agent.json in the tests' working directory.
/// </summary>
public class UtilTests
{
    private static readonly string Config = Path.Combine(Agent.Dir, "config", "agent.json");

    [Fact]
    public void Sources_TakeRangesAndStringLevels()
    {
        // App's levels mix a number, a numeric string and a non-numeric string; its events mix a
        // range, a reversed range, a leading-dash bound, a numeric string and a number.
        Agent.Configure(("event.log.sources", """
            [{ "name": "App", "levels": [2, "04", "x"], "events": ["4624-4626", "10-5", "-3", "7", 9] },
             { "name": "Sys", "levels": [1], "events": [] }]
            """));

        var filters = Util.LoadEventLogWatcherConfiguration(out var success);

        Assert.True(success);
        // A string level is a key as written; only a number also counts as a level of the source.
        Assert.Equal(new[] { "App04", "App2", "Appx", "Sys1" }, filters!.Keys.Order());
        // The string "04" still yields level 4, while "x" yields none; an unknown source gives an
        // empty set rather than null.
        Assert.Equal(new[] { 2, 4 }, Util.GetLevelFiltersForSource("App").Order());
        Assert.Empty(Util.GetLevelFiltersForSource("Other"));
        // A reversed range and a bound that is not a pair add nothing.
        Assert.Equal(new[] { 7, 9, 4624, 4625, 4626 }, Util.EventIDs!["App"].Order());
        Assert.Empty(Util.EventIDs["Sys"]);
    }

    [Fact]
    public void Settings_OutsideTheirRange_FallBackToDefaults()
    {
        // Each value sits just outside its accepted range: 4095 bytes, 1001 MiB, zero seconds, 29
        // seconds, 4 seconds, an empty queue, every processor and an unknown format.
        Agent.Configure(("cache.max.size.bytes", 4095), ("backpressure.threshold.size.bytes", 1001 * 1024 * 1024), ("cache.flush.timer.seconds", 0),
            ("backpressure.check.timer.seconds", 29), ("log.position.write.timer.seconds", 4), ("worker.max.queue.size", 0),
            ("max.workers", Environment.ProcessorCount), ("event.envelope.format", "json"));
        Util.LoadEventLogWatcherConfiguration(out var success);

        Assert.True(success);
        // Every rejected value is replaced by its default, and loading still reports success.
        Assert.Equal((50 * 1024 * 1024, 50 * 1024 * 1024, 5, 120, 30, 50, 2, "xml"), (Util.MaxCacheSizeBytes, Util.BackPressureThresholdSizeBytes,
            Util.CacheFlushTimerSeconds, Util.BackPressureCheckTimerSeconds, Util.LogPositionWriteTimerSeconds, Util.MaxWorkerQueueSize, Util.MaxWorkers, Util.EventEnvelopeFormat));

        var workers = Environment.ProcessorCount - 1;
        // Cache size, the three timers and the queue size sit exactly at their lowest accepted
        // values; the format is trimmed and lowercased, so " Classic " becomes "classic".
        Agent.Configure(("cache.max.size.bytes", 4096), ("backpressure.threshold.size.bytes", 10 * 1024 * 1024), ("cache.flush.timer.seconds", 1),
            ("backpressure.check.timer.seconds", 30), ("log.position.write.timer.seconds", 5), ("worker.max.queue.size", 1),
            ("max.workers", workers), ("event.envelope.format", " Classic "));
        Util.LoadEventLogWatcherConfiguration(out success);

        Assert.True(success);
        // On a single-processor machine workers is 0, which is itself rejected, hence the expected
        // fallback to 2.
        Assert.Equal((4096, 10 * 1024 * 1024, 1, 30, 5, 1, workers > 0 ? workers : 2, "classic"), (Util.MaxCacheSizeBytes, Util.BackPressureThresholdSizeBytes,
            Util.CacheFlushTimerSeconds, Util.BackPressureCheckTimerSeconds, Util.LogPositionWriteTimerSeconds, Util.MaxWorkerQueueSize, Util.MaxWorkers, Util.EventEnvelopeFormat));
    }

    /// <summary>
    /// Each row gives the file contents (null deletes it), whether SetLoggingLevel succeeds,
    /// whether loading reports success, and whether it returns null; the last two rows return
    /// filters even though success is false.
    /// </summary>
    [Theory]
    [InlineData(null, false, false, true)]
    [InlineData("not json", false, false, true)]
    [InlineData("{}", false, false, true)]
    [InlineData("""{ "other": {} }""", false, false, true)]
    [InlineData("""{ "log.agent": { "system.log.level": "1", "event.log.sources": [] } }""", true, false, true)]
    [InlineData("""{ "log.agent": { "system.log.level": 1, "event.log.sources": [{ "name": "A", "levels": [1] }] } }""", true, false, false)]
    [InlineData("""{ "log.agent": { "event.log.sources": [{ "name": "A", "levels": [1], "events": ["x"] }] } }""", false, false, false)]
    public void Loaders_Fail_OnAMissingOrIncompleteConfig(string? json, bool logging, bool watching, bool noFilters)
    {
        Agent.Configure();
        // Replacing or deleting the file after Configure decides exactly what the loaders read.
        if (json == null) File.Delete(Config);
        else File.WriteAllText(Config, json);

        Assert.Equal(logging, Util.SetLoggingLevel());
        Assert.Equal(noFilters, Util.LoadEventLogWatcherConfiguration(out var success) == null);
        Assert.Equal(watching, success);
    }

    [Theory]
    [InlineData(1, true)]
    [InlineData(2, false)]
    public void LoggingLevel_AboveOne_TurnsDebugOff(int level, bool debug)
    {
        // Level 1 turns debug on, while 2 turns it off.
        Agent.Configure(("system.log.level", level));

        Assert.True(Util.SetLoggingLevel());
        Assert.Equal(debug, Util.DebugEnabled());
    }
}
