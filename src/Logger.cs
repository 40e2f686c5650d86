/*
 * Appends timestamped, level-tagged lines to a per-day log file in a "logs" folder under
 * Util.CurrentDir, creating that folder whenever it is missing. Each write builds the file name
 * from the current local date put in place of "$$$", so output moves to a new file when the local
 * date changes. One static lock serializes appends from every instance and from the static Event
 * method, which writes bare values to a separate per-day event file. Debug and Event write only
 * when Util.DebugEnabled() returns true. Every exception inside a logging call is caught and
 * dropped, so a logging failure never reaches the caller.
 */
using System;
using System.IO;

namespace Zenrerix.EventLog.Agent
{
    public class Logger
    {
        /// <summary>
        /// Shown in brackets after the level tag, so lines from different components sharing one
        /// file can be told apart.
        /// </summary>
        private readonly string _component;
        /// <summary>
        /// Static so that all Logger instances, whatever their component, take the same lock;
        /// appends to the same daily file are then made one at a time.
        /// </summary>
        private static readonly object Lock = new();

        public Logger(string component)
        {
            _component = component;
        }


        /// <summary>
        /// Writes the exception message on the tagged line and the stack trace on the next; an
        /// exception that was never thrown has a null StackTrace, which interpolates as an empty
        /// line.
        /// </summary>
        public void Error(Exception ex)
        {
            try
            {
                var logDir = Path.Combine(Util.CurrentDir, "logs");
                if (!Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }

                // "$$$" is replaced only after Path.Combine, and only the file name contains it.
                logDir = Path.Combine(logDir, "$$$-Zenrerix EventLog Agent.log");

                var now = DateTime.Now;
                // "MMMM" is the full month name in the current culture, so file names differ
                // between machines with different culture settings.
                var today = now.ToString("dd-MMMM-yyyy");
                logDir = logDir.Replace("$$$", today);
                // "hh" is a 12-hour clock, so the "tt" AM/PM designator is what tells morning from
                // evening entries.
                var time = now.ToString("hh:mm:ss.fff  tt");
                // Entries always end in CRLF, whatever the platform.
                var message = $"{today} {time} ERROR [{_component}]:{ex.Message}\r\n{ex.StackTrace}\r\n";

                lock (Lock)
                {
                    File.AppendAllText(logDir, message);
                }
            }
            catch (Exception)
            {
                // Ignore file logging errors completely
            }
        }

        public void Info(object value)
        {
            try
            {
                var logDir = Path.Combine(Util.CurrentDir, "logs");
                if (!Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }

                logDir = Path.Combine(logDir, "$$$-Zenrerix EventLog Agent.log");

                var now = DateTime.Now;
                var today = now.ToString("dd-MMMM-yyyy");
                logDir = logDir.Replace("$$$", today);
                var time = now.ToString("hh:mm:ss.fff  tt");
                var message = $"{today} {time} INFO [{_component}]:{value}\r\n";

                lock (Lock)
                {
                    File.AppendAllText(logDir, message);
                }
            }
            catch (Exception)
            {
                // Ignore file logging errors completely
            }
        }

        public void Warn(object value)
        {
            try
            {
                var logDir = Path.Combine(Util.CurrentDir, "logs");
                if (!Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }

                logDir = Path.Combine(logDir, "$$$-Zenrerix EventLog Agent.log");

                var now = DateTime.Now;
                var today = now.ToString("dd-MMMM-yyyy");
                logDir = logDir.Replace("$$$", today);
                var time = now.ToString("hh:mm:ss.fff  tt");
                var message = $"{today} {time} WARN [{_component}]:{value}\r\n";

                lock (Lock)
                {
                    File.AppendAllText(logDir, message);
                }
            }
            catch (Exception)
            {
                // Ignore file logging errors completely
            }
        }

        public void Debug(object value)
        {
            try
            {
                // Checked before any directory or file work, so a disabled debug call touches
                // nothing on disk.
                if (!Util.DebugEnabled()) return;

                var logDir = Path.Combine(Util.CurrentDir, "logs");
                if (!Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }

                logDir = Path.Combine(logDir, "$$$-Zenrerix EventLog Agent.log");

                var now = DateTime.Now;
                var today = now.ToString("dd-MMMM-yyyy");
                logDir = logDir.Replace("$$$", today);
                var time = now.ToString("hh:mm:ss.fff  tt");
                var message = $"{today} {time} DEBUG [{_component}]:{value}\r\n";

                lock (Lock)
                {
                    File.AppendAllText(logDir, message);
                }
            }
            catch (Exception)
            {
                // Ignore file logging errors completely
            }
        }

        /// <summary>
        /// Static, so it needs no component; each value is written as its string form alone, with
        /// no timestamp or level, one per line in the separate event file, and a null value gives
        /// an empty line.
        /// </summary>
        public static void Event(object value)
        {
            try
            {
                if (!Util.DebugEnabled()) return;

                var logDir = Path.Combine(Util.CurrentDir, "logs");
                if (!Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }

                // Uses its own file name pattern, so event output never mixes with the agent log
                // even on the same day.
                logDir = Path.Combine(logDir, "$$$-Event.log");

                var now = DateTime.Now;
                var today = now.ToString("dd-MMMM-yyyy");
                logDir = logDir.Replace("$$$", today); 

                var message = value + "\r\n";

                // Every worker writes here, so the write is taken under Lock like the others.
                lock (Lock)
                {
                    File.AppendAllText(logDir, message);
                }
            }
            catch (Exception)
            {
                // Ignore file logging errors completely
            }
        }

        public void Fatal(object value)
        {
            try
            {
                var logDir = Path.Combine(Util.CurrentDir, "logs");
                if (!Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }

                logDir = Path.Combine(logDir, "$$$-Zenrerix EventLog Agent.log");

                var now = DateTime.Now;
                var today = now.ToString("dd-MMMM-yyyy");
                logDir = logDir.Replace("$$$", today);
                var time = now.ToString("hh:mm:ss.fff  tt");
                var message = $"{today} {time} FATAL [{_component}]:{value}\r\n";

                lock (Lock)
                {
                    File.AppendAllText(logDir, message);
                }
            }
            catch (Exception)
            {
                // Ignore file logging errors completely
            }
        }
    }
}
