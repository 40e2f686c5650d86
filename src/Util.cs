/*
 * Loads the agent's settings from config/agent.json under the process's starting directory into
 * static properties that the rest of the agent reads. SetLoggingLevel only decides whether debug
 * output is on. LoadEventLogWatcherConfiguration parses the event.log.sources list into per-source
 * event ID sets and level sets, fills the tuning values using range checks and defaults, and
 * returns a lookup of source-plus-level strings. Both methods re-read the file on every call and
 * report failure through a return value or out flag instead of throwing. Worker reads
 * MaxWorkerQueueSize and MaxCacheSizeBytes in its constructor, so the load must run before workers
 * are built.
 */
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.Text.Json;

namespace Zenrerix.EventLog.Agent
{
    public static class Util
    {
        /// <summary>
        /// Maps each source name to the event IDs it accepts, and stays null until a load reaches
        /// an event.log.sources entry. A source whose events entry is blank still gets an empty set
        /// here, and that set counts toward the Count &gt; 0 success check at the end of the load.
        /// </summary>
        internal static Dictionary<string, HashSet<int>>? EventIDs { get; private set; }
        /// <summary>
        /// Maps each source name to the numeric levels listed for it. String levels that fail
        /// int.TryParse are left out here, though they still appear in the lookup the load returns.
        /// </summary>
        internal static Dictionary<string, HashSet<int>> LevelsBySource { get; private set; } = new();
        internal static bool ReadExistingEvents { get; private set; }
        /// <summary>
        /// Set only by LoadEventLogWatcherConfiguration. This value and the tuning values below
        /// stay 0 until that load reaches its tuning section.
        /// </summary>
        internal static int MaxCacheSizeBytes { get; private set; }
        internal static int BackPressureThresholdSizeBytes { get; private set; }
        internal static int CacheFlushTimerSeconds { get; private set; }
        internal static int BackPressureCheckTimerSeconds { get; private set; }
        internal static int LogPositionWriteTimerSeconds { get; private set; }
        internal static int MaxWorkerQueueSize { get; private set; }
        internal static int MaxWorkers { get; private set; }
        /// <summary>
        /// Holds only "classic" or "xml", because the load maps every other configured value to
        /// "xml".
        /// </summary>
        internal static string EventEnvelopeFormat { get; private set; } = "xml";

        /// <summary>
        /// Returns the live set stored for the source, not a copy. An unknown or null source gives
        /// an empty array instead of null, so callers can enumerate the result without checks.
        /// </summary>
        internal static IReadOnlyCollection<int> GetLevelFiltersForSource(string source)
        {
            return source != null && LevelsBySource.TryGetValue(source, out var levels)
                ? levels
                : Array.Empty<int>();
        }

        /// <summary>
        /// Starts true, so debug output is on until SetLoggingLevel reads a level. A failed read
        /// keeps whatever value was set before.
        /// </summary>
        private static bool _debugEnabled = true;
        private static readonly Logger Logger = new("Config Util");
        /// <summary>
        /// Captured once, when the class is first used. The config file and the workers' cache
        /// files are both resolved under it, so a later change of working directory is not
        /// followed.
        /// </summary>
        public static readonly string CurrentDir = Environment.CurrentDirectory;

        internal static bool DebugEnabled() => _debugEnabled;

        /// <summary>
        /// Reads system.log.level from the log.agent section and turns debug output off for levels
        /// above 1: level 2 disables it, while 0 or 1 enable it. Returns false when the file, the
        /// section or the key is missing, or when parsing throws. On those paths _debugEnabled is
        /// left unchanged.
        /// </summary>
        public static bool SetLoggingLevel()
        {
            try
            {
                if (!File.Exists($"{CurrentDir}{Path.DirectorySeparatorChar}config{Path.DirectorySeparatorChar}agent.json"))
                {
                    Logger.Fatal("Failed to setup logging level, reason: config file not found...");
                    return false;
                }

                using var sr = File.OpenText($"{CurrentDir}{Path.DirectorySeparatorChar}config{Path.DirectorySeparatorChar}agent.json");
                // Values come back as boxed JsonElement. ToString on a nested object yields its
                // raw JSON text, which is why the log.agent section is deserialized a second time
                // below.
                var configMap = JsonSerializer.Deserialize<Dictionary<string, object>>(sr.ReadToEnd());

                if (configMap is not { Count: > 0 })
                {
                    Logger.Fatal("Failed to setup logging level, reason: config json is not valid...");
                    return false;
                }

                if (!configMap.ContainsKey("log.agent") || configMap["log.agent"] == null)
                {
                    Logger.Fatal("Failed to setup logging level, reason: log agent config not found...");
                    return false;
                }

                configMap = JsonSerializer.Deserialize<Dictionary<string, object>>(configMap["log.agent"].ToString()!);

                if (configMap is not { Count: > 0 })
                {
                    Logger.Fatal("Failed to setup logging level, reason: log agent config json is not valid...");
                    return false;
                }

                if (!configMap.ContainsKey("system.log.level") || configMap["system.log.level"] == null)
                {
                    Logger.Fatal("Failed to setup logging level, reason: log agent logging level json not found...");
                    return false;
                }

                // Accepts both a JSON number and a numeric JSON string, since ToString gives the
                // digits either way. Anything else throws and ends in the catch, which returns
                // false.
                var loggingLevel = short.Parse(configMap["system.log.level"]!.ToString()!);
                Logger.Info($"logging level is set to {loggingLevel}");

                if (loggingLevel > 1)
                {
                    _debugEnabled = false;
                }
                else
                {
                    _debugEnabled = true;
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Returns a lookup whose keys are a source name followed directly by a level as written in
        /// the config; for example, name Security with level 4 gives "Security4". It also fills
        /// EventIDs, LevelsBySource and the tuning properties as side effects. A missing file,
        /// section or source list logs a fatal message and returns null. A parse error inside the
        /// list lands in the catch, which sets success to false and returns whatever the lookup
        /// holds at that point.
        /// </summary>
        public static ConcurrentDictionary<string, bool>? LoadEventLogWatcherConfiguration(out bool success)
        {
            ConcurrentDictionary<string, bool> levelFilters = null!;
            try
            {
                if (!File.Exists($"{CurrentDir}{Path.DirectorySeparatorChar}config{Path.DirectorySeparatorChar}agent.json"))
                {
                    Logger.Fatal("Failed to load event log watcher configuration, reason: config file not found...");
                    success = false;
                    return null;
                }

                using var sr = File.OpenText($"{CurrentDir}{Path.DirectorySeparatorChar}config{Path.DirectorySeparatorChar}agent.json");
                var configMap = JsonSerializer.Deserialize<Dictionary<string, object>>(sr.ReadToEnd());

                if (configMap is { Count: > 0 })
                {
                    if (configMap.ContainsKey("log.agent") && configMap["log.agent"] != null)
                    {
                        configMap = JsonSerializer.Deserialize<Dictionary<string, object>>(configMap["log.agent"].ToString()!);
                        if (configMap != null && configMap.Count > 0)
                        {
                            if (configMap.ContainsKey("event.log.sources") && configMap["event.log.sources"] != null)
                            {
                                // The three collections are replaced, not cleared, before the list
                                // is parsed. A reload that fails after this point therefore leaves
                                // EventIDs and LevelsBySource empty instead of holding the
                                // previous sources.
                                EventIDs = new Dictionary<string, HashSet<int>>();
                                LevelsBySource = new Dictionary<string, HashSet<int>>();
                                levelFilters = new ConcurrentDictionary<string, bool>();

                                var eventLogSources = JsonSerializer.Deserialize<List<Dictionary<string, object>>>(configMap["event.log.sources"].ToString()!);

                                if (eventLogSources is { Count: > 0 })
                                {
                                    eventLogSources.ForEach((map) =>
                                    {
                                        // Reads each source object property by property. Levels
                                        // and events are filed under the name seen so far in the
                                        // same object, so any read before the name property go
                                        // under the empty string.
                                        var key = "";

                                        foreach (var (property, value) in map)
                                        {
                                            // Matches property names case-insensitively. A blank
                                            // name leaves the key as it was.
                                            if (property.ToLower().Equals("name") && value != null && value.ToString()!.Trim().Length > 0)
                                            {
                                                key = value.ToString()?.Trim()!;
                                            }

                                            switch (property.ToLower())
                                            {
                                                case "levels":
                                                    if (value != null && value.ToString()!.Trim().Length > 0)
                                                    {
                                                        Logger.Debug($"levels {value} found for log {key}...");
                                                        var newLevels = new HashSet<int>();
                                                        // TryAdd keeps the existing set when a source name
                                                        // repeats, so the levels of both entries merge into
                                                        // one set.
                                                        LevelsBySource.TryAdd(key, newLevels);
                                                        var levels = JsonSerializer.Deserialize<List<JsonElement>>(value.ToString()!);
                                                        foreach (var level in levels!)
                                                        {
                                                            if (level.ValueKind == JsonValueKind.String)
                                                            {
                                                                // String levels enter the lookup exactly as written,
                                                                // so "04" yields the key Security04 while
                                                                // LevelsBySource gets 4. GetLevelFiltersForSource
                                                                // uses only the integer form.
                                                                levelFilters.TryAdd(key + level.GetString(), true);
                                                                if (int.TryParse(level.GetString(), out var parsedLevel))
                                                                    LevelsBySource[key].Add(parsedLevel);
                                                            }
                                                            else
                                                            {
                                                                // Any element that is neither a string nor a number
                                                                // reaches GetInt32, which throws and sends the whole
                                                                // load to the catch with success false.
                                                                levelFilters.TryAdd(key + level.GetInt32(), true);
                                                                LevelsBySource[key].Add(level.GetInt32());
                                                            }
                                                        }
                                                    }
                                                    break;
                                                case "events":
                                                    // Creates the set even when the value is blank, so a
                                                    // source listed with an empty events entry still
                                                    // appears in EventIDs and counts toward success.
                                                    EventIDs.TryAdd(key, new HashSet<int>());
                                                    if (value != null && value.ToString()!.Trim().Length > 0)
                                                    {
                                                        Logger.Debug($"eventids {value} found for log {key}...");
                                                        var ids = JsonSerializer.Deserialize<List<JsonElement>>(value.ToString()!);
                                                        foreach (var id in ids!)
                                                        {
                                                            if (id.ValueKind == JsonValueKind.String)
                                                            {
                                                                if (!id.GetString()!.Contains('-'))
                                                                {
                                                                    //Single nr
                                                                    EventIDs[key].Add(Convert.ToInt32(id.GetString()));
                                                                }
                                                                else
                                                                {
                                                                    //range
                                                                    var range = id.GetString()?.Split('-', StringSplitOptions.RemoveEmptyEntries);
                                                                    // The split drops empty pieces, so a range forms
                                                                    // only from exactly two pieces. "4624-4626" adds
                                                                    // 4624, 4625 and 4626 inclusive, while "-5" (one
                                                                    // piece) or "1-2-3" (three pieces) add nothing.
                                                                    if (range is { Length: 2 })
                                                                    {
                                                                        // Converts the bounds on each pass. A reversed range
                                                                        // such as "10-5" adds nothing because the condition
                                                                        // fails at once, and a non-numeric bound throws to
                                                                        // the catch.
                                                                        for (var eventId = Convert.ToInt32(range[0]); eventId <= Convert.ToInt32(range[1]); eventId++)
                                                                        {
                                                                            EventIDs[key].Add(eventId);
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                            else
                                                            {
                                                                EventIDs[key].Add(id.GetInt32());
                                                            }
                                                        }
                                                    }
                                                    break;
                                            }
                                        }
                                    });
                                }
                                else
                                {
                                    Logger.Fatal("Failed to load event log watcher configuration, reason: event log sources not found...");
                                    success = false;
                                    return null;
                                }
                            }
                            else
                            {
                                Logger.Fatal("Failed to load event log watcher configuration, reason: event log sources not found...");
                                success = false;
                                return null;
                            }

                            // Only "yes", in any letter case, sets the flag. Nothing here sets it
                            // back to false, so an earlier true survives a reload.
                            if (configMap.ContainsKey("read.existing.events") && configMap["read.existing.events"].ToString()!.Equals("yes", StringComparison.OrdinalIgnoreCase))
                            {
                                ReadExistingEvents = true;
                            }

                            // Accepts values from 4 KiB to 100 MiB inclusive (4096 to 104857600)
                            // and otherwise uses 50 MiB. Numbers and numeric strings both parse,
                            // and a non-numeric value throws to the catch.
                            if (configMap.ContainsKey("cache.max.size.bytes") && configMap["cache.max.size.bytes"] != null && int.Parse(configMap["cache.max.size.bytes"].ToString()!) >= 1024 * 4 && int.Parse(configMap["cache.max.size.bytes"].ToString()!) <= 1024 * 1024 * 100)
                            {
                                MaxCacheSizeBytes = int.Parse(configMap["cache.max.size.bytes"].ToString()!);
                            }
                            else
                            {
                                MaxCacheSizeBytes = 1024 * 1024 * 50;
                            }
                            // Accepts values from 10 MiB to 1000 MiB inclusive (10485760 to
                            // 1048576000) and otherwise uses 50 MiB.
                            if (configMap.ContainsKey("backpressure.threshold.size.bytes") && configMap["backpressure.threshold.size.bytes"] != null && int.Parse(configMap["backpressure.threshold.size.bytes"].ToString()!) >= 1024 * 1024 * 10 && int.Parse(configMap["backpressure.threshold.size.bytes"].ToString()!) <= 1024 * 1024 * 1000)
                            {
                                BackPressureThresholdSizeBytes = int.Parse(configMap["backpressure.threshold.size.bytes"].ToString()!);
                            }
                            else
                            {
                                BackPressureThresholdSizeBytes = 1024 * 1024 * 50;
                            }

                            // Requires at least 1 second and otherwise uses 5. Like the other
                            // timers below, it has no upper bound.
                            if (configMap.ContainsKey("cache.flush.timer.seconds") && configMap["cache.flush.timer.seconds"] != null && int.Parse(configMap["cache.flush.timer.seconds"].ToString()!) >= 1)
                            {
                                CacheFlushTimerSeconds = int.Parse(configMap["cache.flush.timer.seconds"].ToString()!);
                            }
                            else
                            {
                                CacheFlushTimerSeconds = 5;
                            }

                            // Requires at least 30 seconds and otherwise uses 120.
                            if (configMap.ContainsKey("backpressure.check.timer.seconds") && configMap["backpressure.check.timer.seconds"] != null && int.Parse(configMap["backpressure.check.timer.seconds"].ToString()!) >= 30)
                            {
                                BackPressureCheckTimerSeconds = int.Parse(configMap["backpressure.check.timer.seconds"].ToString()!);
                            }
                            else
                            {
                                BackPressureCheckTimerSeconds = 120;
                            }

                            // Requires at least 5 seconds and otherwise uses 30.
                            if (configMap.ContainsKey("log.position.write.timer.seconds") && configMap["log.position.write.timer.seconds"] != null && int.Parse(configMap["log.position.write.timer.seconds"].ToString()!) >= 5)
                            {
                                LogPositionWriteTimerSeconds = int.Parse(configMap["log.position.write.timer.seconds"].ToString()!);
                            }
                            else
                            {
                                LogPositionWriteTimerSeconds = 30;
                            }

                            // Takes any positive value and otherwise uses 50. This becomes the
                            // bounded capacity of each worker's queue, which must be at least 1.
                            if (configMap.ContainsKey("worker.max.queue.size") && configMap["worker.max.queue.size"] != null && int.Parse(configMap["worker.max.queue.size"].ToString()!) > 0)
                            {
                                MaxWorkerQueueSize = int.Parse(configMap["worker.max.queue.size"].ToString()!);
                            }
                            else
                            {
                                MaxWorkerQueueSize = 50;
                            }

                            // Requires a positive value strictly below the processor count and
                            // otherwise uses 2. On a 4-core machine 3 is kept but 4 falls back to
                            // 2, and on a 2-core machine only 1 can be configured.
                            if (configMap.ContainsKey("max.workers") && configMap["max.workers"] != null && int.Parse(configMap["max.workers"].ToString()!) > 0 && int.Parse(configMap["max.workers"].ToString()!) < Environment.ProcessorCount)
                            {
                                MaxWorkers = int.Parse(configMap["max.workers"].ToString()!);
                            }
                            else
                            {
                                MaxWorkers = 2;
                            }

                            if (configMap.ContainsKey("event.envelope.format") && configMap["event.envelope.format"] != null)
                            {
                                // Trims and lower-cases the value before comparing, so " Classic "
                                // selects classic. Every other value selects xml.
                                EventEnvelopeFormat = configMap["event.envelope.format"].ToString()?.Trim().ToLowerInvariant() == "classic" ? "classic" : "xml";
                            }
                            else
                            {
                                EventEnvelopeFormat = "xml";
                            }
                        }
                        else
                        {
                            Logger.Fatal("Failed to load event log watcher configuration, reason: log agent config json is invalid...");
                            success = false;
                            return null;
                        }
                    }
                    else
                    {
                        Logger.Fatal("Failed to load event log watcher configuration, reason: log agent config not found...");
                        success = false;
                        return null;
                    }
                }
                else
                {
                    Logger.Fatal("Failed to load event log watcher configuration, reason: config json is invalid...");
                    success = false;
                    return null;
                }

                // Requires both an events entry and at least one level. Without them success is
                // false, but the lookup built so far is still returned.
                if (EventIDs is { Count: > 0 } && !levelFilters.IsEmpty)
                {
                    success = true;
                    Logger.Info("event ids:" + JsonSerializer.Serialize(EventIDs));
                    Logger.Info("event sources:" + JsonSerializer.Serialize(levelFilters));
                }
                else
                {
                    success = false;
                }
            }
            catch (Exception ex)
            {
                success = false;
                Logger.Error(ex);
            }

            // Reached after success or after the catch. A caller has to check success, because a
            // non-null result does not mean the load worked.
            return levelFilters;
        }
    }
}
