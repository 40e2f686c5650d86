// Stand-in for the Windows Event Log service and for the System.Diagnostics.Eventing.Reader members
// that the agent calls; the service is a Windows host that this machine lacks. It plays the service
// from a folder of plain files: the one named by EVENTLOG_DIR, else "eventlog" under the working
// directory. A log is "<log name>.xml" ('/' written as %4) holding <Event> elements one after another,
// as `wevtutil qe <log> /f:xml` prints them; a provider is "providers/<name>.xml".
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType
    {
        LogName = 1
    }

    public enum StandardEventLevel
    {
        LogAlways = 0,
        Critical = 1,
        Error = 2,
        Warning = 3,
        Informational = 4,
        Verbose = 5
    }

    public class EventLogException : Exception
    {
        public EventLogException(string message) : base(message)
        {
        }
    }

    public class EventLogSession
    {
        public static EventLogSession GlobalSession { get; } = new();
    }

    internal static class EventLogStore
    {
        internal static string Folder => Environment.GetEnvironmentVariable("EVENTLOG_DIR") is { Length: > 0 } dir
            ? dir
            : Path.Combine(Environment.CurrentDirectory, "eventlog");

        internal static string LogFile(string log) => Path.Combine(Folder, log.Replace("/", "%4") + ".xml");

        internal static string ProviderFile(string provider) => Path.Combine(Folder, "providers", provider + ".xml");

        /// <summary>
        /// The events of a log as written, the first being record 1. A half-written last event is
        /// left for the next read.
        /// </summary>
        internal static List<string> ReadEvents(string log)
        {
            var events = new List<string>();
            using var reader = XmlReader.Create(LogFile(log), new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment });
            try
            {
                while (!reader.EOF)
                {
                    if (reader.NodeType == XmlNodeType.Element) events.Add(reader.ReadOuterXml());
                    else reader.Read();
                }
            }
            catch (XmlException)
            {
            }

            return events;
        }

        /// <summary>
        /// The element with its namespaces left aside, so that names and XPath need no prefixes.
        /// </summary>
        internal static XElement Plain(string xml)
        {
            var root = XElement.Parse(xml);
            foreach (var element in root.DescendantsAndSelf())
            {
                element.Attributes().Where(a => a.IsNamespaceDeclaration).Remove();
                element.Name = element.Name.LocalName;
            }

            return root;
        }
    }

    public class EventLogQuery
    {
        /// <summary>
        /// pathType is ignored here. In the real class it decides whether path names a log or a log
        /// file.
        /// </summary>
        public EventLogQuery(string path, PathType pathType, string? query = null)
        {
            Path = path;
            Query = query;
        }

        internal string Path { get; }
        internal string? Query { get; }
    }

    public class EventBookmark
    {
        internal EventBookmark(string bookmarkXml)
        {
            BookmarkXml = bookmarkXml;
        }

        public string BookmarkXml { get; }
    }

    public class EventProperty
    {
        internal EventProperty(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }

    public class EventRecord : IDisposable
    {
        private readonly string _xml;
        private readonly XElement _event;
        private readonly List<string> _data;

        internal EventRecord(string log, long recordId, string xml)
        {
            _xml = xml;
            _event = EventLogStore.Plain(xml);
            _data = _event.Element("EventData")?.Elements("Data").Select(d => d.Value).ToList() ?? new List<string>();
            LogName = log;
            // RecordId is the event's place in the file, counted from 1, not the EventRecordID the
            // real record reports.
            RecordId = recordId;
            Bookmark = new EventBookmark($"<BookmarkList><Bookmark Channel='{log}' RecordId='{recordId}' IsCurrent='true'/></BookmarkList>");
            var system = _event.Element("System");
            Id = int.TryParse(system?.Element("EventID")?.Value, out var id) ? id : 0;
            Version = byte.TryParse(system?.Element("Version")?.Value, out var version) ? version : null;
            Level = byte.TryParse(system?.Element("Level")?.Value, out var level) ? level : null;
            Task = int.TryParse(system?.Element("Task")?.Value, out var task) ? task : null;
            Keywords = Hex(system?.Element("Keywords")?.Value) is { } keywords ? unchecked((long)keywords) : null;
            // TimeCreated is kept in UTC here; the real record converts it to local time.
            TimeCreated = DateTime.TryParse(system?.Element("TimeCreated")?.Attribute("SystemTime")?.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var time)
                ? time
                : null;
            ProviderName = system?.Element("Provider")?.Attribute("Name")?.Value;
            // The real record types each value by the provider's template. Here a 0x-prefixed
            // value becomes a ulong, and every other value stays a string.
            Properties = _data.Select(d => new EventProperty(Hex(d) is { } number ? number : d)).ToList();
        }

        public int Id { get; }
        public long? RecordId { get; }
        public byte? Version { get; }
        public byte? Level { get; }
        public int? Task { get; }
        public long? Keywords { get; }
        public DateTime? TimeCreated { get; }
        public string? ProviderName { get; }
        public string LogName { get; }
        public IList<EventProperty> Properties { get; }
        public EventBookmark Bookmark { get; }

        public string ToXml() => _xml;

        // Files hold no handle to release.
        public void Dispose()
        {
        }

        /// <summary>
        /// The provider's message for this event ID and version, %1..%n filled with the Data values
        /// as written; null where the provider file has none.
        /// </summary>
        public string? FormatDescription()
        {
            if (ProviderName == null || !File.Exists(EventLogStore.ProviderFile(ProviderName))) return null;
            var message = new ProviderMetadata(ProviderName, EventLogSession.GlobalSession, CultureInfo.InvariantCulture).Events
                .FirstOrDefault(e => e.Id == Id && e.Version == Version)?.Description;
            for (var i = _data.Count - 1; i >= 0 && message != null; i--)
            {
                message = message.Replace("%" + (i + 1), _data[i]);
            }

            return message;
        }

        internal bool Matches(string? xpath) => xpath == null || new XDocument(_event).XPathSelectElements(xpath).Any();

        private static ulong? Hex(string? value) =>
            value != null && value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            && ulong.TryParse(value[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var number)
                ? number
                : null;
    }

    public class EventRecordWrittenEventArgs : EventArgs
    {
        internal EventRecordWrittenEventArgs(EventRecord? eventRecord, Exception? eventException)
        {
            EventRecord = eventRecord;
            EventException = eventException;
        }

        public EventRecord? EventRecord { get; }
        public Exception? EventException { get; }
    }

    /// <summary>
    /// Polls its log file while enabled and raises EventRecordWritten for each new event that
    /// matches the query.
    /// </summary>
    public class EventLogWatcher : IDisposable
    {
        private readonly EventLogQuery _query;
        private readonly long? _bookmarkRecordId;
        private readonly bool _readExistingEvents;
        private CancellationTokenSource? _polling;

        public EventLogWatcher(EventLogQuery eventQuery, EventBookmark? bookmark, bool readExistingEvents)
        {
            _query = eventQuery;
            _readExistingEvents = readExistingEvents;
            if (bookmark != null)
            {
                _bookmarkRecordId = long.Parse(XElement.Parse(bookmark.BookmarkXml).Element("Bookmark")!.Attribute("RecordId")!.Value, CultureInfo.InvariantCulture);
            }
        }

        public event EventHandler<EventRecordWrittenEventArgs>? EventRecordWritten;

        public bool Enabled
        {
            get => _polling != null;
            set
            {
                if (value == Enabled) return;
                if (value)
                {
                    _polling = new CancellationTokenSource();
                    var stop = _polling.Token;
                    // The number of records already passed: those up to the bookmark, none when
                    // existing events are read, else all that the log holds now.
                    var passed = _bookmarkRecordId ?? (_readExistingEvents ? 0 : Count());
                    new Thread(() => Poll(passed, stop)) { IsBackground = true }.Start();
                }
                else
                {
                    _polling!.Cancel();
                    _polling = null;
                }
            }
        }

        public void Dispose() => Enabled = false;

        private long? Count()
        {
            try
            {
                return EventLogStore.ReadEvents(_query.Path).Count;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        private void Poll(long? passed, CancellationToken stop)
        {
            // New events are found by rereading the whole file every 500 ms, not pushed by the
            // service as in the real watcher, so a handler may see them up to half a second late.
            do
            {
                List<string> events;
                try
                {
                    events = EventLogStore.ReadEvents(_query.Path);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    EventRecordWritten?.Invoke(this, new EventRecordWrittenEventArgs(null, new EventLogException("The handle is invalid.")));
                    continue;
                }

                // A log that could not be read when enabled is passed over at its first read.
                passed ??= events.Count;
                for (; passed < events.Count && !stop.IsCancellationRequested; passed++)
                {
                    var record = new EventRecord(_query.Path, passed.Value + 1, events[(int)passed.Value]);
                    if (record.Matches(_query.Query))
                    {
                        EventRecordWritten?.Invoke(this, new EventRecordWrittenEventArgs(record, null));
                    }
                }
            } while (!stop.WaitHandle.WaitOne(500));
        }
    }

    public class EventLogConfiguration : IDisposable
    {
        public EventLogConfiguration(string logName)
        {
            if (!File.Exists(EventLogStore.LogFile(logName)))
            {
                throw new EventLogException("The specified channel could not be found.");
            }

            var providers = Path.Combine(EventLogStore.Folder, "providers");
            ProviderNames = Directory.Exists(providers)
                ? Directory.GetFiles(providers, "*.xml").Where(f => XElement.Load(f).Attribute("channel")?.Value == logName).Select(Path.GetFileNameWithoutExtension).ToList()!
                : new List<string>();
        }

        public IEnumerable<string> ProviderNames { get; }

        public void Dispose()
        {
        }
    }

    public class ProviderMetadata : IDisposable
    {
        /// <summary>
        /// session and targetCultureInfo are ignored here; the real class reads the provider
        /// through the session and localizes messages to that culture.
        /// </summary>
        public ProviderMetadata(string providerName, EventLogSession session, CultureInfo targetCultureInfo)
        {
            if (!File.Exists(EventLogStore.ProviderFile(providerName)))
            {
                throw new EventLogException("The system cannot find the file specified.");
            }

            var provider = XElement.Load(EventLogStore.ProviderFile(providerName));
            Name = providerName;
            Events = provider.Elements("event").Select(e => new EventMetadata(e)).ToList();
            Tasks = provider.Elements("task").Select(t => new EventTask((int)t.Attribute("value")!, (string)t.Attribute("name")!)).ToList();
            Opcodes = provider.Elements("opcode").Select(o => new EventOpcode((int)o.Attribute("value")!, (string)o.Attribute("name")!)).ToList();
        }

        public string Name { get; }
        public IEnumerable<EventMetadata> Events { get; }
        public IList<EventTask> Tasks { get; }
        public IList<EventOpcode> Opcodes { get; }

        public void Dispose()
        {
        }
    }

    public class EventMetadata
    {
        internal EventMetadata(XElement e)
        {
            Id = (long)e.Attribute("id")!;
            Version = (byte)((int?)e.Attribute("version") ?? 0);
            Description = (string?)e.Attribute("message");
            Template = e.Element("template")?.ToString(SaveOptions.DisableFormatting);
        }

        public long Id { get; }
        public byte Version { get; }
        public string? Description { get; }
        public string? Template { get; }
    }

    public class EventTask
    {
        internal EventTask(int value, string displayName)
        {
            Value = value;
            DisplayName = displayName;
        }

        public int Value { get; }
        public string DisplayName { get; }
    }

    public class EventOpcode
    {
        internal EventOpcode(int value, string displayName)
        {
            Value = value;
            DisplayName = displayName;
        }

        public int Value { get; }
        public string DisplayName { get; }
    }
}
