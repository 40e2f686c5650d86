/*
 * Consumes Windows event records, filters them by source, level and event ID, turns each kept
 * record into a JSON line and batches the lines into Snappy-compressed cache files. Each Worker
 * owns a bounded queue: producers call Enqueue, and Start drains the queue on its own thread.
 * Control items in the same queue ask for a flush, which writes the buffer and reports the event
 * rate, or for a shutdown, which writes what is left and returns. Filters, bookmarks and lookup
 * tables come from the shared EventLogWatcher, and sizes come from Util, which must be loaded
 * before construction.
 */
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Snappy;

namespace Zenrerix.EventLog.Agent
{
    public class Worker
    {
        /// <summary>
        /// Produces compact output, so each event serializes to a single line before the record
        /// delimiter is appended.
        /// </summary>
        private static readonly JsonSerializerOptions JsonLineOptions = new() { WriteIndented = false };

        private readonly StringBuilder _cacheBuffer;
        private readonly Logger _logger;
        private readonly BlockingCollection<WorkerEvent> _queue;
        private readonly EventLogWatcher _watcher;
        /// <summary>
        /// Counts kept events since the rate window last reset. Only the thread running Start
        /// touches it.
        /// </summary>
        private long _events;

        public Worker(int workerId, EventLogWatcher watcher)
        {
            _logger = new Logger("Worker");
            // The queue is bounded by the configured size, so Util must be loaded first. With the
            // default of 0 the collection constructor throws, because capacity must be at least 1.
            _queue = new BlockingCollection<WorkerEvent>(Util.MaxWorkerQueueSize);
            WorkerId = workerId;
            _watcher = watcher;
            // The initial capacity is counted in characters. Writes happen only on flush or
            // shutdown items, so the buffer can grow past this capacity.
            _cacheBuffer = new StringBuilder(Util.MaxCacheSizeBytes);
        }

        internal int WorkerId { get; }

        /// <summary>
        /// Blocks the calling thread until a shutdown item arrives, so it needs a dedicated thread
        /// per worker. An exception while handling one item is logged and the loop carries on.
        /// </summary>
        public void Start()
        {
            // Fixes the culture of the calling thread, so numbers and dates turned into strings on
            // it come out in en-US form.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            long eventRateBegin = 0;
            while (true)
            {
                try
                {
                    var workerEvent = _queue.Take();
                    // The record's handle is released once the item is handled, whatever the outcome.
                    using var eventRecord = workerEvent.Event;
                    if (workerEvent.Shutdown)
                    {
                        // The shutdown check comes before the flush check, so an item with both
                        // flags set writes once and then stops.
                        if (_cacheBuffer.Length > 0) Write();
                        _logger.Info($"worker {WorkerId} has been shutdown...");
                        return;
                    }

                    if (workerEvent.FlushCache)
                    {
                        _logger.Debug($"cache flush triggered for worker {WorkerId}");
                        if (_cacheBuffer.Length > 0)
                        {
                            Write();
                        }

                        //Print events rate
                        if (eventRateBegin > 0)
                        {
                            // Measures the rate in whole seconds and reports it only once at least
                            // 5 have passed since the window began. For example, 600 events over 6
                            // seconds logs 100 events/sec using integer division, after which the
                            // counter and the window restart.
                            var now = DateTime.Now.Ticks / TimeSpan.TicksPerSecond;

                            if (now - eventRateBegin >= 5)
                            {
                                _logger.Info($"event rate of worker {WorkerId} is {_events / (now - eventRateBegin)} events/sec");
                                eventRateBegin = DateTime.Now.Ticks / TimeSpan.TicksPerSecond;
                                _events = 0;
                            }
                        }

                        continue;
                    }

                    string source;
                    try
                    {
                        // Reading LogName can throw for a record whose handle is no longer usable,
                        // so such records are skipped.
                        source = workerEvent.Event.LogName?.Trim() ?? string.Empty;
                    }
                    catch (EventLogException ex)
                    {
                        _logger.Warn($"Worker {WorkerId}: could not read LogName, skipping event: {ex.Message}");
                        continue;
                    }

                    if (string.IsNullOrEmpty(source))
                        continue;
                    // Because all events exposed by an Event Tracing for Windows (ETW) manifest have level information, the Windows Event Log subsystem forwards
                    // those traced events from Providers to subscribed Channels regardless of the logging level that the Provider is currently set to.
                    // For this reason, when a Channel is enabled, Event Viewer enables selected Providers at the most permissive level (Verbose level).
                    // As a result, the Channel will always receive every event that a Verbose Provider exposes.
                    // https://docs.microsoft.com/en-us/windows/win32/wes/defining-channel-behavior-in-an-instrumentation-manifest
                    _watcher.Bookmarks[source] = workerEvent.Event.Bookmark;

                    // Both filters must match. Keys are the source name with the value appended,
                    // so level 4 on Security looks up "Security4". The event ID filter passes on
                    // the bare source name or on source plus ID, such as "Security4624". Events
                    // without a level are dropped. The bookmark above is stored before this check,
                    // so filtered-out events still advance the saved position.
                    var logLevelFound = workerEvent.Event.Level.HasValue && _watcher.LevelFilters.ContainsKey(source + workerEvent.Event.Level);
                    var eventIdFilterFound = _watcher.EventIdFilters.ContainsKey(source) || _watcher.EventIdFilters.ContainsKey(source + workerEvent.Event.Id);
                    if (!logLevelFound || !eventIdFilterFound)
                        continue;

                    // Level!.Value always holds a value here, because logLevelFound already
                    // required HasValue.
                    var envelope = Util.EventEnvelopeFormat == "classic"
                        ? BuildClassicEnvelope(workerEvent.Event, source, workerEvent.Event.Level!.Value)
                        : BuildRenderedEnvelope(workerEvent.Event, source);
                    var message = JsonSerializer.Serialize(envelope, JsonLineOptions);

                    _cacheBuffer.Append(message);
                    // Every event, the last one included, is followed by this delimiter, which
                    // separates records inside the cache file.
                    _cacheBuffer.Append("_|@#|_");
                    _events++;

                    // Start event rate timer
                    if (eventRateBegin == 0)
                    {
                        // The rate window opens at the first kept event after start, so flushes
                        // before any event report nothing.
                        eventRateBegin = DateTime.Now.Ticks / TimeSpan.TicksPerSecond;
                    }

                    if (Util.DebugEnabled()) Logger.Event(message);
                }
                catch (Exception e)
                {
                    _logger.Error(e);
                }
            }
        }

        /// <summary>
        /// Builds the XML-based envelope: the event's XML converted to a JSON object, enriched with resolved
        /// fields, plus Summary/Description derived from the rendered event message.
        /// </summary>
        private Dictionary<string, object> BuildRenderedEnvelope(EventRecord eventRecord, string source)
        {
            var windows = EventMessageConverter.RootToObject(eventRecord.ToXml(), _watcher.EventParameters);
            EventMessageConverter.ApplyEventRecordId(windows, eventRecord.RecordId);
            EventMessageConverter.ApplyResolutions(windows, _watcher.EventOpcodes, _watcher.EventLevels, _watcher.EventTasks, _watcher.EventKeywords);

            // Summary and description are attached only when the converted tree has an Event
            // dictionary and the text is non-empty. Otherwise the envelope carries the converted
            // XML alone.
            if (windows.TryGetValue("Event", out var eventValue) && eventValue is Dictionary<string, object> eventNode)
            {
                var rendered = RenderEventMessage(eventRecord);
                var (summary, description) = EventMessageFormatter.Format(rendered);
                if (!string.IsNullOrEmpty(summary)) eventNode["summary"] = summary;
                if (!string.IsNullOrEmpty(description)) eventNode["description"] = description;
            }

            return new Dictionary<string, object>
            {
                { "log.type", "WindowsEventLog" },
                { "windows", windows }
            };
        }

        /// <summary>
        /// Returns the provider's formatted description of the event, falling back to the cached
        /// message template when none is available.
        /// </summary>
        private string RenderEventMessage(EventRecord eventRecord)
        {
            try
            {
                // An exception here is logged and not rethrown, so the method still returns the
                // template-based text.
                var message = eventRecord.FormatDescription();
                if (!string.IsNullOrWhiteSpace(message)) return message!;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            return BuildMessage(eventRecord);
        }

        /// <summary>
        /// Fills the cached template keyed by provider, ID and version joined with @. Returns ""
        /// when no template is cached or anything throws, and returns the template unchanged when
        /// it has no % marker.
        /// </summary>
        private string BuildMessage(EventRecord eventRecord)
        {
            try
            {
                var eventKey = eventRecord.ProviderName + "@" + eventRecord.Id + "@" + eventRecord.Version;
                if (!_watcher.EventDescriptions!.TryGetValue(eventKey, out var message)) return "";
                if (message.IndexOf('%') < 0) return message;

                var properties = eventRecord.Properties;
                if (properties is { Count: > 0 })
                {
                    // Replaces placeholders from the highest index down so that %1 does not
                    // consume the front of %10 to %19. With 12 properties, %12 is replaced before
                    // %1 could turn it into the first value followed by "2".
                    for (var i = properties.Count - 1; i >= 0; i--)
                    {
                        var prop = properties[i].Value?.ToString() ?? string.Empty;
                        message = message.Replace($"%{i + 1}", EventMessageConverter.ResolveParameterCodes(prop, _watcher.EventParameters));
                    }
                }

                return message;
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

            return "";
        }


        /// <summary>
        /// rawEventLevel is the record's level, which the caller has already checked for a value.
        /// </summary>
        private Dictionary<string, object> BuildClassicEnvelope(EventRecord? eventRecord, string watcherEventLogName, int rawEventLevel)
        {
            // The enum cast gives names such as Informational for 4. A level with no enum name
            // prints as its number in level.description.
            var level = (StandardEventLevel)rawEventLevel;
            var timestamp = (eventRecord!.TimeCreated ?? DateTime.UtcNow).ToUniversalTime();
            // Stores milliseconds since the Unix epoch in UTC. A record without TimeCreated is
            // stamped with the current time.
            var utcTime = (long)timestamp.Subtract(DateTime.UnixEpoch).TotalMilliseconds;

            var agentEvent = new Dictionary<string, object>
            {
                { "event.timestamp", utcTime },
                { "log.type", "WindowsEventLog" },
                { "id", eventRecord.Id },
                { "provider", eventRecord.ProviderName! },
                { "level.description", level.ToString() },
                { "level", _watcher.EventLevels!.GetValueOrDefault((byte)rawEventLevel, nameof(StandardEventLevel.Informational)) },
                { "source", watcherEventLogName! }
            };

            BuildClassicMessage(eventRecord, agentEvent);
            // A missing task or task 0 gives "None". Otherwise the name is looked up as
            // provider@task, again defaulting to "None".
            agentEvent["task"] = eventRecord.Task == null || eventRecord.Task == 0 ? "None" : _watcher.EventTasks!.GetValueOrDefault($"{eventRecord.ProviderName}@{eventRecord.Task}", "None");
            // Looks up keywords as one combined value, so only an exact match of the full mask
            // yields a name.
            agentEvent["audit"] = eventRecord.Keywords == null ? "None" : _watcher.EventKeywords!.GetValueOrDefault((long)eventRecord.Keywords, "None");
            return agentEvent;
        }


        /// <summary>
        /// Adds "template" and the filled "message" when a template is cached for
        /// provider@ID@version. When none is cached, it adds only a message that joins every
        /// property value with CRLF after each. If anything throws, the error is logged and the
        /// fields added so far stay, so the envelope can lack message.
        /// </summary>
        private void BuildClassicMessage(EventRecord eventRecord, IDictionary<string, object> agentEvent)
        {
            var message = string.Empty;

            try
            {
                var eventKey = eventRecord.ProviderName! + "@" + eventRecord.Id + "@" + eventRecord.Version;

                if (_watcher.EventDescriptions!.TryGetValue(eventKey, out var value))
                {
                    message = value;
                    agentEvent.Add("template", message);

                    // Replaces placeholders from the highest index down, as in BuildMessage.
                    // EventDataHexTypes is keyed by template key plus the zero-based property
                    // index. An absent key means plain text. True means the ASCII bytes as
                    // uppercase hex, so "AB" becomes "4142". False means the value formatted as
                    // lowercase hex with a 0x prefix, so 255 becomes 0xff.
                    if (eventRecord.Properties is { Count: > 0 })
                        for (var i = eventRecord.Properties.Count - 1; i >= 0; i--)
                            if (!_watcher.EventDataHexTypes!.ContainsKey($"{eventKey}@{i}"))
                            {
                                var property = eventRecord.Properties[i].Value?.ToString() ?? string.Empty;
                                // Only values starting with %% go through resolution; other values
                                // are inserted as they are.
                                message = !property.StartsWith("%%")
                                    ? message.Replace("%" + (i + 1), property)
                                    // Resolve %%NNNN parameter codes via the loaded resource strings.
                                    : message.Replace("%" + (i + 1), EventMessageConverter.ResolveParameterCodes(property, _watcher.EventParameters));
                            }
                            else if (_watcher.EventDataHexTypes[$"{eventKey}@{i}"])
                            {
                                var hexValue = new StringBuilder();
                                foreach (var b in Encoding.ASCII.GetBytes(eventRecord.Properties[i].Value?.ToString() ?? string.Empty))
                                    hexValue.Append($"{b:X2}");

                                message = message.Replace($"%{i + 1}", hexValue.ToString());
                            }
                            else
                            {
                                message = message.Replace($"%{i + 1}", $"0x{eventRecord.Properties[i].Value:x}");
                            }
                }
                else
                {
                    message = eventRecord.Properties!.Aggregate(message, (current, property) => current + (property.Value?.ToString() + "\r\n"));
                }

                agentEvent.Add("message", message);
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Add blocks while the queue is at capacity, so a slow worker holds back the caller that
        /// feeds it.
        /// </summary>
        public void Enqueue(WorkerEvent item)
        {
            _queue.Add(item);
            if (Util.DebugEnabled()) _logger.Debug($"Event received by worker {WorkerId}");
        }

        /// <summary>
        /// Writes the whole buffer as one file named by worker ID and start time in milliseconds,
        /// UTF-8 encoded and then Snappy-compressed. The cache directory must already exist. The
        /// buffer is cleared only after the file is written, so on failure the events stay and go
        /// out with the next flush.
        /// </summary>
        private void Write()
        {
            try
            {
                var start = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                _logger.Debug("writing cache...");

                var cacheFileName = $"{Util.CurrentDir}{Path.DirectorySeparatorChar}cache{Path.DirectorySeparatorChar}log-{WorkerId}-{start}.cache";

                var rawBytes = Encoding.UTF8.GetBytes(_cacheBuffer.ToString());
                _logger.Debug($"cache size: {rawBytes.Length} bytes");

                rawBytes = SnappyCodec.Compress(rawBytes);
                _logger.Debug($"compressed cache size: {rawBytes.Length} bytes");

                File.WriteAllBytes(cacheFileName, rawBytes);
                _cacheBuffer.Clear();


                // Reuses start to hold the elapsed milliseconds.
                start = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond - start;
                _logger.Debug($"worker {WorkerId} took {start} ms to write cache file {cacheFileName}...");
            }
            catch (Exception e)
            {
                _logger.Error(e);
                _logger.Warn("error " + e.Message + " occurred while writing the cache file...");
            }
        }


        /// <summary>
        /// A queue item is either an event to process or a control signal. Start checks Shutdown
        /// first, then FlushCache, and treats anything else as an event.
        /// </summary>
        public record WorkerEvent
        {
            /// <summary>
            /// Null for control items. Disposing a null record through Start's using declaration
            /// does nothing.
            /// </summary>
            internal readonly EventRecord? Event;
            internal readonly bool FlushCache;
            internal readonly bool Shutdown;

            public WorkerEvent(EventRecord? @event, bool flushCache, bool shutdown)
            {
                Event = @event;
                Shutdown = shutdown;
                FlushCache = flushCache;
            }
        }
    }
}
