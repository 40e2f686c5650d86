/*
 * Subscribes to Windows event logs and hands each received record to one of a fixed set of worker
 * threads. Start loads configuration, level and keyword names, a parameter resource, saved
 * bookmarks and per-provider metadata into the shared dictionaries. It then starts the workers and
 * timers, creates one watcher per configured log, and blocks while joining the workers. The
 * callback queues each record to a worker chosen from a running count. Timers write bookmarks to
 * bookmarks.json, send flush items to the workers, and suspend or resume every watcher according
 * to the total size of the cache files; watcher teardown and rebuild run under one write lock, and
 * Stop disposes the timers and watchers, then sends each worker a shutdown item, which lets Start
 * return.
 */
using System;
using System.IO;
using System.Diagnostics.Eventing.Reader;
using System.Reflection;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Zenrerix.EventLog.Agent;

public class EventLogWatcher
{
    /// <summary>
    /// Current watcher per log name. Suspension leaves a disposed watcher in its entry and
    /// SetupWatcher later replaces it, so the keys keep listing every log set up since Start.
    /// </summary>
    private volatile ConcurrentDictionary<string, System.Diagnostics.Eventing.Reader.EventLogWatcher> _watchers;
    /// <summary>
    /// Bookmark per log name, loaded from bookmarks.json in Start and written back by
    /// UpdateBookmarks; a null value marks a log that was set up without a bookmark.
    /// </summary>
    internal ConcurrentDictionary<string, EventBookmark> Bookmarks { get; private set; }
    /// <summary>
    /// Level display names keyed by the numeric level; level 0 and Informational both map to
    /// "Informational".
    /// </summary>
    internal ConcurrentDictionary<byte, string> EventLevels { get; } = new();
    /// <summary>
    /// Descriptions keyed "{provider}@{low 16 bits of the event id}@{version}", filled by
    /// LoadProviderMetadata.
    /// </summary>
    internal ConcurrentDictionary<string, string> EventDescriptions { get; } = new();
    internal ConcurrentDictionary<string, bool> EventDataHexTypes { get; } = new();
    /// <summary>
    /// Task display names, and opcode names below, keyed "{provider}@{value}" through
    /// AddProviderMetadata.
    /// </summary>
    internal ConcurrentDictionary<string, string> EventTasks { get; } = new();
    internal ConcurrentDictionary<string, string> EventOpcodes { get; } = new();
    /// <summary>
    /// Display names for the five keyword values registered in Start, each keyed by one exact full
    /// keyword value.
    /// </summary>
    internal ConcurrentDictionary<long, string> EventKeywords { get; } = new();
    /// <summary>
    /// Parameter texts from the embedded EventParameters.txt, keyed by the normalized text before
    /// the first comma of each line.
    /// </summary>
    internal ConcurrentDictionary<string, string> EventParameters { get; } = new();
    /// <summary>
    /// Maps a watcher's hash code to its log name so EventLogCallback can tell which log raised an
    /// error; the entry is removed before that watcher is disposed.
    /// </summary>
    private readonly ConcurrentDictionary<int, string> _hashCodes = new();

    /// <summary>
    /// A key is either a log name, meaning that log's IDs are already in its query, or a log name
    /// joined with an event ID for logs with 20 or more IDs; see SetupWatcher.
    /// </summary>
    internal ConcurrentDictionary<string, bool> EventIdFilters { get; } = new();
    internal ConcurrentDictionary<string, bool> LevelFilters { get; private set; } = new();
    private readonly Logger _logger = new("EventLog Watcher");
    private readonly FieldInfo _bookmarkXmlField = typeof(EventBookmark).GetField("<BookmarkXml>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Write lock that serializes watcher teardown and rebuild between CheckBackPressure and Reset.
    /// </summary>
    private ReaderWriterLockSlim _lock;
    private Timer _bookmarkWriteTimer;
    private Timer _cacheFlushTimer;
    /// <summary>
    /// Count of records received from all watchers, updated with Interlocked because callbacks can
    /// run on different threads; it also selects the worker for each record.
    /// </summary>
    private long _events;
    /// <summary>
    /// True while the watchers are suspended for backpressure; only CheckBackPressure reads or
    /// writes it.
    /// </summary>
    private bool _suspended;

    private Timer _backpressureCheckTimer;
    private Thread[] _workerThreads;

    private Worker[] _workers;

    public void Start()
    {
        try
        {
            _logger.Info("Starting Zenrerix EventLog Watcher...");
            _logger.Info("Loading Zenrerix EventLog Watcher Configuration...");

            // Start goes on only when loading succeeded and returned at least one level filter;
            // otherwise it logs fatal messages and returns without starting anything.
            LevelFilters = Util.LoadEventLogWatcherConfiguration(out var success);
            if (success)
            {
                if (LevelFilters is { Count: > 0 })
                {
                    /**
                     * Configuration Loaded
                     */
                    _logger.Info("Zenrerix EventLog Watcher Configuration Successfully Loaded...");
                    // Recursion is allowed so a thread that already holds the lock can take it
                    // again.
                    _lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
                    _watchers = new ConcurrentDictionary<string, System.Diagnostics.Eventing.Reader.EventLogWatcher>();
                    EventLevels.TryAdd((byte)StandardEventLevel.LogAlways, "Informational");
                    EventLevels.TryAdd((byte)StandardEventLevel.Critical, "Critical");
                    EventLevels.TryAdd((byte)StandardEventLevel.Error, "Error");
                    EventLevels.TryAdd((byte)StandardEventLevel.Warning, "Warning");
                    EventLevels.TryAdd((byte)StandardEventLevel.Informational, "Informational");
                    EventLevels.TryAdd((byte)StandardEventLevel.Verbose, "Verbose");
                    // Each entry names one exact keyword value; a value that is not listed has no
                    // name in this map.
                    EventKeywords.TryAdd(36028797018963968L, "Classic");
                    EventKeywords.TryAdd(-9214364837600034816L, "Audit Success");
                    EventKeywords.TryAdd(-9218868437227405312L, "Audit Failure");
                    EventKeywords.TryAdd(40532396646334464L, "Classic,Audit Failure");
                    EventKeywords.TryAdd(45035996273704960L, "Classic,Audit Success");

                    const string parameterResource = "Zenrerix.EventLog.Agent.EventParameters.txt";
                    try
                    {
                        // The resource name is fixed; if the resource is missing, only a warning
                        // is logged and EventParameters stays empty.
                        using var rs = typeof(EventLogWatcher).Assembly.GetManifestResourceStream(parameterResource);
                        if (rs == null)
                        {
                            _logger.Warn("EventParameters.txt resource not found; continuing without parameter resolution...");
                        }
                        else
                        {
                            _logger.Info("Loading Event Parameters...");
                            using var sr = new StreamReader(rs);

                            // Each line is key,value split at the first comma, so the value may
                            // itself contain commas. Lines without a comma, with a key that
                            // Normalize returns as null, or with an empty cleaned value are
                            // skipped, and TryAdd keeps the first of any duplicate keys.
                            while (sr.ReadLine() is { } line)
                            {
                                var commaIndex = line.IndexOf(',');
                                if (commaIndex < 0)
                                {
                                    continue;
                                }
                                var key = EventMessageConverter.Normalize(line[..commaIndex]);
                                if (key == null)
                                {
                                    continue;
                                }
                                var value = CleanParameterValue(line[(commaIndex + 1)..]);
                                if (value.Length <= 0)
                                {
                                    continue;
                                }
                                EventParameters.TryAdd(key, value);
                            }

                            _logger.Info($"Event Parameters loaded... ({EventParameters.Count} entries)");
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure part-way keeps the entries already added and does not stop
                        // startup.
                        _logger.Error(e);
                        _logger.Warn("Failed to load Event Parameters; continuing without parameter resolution...");
                    }

                    if (!Directory.Exists(Path.Combine(Util.CurrentDir, "cache")))
                    {
                        Directory.CreateDirectory(Path.Combine(Util.CurrentDir, "cache"));
                        _logger.Info("Cache dir created...");
                    }
                    /**
                     * Start Workers
                     */
                    _logger.Info("Starting Zenrerix EventLog Workers...");
                    // Util.MaxWorkers fixes the worker count; EventLogCallback takes the record
                    // count modulo _workers.Length, so at least one worker is required.
                    _workers = new Worker[Util.MaxWorkers];
                    _workerThreads = new Thread[Util.MaxWorkers];
                    for (var i = 0; i < Util.MaxWorkers; i++)
                    {
                        _workers[i] = new Worker(i, this);

                        // Copy of i for the lambda; the for variable is shared across iterations,
                        // so capturing it directly would let a thread see a later value.
                        var workerId = i;
                        _workerThreads[i] = new Thread(() => { _workers[workerId].Start(); })
                        {
                            // Background threads do not keep the process alive on their own.
                            IsBackground = true
                        };

                        _workerThreads[i].Start();

                        _logger.Info($"Worker {i} started...");
                    }

                    _logger.Info("Zenrerix EventLog Workers Successfully Started...");
                    /**
                     * Start Timers
                     */
                    _bookmarkWriteTimer = new Timer(UpdateBookmarks, null, TimeSpan.FromSeconds(Util.LogPositionWriteTimerSeconds),
                        TimeSpan.FromSeconds(Util.LogPositionWriteTimerSeconds));
                    // Like the bookmark timer above, this timer first fires after one full period
                    // on a thread-pool thread, so it may run while Start is still creating
                    // watchers.
                    _cacheFlushTimer = new Timer(FlushCache, null, TimeSpan.FromSeconds(Util.CacheFlushTimerSeconds), TimeSpan.FromSeconds(Util.CacheFlushTimerSeconds));
                    // The backpressure check starts once every watcher is set up, so a suspension
                    // covers them all.
                    _backpressureCheckTimer = new Timer(CheckBackPressure, null, Timeout.InfiniteTimeSpan,
                        TimeSpan.FromSeconds(Util.BackPressureCheckTimerSeconds));
                    _logger.Info("Bookmarks,Cache Flush and BackPressure Check timer setup done...");

                    /**
                     * Read bookmarks (if any)
                     */
                    _logger.Info("Loading bookmarks if found...");
                    // Bookmarks is created before parsing, so a failure part-way keeps any entries
                    // already added, and the file is deleted so the next start does not read it
                    // again; with no file, Bookmarks stays null until the ??= below.
                    if (File.Exists(Path.Combine(Util.CurrentDir, "bookmarks.json")))
                    {
                        _logger.Info("Bookmarks found...");
                        try
                        {
                            Bookmarks = new ConcurrentDictionary<string, EventBookmark>();

                            var bookmarksJson = File.ReadAllText(Path.Combine(Util.CurrentDir, "bookmarks.json"));
                            _logger.Info("bookmarks: " + bookmarksJson);
                            // Expected format is a JSON object mapping each log name to its
                            // bookmark XML, which is the shape UpdateBookmarks writes.
                            var bookmarks = JsonSerializer.Deserialize<Dictionary<string, string>>(bookmarksJson);
                            if (bookmarks is { Count: > 0 })
                            {
                                foreach (var (key, value) in bookmarks)
                                {
                                    _logger.Info("bookmark of source " + key + " is " + value);
                                    // GetUninitializedObject builds an EventBookmark without
                                    // running a constructor, and reflection then places the saved
                                    // XML into the field behind BookmarkXml.
                                    var bookmark = FormatterServices.GetUninitializedObject(typeof(EventBookmark)) as EventBookmark;
                                    _bookmarkXmlField.SetValue(bookmark, value);
                                    Bookmarks.TryAdd(key, bookmark);
                                    _logger.Info("Bookmark created for log file " + key);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            File.Delete(Path.Combine(Util.CurrentDir, "bookmarks.json"));
                            _logger.Error(e);
                            _logger.Warn("Bookmarks are corrupted...");
                        }
                    }

                    Bookmarks ??= new ConcurrentDictionary<string, EventBookmark>();
                    /**
                     * Watch logs
                     */
                    if (Util.EventIDs != null)
                    {
                        // One watcher per log named in Util.EventIDs. Metadata for every provider
                        // of a log is loaded before its watcher is enabled, and a failure skips
                        // only that log.
                        foreach (var log in Util.EventIDs.Keys)
                        {
                            _logger.Info("Creating watcher for log file " + log + "...");

                            try
                            {
                                // The using declaration disposes the configuration at the end of
                                // each iteration, including when continue skips a log.
                                using var config = new EventLogConfiguration(log);
                                if (config.ProviderNames == null)
                                {
                                    _logger.Warn($"Skipped the log source {log} for watching purpose, reason: providers not found...");
                                    continue;
                                }
                                foreach (var provider in config.ProviderNames)
                                {
                                    LoadProviderMetadata(provider);
                                }

                                _logger.Info("Provider Metadata loaded for log file " + log + "...");
                                SetupWatcher(log);
                                _logger.Info("eventlog watcher created for log file " + log + "...");
                            }
                            catch (Exception e)
                            {
                                _logger.Warn("Error occured while creating a watcher on log file " + log);
                                _logger.Error(e);
                            }
                        }
                    }

                    // Arms the timer that was created with an infinite due time; it never fires
                    // before this call.
                    _backpressureCheckTimer.Change(TimeSpan.FromSeconds(Util.BackPressureCheckTimerSeconds), TimeSpan.FromSeconds(Util.BackPressureCheckTimerSeconds));
                    _logger.Info("Zenrerix EventLog Watcher Started Successfully...");
                    _logger.Info("Zenrerix EventLog Agent Started Successfully... ");
                    // Blocks the calling thread for the service lifetime by joining every worker,
                    // so that each has written its cache once Stop has sent it the shutdown item.
                    foreach (var workerThread in _workerThreads) workerThread.Join();
                }
                else
                {
                    _logger.Fatal("Failed to Start Zenrerix EventLog Watcher, reason: Failed to Load Zenrerix EventLog Watcher Configuration...");
                    _logger.Fatal("Failed to Start Zenrerix EventLog Agent, reason: Failed to Start Zenrerix EventLog Watcher...");
                }
            }
            else
            {
                _logger.Fatal("Failed to Start Zenrerix EventLog Watcher, reason: Failed to Load Zenrerix EventLog Watcher Configuration...");
                _logger.Fatal("Failed to Start Zenrerix EventLog Agent, reason: Failed to Start Zenrerix EventLog Watcher...");
            }
        }
        catch (Exception e)
        {
            _logger.Error(e);
            _logger.Fatal("Failed to Start Zenrerix EventLog Watcher, reason: " + e.Message);
            _logger.Fatal("Failed to Start Zenrerix EventLog Agent, reason: Failed to Start Zenrerix EventLog Watcher...");
        }
    }

    /// <summary>
    /// Parses the provider template XML to find which event data fields use hexBinary/HexInt output,
    /// recording them in EventDataHexTypes keyed by "{providerName}@{eventId}@{version}@{index}".
    /// </summary>
    private void LoadEventHexDataType(string eventKey, string template)
    {
        try
        {
            if (template == null || template.Length <= 0)
            {
                return;
            }
            var xDoc = new System.Xml.XmlDocument();
            xDoc.LoadXml(template);
            // Fields are the child nodes of the template's first node, and each field's index i
            // becomes the last part of its key; for example, the fourth child gives "Prov@7@0@3".
            var nodeList = xDoc.ChildNodes[0]?.ChildNodes;
            if (nodeList == null || nodeList.Count <= 0)
            {
                return;
            }
            for (var i = 0; i < xDoc.ChildNodes[0].ChildNodes.Count; i++)
            {
                // true records hexBinary output and false records HexInt; a field with any other
                // outType or none gets no entry, and TryAdd keeps the first value for a key.
                if (xDoc.ChildNodes[0].ChildNodes[i]?.Attributes?["outType"] != null &&
                    xDoc.ChildNodes[0].ChildNodes[i].Attributes["outType"].Value.Contains("hexBinary"))
                {
                    EventDataHexTypes.TryAdd(eventKey + "@" + i.ToString(), true);
                }
                else if (xDoc.ChildNodes[0].ChildNodes[i]?.Attributes?["outType"] != null &&
                         xDoc.ChildNodes[0].ChildNodes[i].Attributes["outType"].Value.Contains("HexInt"))
                {
                    EventDataHexTypes.TryAdd(eventKey + "@" + i.ToString(), false);
                }
            }
        }
        catch (Exception e)
        {
            // Never let a malformed template kill the agent.
            _logger.Debug("Failed to parse template XML for provider " + eventKey + ": " + e.Message);
        }
    }

    /// <summary>
    /// Fills EventDescriptions, EventDataHexTypes, EventTasks and EventOpcodes for one provider. An
    /// unregistered provider is skipped, and Events, Tasks and Opcodes each sit in their own try so
    /// a missing resource for one still lets the others load.
    /// </summary>
    private void LoadProviderMetadata(string provider)
    {
        _logger.Debug("Loading Provider " + provider + " Metadata...");

        ProviderMetadata providerMetadata;
        try
        {
            // Metadata is requested in the en-US culture, so descriptions and display names come
            // in that culture where the provider offers it.
            providerMetadata = new ProviderMetadata(provider, EventLogSession.GlobalSession, new System.Globalization.CultureInfo("en-US"));
        }
        catch (Exception e)
        {
            _logger.Debug("Provider " + provider + " not registered or unavailable, skipping: " + e.Message);
            return;
        }

        try
        {
            if (providerMetadata.Events != null)
            {
                foreach (var ev in providerMetadata.Events)
                {
                    // The ID is turned into bytes and only the first two are kept, which on a
                    // little-endian machine are its low 16 bits. For example, ID 4624 with version
                    // 2 gives "Prov@4624@2", and ID 65537 becomes 1.
                    var key = providerMetadata.Name + "@" + BitConverter.ToUInt16(BitConverter.GetBytes(ev.Id), 0) + "@" + ev.Version;
                    EventDescriptions.TryAdd(key, ev.Description);
                    LoadEventHexDataType(key, ev.Template);
                }
            }
        }
        catch (EventLogException)
        {
            _logger.Debug("Provider " + provider + " Events metadata unavailable (missing resource file), skipping Events...");
        }

        try
        {
            if (providerMetadata.Tasks != null)
            {
                // Tasks are keyed by provider name and numeric value, for example "Prov@12544".
                AddProviderMetadata(providerMetadata.Name, providerMetadata.Tasks, EventTasks, t => t?.Value ?? 0, t => t?.DisplayName ?? string.Empty);
            }
        }
        catch (EventLogException)
        {
            _logger.Debug("Provider " + provider + " Tasks metadata unavailable (missing resource file), skipping Tasks...");
        }

        try
        {
            if (providerMetadata.Opcodes != null)
            {
                AddProviderMetadata(providerMetadata.Name, providerMetadata.Opcodes, EventOpcodes, o => o?.Value ?? 0, o => o?.DisplayName ?? string.Empty);
            }
        }
        catch (EventLogException)
        {
            _logger.Debug("Provider " + provider + " Opcodes metadata unavailable (missing resource file), skipping Opcodes...");
        }

        providerMetadata.Dispose();
        _logger.Debug("Provider " + provider + " Metadata Successfully Loaded...");
    }

    /// <summary>
    /// Adds each non-null item under "{provider}@{value}"; TryAdd keeps the first name for a key,
    /// so a provider loaded again, or two items that share a value, leave the earlier name in
    /// place.
    /// </summary>
    private void AddProviderMetadata<T>(string provider, IEnumerable<T> metadata, ConcurrentDictionary<string, string> store, Func<T, int> getValue,
        Func<T, string> getDisplayName)
    {
        if (metadata == null)
        {
            return;
        }

        foreach (var item in metadata)
        {
            if (item == null)
            {
                continue;
            }

            store.TryAdd(provider + "@" + getValue(item), getDisplayName(item));
        }
    }

    /// <summary>
    /// Runs on the bookmark timer and rewrites bookmarks.json in full each tick from Bookmarks.
    /// Null bookmarks, such as the placeholder SetupWatcher adds, and empty XML are skipped; a
    /// failure is logged and the next tick tries again.
    /// </summary>
    private void UpdateBookmarks(object state)
    {
        try
        {
            _logger.Debug("log positions update timer triggered...");
            var bookmarksXml = new Dictionary<string, string>();
            foreach (var (log, bookmark) in Bookmarks)
            {
                if (bookmark?.BookmarkXml is { Length: > 0 })
                {
                    bookmarksXml.TryAdd(log, bookmark.BookmarkXml);
                }
            }

            File.WriteAllText(Path.Combine(Util.CurrentDir, "bookmarks.json"), JsonSerializer.Serialize(bookmarksXml, new JsonSerializerOptions { WriteIndented = true }));
            _logger.Debug("log positions updated successfully...");
        }
        catch (Exception e)
        {
            _logger.Warn("Failed  to update log positions, reason: " + e.Message);
            _logger.Error(e);
        }
    }

    /// <summary>
    /// Sums the sizes of cache files named log-*.* and compares the total with
    /// Util.BackPressureThresholdSizeBytes. Suspended watchers resume only below the threshold and
    /// running ones suspend only above it, so a total exactly at it changes nothing; with a
    /// threshold of 100, a total of 120 suspends, 100 keeps them suspended, and 90 resumes.
    /// </summary>
    private void CheckBackPressure(object state)
    {
        try
        {
            _logger.Debug("backpressure check timer triggered...");
            var all = Directory.GetFiles(Util.CurrentDir + Path.DirectorySeparatorChar + "cache", "log-*.*", SearchOption.TopDirectoryOnly);
            var backpressure = all.Sum(s => new FileInfo(s).Length);
            if (_suspended)
            {
                if (backpressure < Util.BackPressureThresholdSizeBytes)
                {
                    _lock.EnterWriteLock();
                    try
                    {
                        _logger.Info("resuming eventlog watchers...");
                        foreach (var log in _watchers.Keys)
                        {
                            try
                            {
                                // SetupWatcher picks up any bookmark stored for the log and
                                // replaces the disposed watcher in _watchers.
                                SetupWatcher(log);
                            }
                            catch (Exception e)
                            {
                                _logger.Warn("Failed to resume log watcher, reason: " + e.Message);
                                _logger.Error(e);
                            }
                        }

                        _logger.Info("eventlog watchers resumed...");
                        _suspended = false;
                    }
                    finally
                    {
                        _lock.ExitWriteLock();
                    }
                }
            }
            else
            {
                if (backpressure > Util.BackPressureThresholdSizeBytes)
                {
                    _suspended = true;
                    _lock.EnterWriteLock();

                    try
                    {
                        _logger.Warn($"suspending eventlog watchers due to backlog size bytes {backpressure}...");

                        // Suspension leaves the keys of _watchers in place, which is what lets the
                        // resume branch loop over them later.
                        foreach (var log in _watchers.Keys)
                        {
                            SuspendWatcher(log);
                        }

                        _logger.Warn("eventlog watchers suspended...");
                    }
                    finally
                    {
                        _lock.ExitWriteLock();
                    }
                }
            }
        }
        catch (Exception e)
        {
            _logger.Error(e);
        }
    }

    /// <summary>
    /// Runs on the flush timer and sends each worker a record-less item with the second flag set,
    /// the one logged as a cache flush; it returns early while the workers do not yet exist.
    /// </summary>
    private void FlushCache(object state)
    {
        try
        {
            _logger.Debug("cache flush timer triggered...");
            if (_workers == null)
            {
                return;
            }

            foreach (var worker in _workers)
            {
                worker.Enqueue(new Worker.WorkerEvent(null, true, false));
                _logger.Debug($"cache flush event sent to worker {worker.WorkerId}...");
            }
        }
        catch (Exception e)
        {
            _logger.Error(e);
        }
    }

    /// <summary>
    /// Stops the timers and the log watchers, then sends every worker its shutdown item, on which it
    /// writes what it holds and ends.
    /// </summary>
    public void Stop()
    {
        try
        {
            _logger.Info("Stopping Zenrerix EventLog Watcher...");
            _bookmarkWriteTimer.Dispose();
            _cacheFlushTimer.Dispose();
            _backpressureCheckTimer.Dispose();
            foreach (var watcher in _watchers.Values)
            {
                watcher.Enabled = false;
                watcher.Dispose();
            }

            // Once every worker ends on this item, the Join loop in Start returns and Start
            // finishes.
            foreach (var worker in _workers)
            {
                worker.Enqueue(new Worker.WorkerEvent(null, false, true));
                _logger.Debug($"shutdown event sent to worker {worker.WorkerId}...");
            }
        }
        catch (Exception e)
        {
            _logger.Error(e);
        }
    }

    /// <summary>
    /// Builds the query and bookmark for one log, creates and enables its watcher, then records it
    /// in _watchers and _hashCodes. Start, Reset and the resume path all call it; filter keys from
    /// an earlier call remain, and TryAdd leaves them unchanged.
    /// </summary>
    private void SetupWatcher(string log)
    {
        System.Diagnostics.Eventing.Reader.EventLogWatcher watcher;
        IReadOnlyCollection<int> queryEventIds;
        // With fewer than 20 IDs, the IDs go into the XPath and only the log name is marked in
        // EventIdFilters. With 20 or more, the query has no ID predicate and each ID is marked as
        // the log name plus the ID, for example "Security4624".
        if (Util.EventIDs[log].Count < 20)
        {
            /*Hit command based fetch if count less than 20*/
            queryEventIds = Util.EventIDs[log];
            EventIdFilters.TryAdd(log, true);
        }
        else
        {
            queryEventIds = Array.Empty<int>();
            /*Fallback approach with individual event id filter*/
            foreach (var eventId in Util.EventIDs[log])
            {
                EventIdFilters.TryAdd(log + eventId, true);
            }

            _logger.Debug($"event ids filter is greater than 20 for Log {log}, hence the agent will use fallback technique...");
        }

        // Level filters go into the query in both cases; a null query, which has neither levels
        // nor IDs, subscribes to the whole log.
        var query = EventLogQueryBuilder.BuildSystemXPath(Util.GetLevelFiltersForSource(log), queryEventIds);
        EventLogQuery eventsQuery;
        if (query == null)
        {
            eventsQuery = new EventLogQuery(log, PathType.LogName);
            _logger.Debug($"No subscription filter setup for Log {log}...");
        }
        else
        {
            eventsQuery = new EventLogQuery(log, PathType.LogName, query);
            _logger.Debug($"subscription filter {query} setup for Log {log}...");
        }

        // With a stored bookmark, the subscription continues after it; otherwise a null entry is
        // reserved in Bookmarks for this log. Util.ReadExistingEvents is passed in both cases.
        if (Bookmarks.TryGetValue(log, out var bookmark) && bookmark != null)
        {
            watcher = new System.Diagnostics.Eventing.Reader.EventLogWatcher(eventsQuery, bookmark, Util.ReadExistingEvents);
            _logger.Debug("watcher created for log " + log + " with existing bookmark...");
        }
        else
        {
            watcher = new System.Diagnostics.Eventing.Reader.EventLogWatcher(eventsQuery, null, Util.ReadExistingEvents);
            Bookmarks.TryAdd(log, null);
            _logger.Debug("watcher created for log " + log + " without bookmark...");
        }

        // The handler is attached before enabling so records delivered right after subscription
        // reach EventLogCallback.
        watcher.EventRecordWritten += EventLogCallback;

        // Enabling runs on a separate task with a one-second wait so a slow subscription cannot
        // block startup or a resume indefinitely; the enable may still finish after the wait ends,
        // and a failure then is logged.
        var enabling = Task.Run(() => watcher.Enabled = true);
        if (!enabling.Wait(1000))
        {
            enabling.ContinueWith(t => _logger.Warn("Failed to enable log watcher " + log + ", reason: " + t.Exception!.GetBaseException().Message),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        // AddOrUpdate replaces any earlier, disposed watcher for the log, and the hash code lets
        // EventLogCallback map this watcher back to its log.
        _watchers.AddOrUpdate(log, watcher, (k, v) => watcher);
        _hashCodes.TryAdd(watcher.GetHashCode(), log);

        _logger.Debug("hashcode and listening enablement part done for log " + log + "...");
    }

    /// <summary>
    /// Rebuilds one log's watcher under the write lock: it removes the hash code, disables the
    /// watcher, detaches the handler, disposes it, then calls SetupWatcher. Errors, including a log
    /// with no watcher, are logged, and the lock is still released.
    /// </summary>
    public void Reset(string log)
    {
        try
        {
            _lock.EnterWriteLock();
            _hashCodes.Remove(_watchers[log].GetHashCode(), out _);
            _logger.Info("Resetting watcher " + log + "...");

            _watchers[log].Enabled = false;
            _watchers[log].EventRecordWritten -= EventLogCallback;
            _watchers[log].Dispose();

            SetupWatcher(log);
        }
        catch (Exception e)
        {
            _logger.Error(e);
            _logger.Warn("error " + e.Message + " occurred while resetting the watcher...");
        }
        finally
        {
            _lock.ExitWriteLock();
            _logger.Info("Resetting done for the watcher " + log + "...");
        }
    }

    /// <summary>
    /// Performs the same teardown as Reset without rebuilding, while the caller holds the write
    /// lock. The disposed watcher stays in _watchers so the resume branch of CheckBackPressure can
    /// find the log again.
    /// </summary>
    private void SuspendWatcher(string log)
    {
        try
        {
            _hashCodes.Remove(_watchers[log].GetHashCode(), out _);
            _logger.Info("Resetting watcher " + log + "...");

            _watchers[log].Enabled = false;
            _watchers[log].EventRecordWritten -= EventLogCallback;
            _watchers[log].Dispose();
            _logger.Info("Suspension done for the watcher " + log + "...");
        }
        catch (Exception e)
        {
            _logger.Error(e);
            _logger.Warn("error " + e.Message + " occurred while suspending the watcher...");
        }
    }

    private void EventLogCallback(object watcher, EventRecordWrittenEventArgs e)
    {
        try
        {
            // An error leads to Reset only if its message contains "invalid" (case-sensitive) and
            // the watcher is still in _hashCodes; any other error is dropped without logging.
            if (e.EventException != null)
            {
                if (watcher is not System.Diagnostics.Eventing.Reader.EventLogWatcher w)
                {
                    return;
                }

                if (!e.EventException.Message.Contains("invalid"))
                {
                    return;
                }

                if (!_hashCodes.TryGetValue(w.GetHashCode(), out var log))
                {
                    return;
                }

                _logger.Fatal($"Unexpected Error {e.EventException.Message} occurred while watching the eventlog {log}");
                Reset(log);
            }
            else
            {
                Interlocked.Increment(ref _events);
                if (Util.DebugEnabled())
                {
                    _logger.Debug($"total events : {Interlocked.Read(ref _events)}");
                }

                // The worker index is the running count modulo the worker count; with 4 workers,
                // records 1 to 5 go to workers 1, 2, 3, 0 and 1.
                _workers[Interlocked.Read(ref _events) % _workers.Length].Enqueue(new Worker.WorkerEvent(e.EventRecord, false, false));
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }
    }

    /// <summary>
    /// Trims the value, removes one trailing four-character sequence of backslash, r, backslash, n
    /// (literal characters, not real line breaks), and trims again; for example, " Some text\r\n "
    /// becomes "Some text".
    /// </summary>
    private static string CleanParameterValue(string value)
    {
        var trimmed = value.Trim();
        if (trimmed.EndsWith("\\r\\n", StringComparison.Ordinal))
        {
            trimmed = trimmed[..^"\\r\\n".Length];
        }

        return trimmed.Trim();
    }
}
