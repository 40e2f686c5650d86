using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace Zenrerix.EventLog.Agent
{
    /// <summary>
    /// Resolves hex NTSTATUS codes into human-readable messages via FormatMessage(FROM_SYSTEM | FROM_HMODULE,
    /// ntdll.dll, code, en-US). Used at conversion time to enrich Status/SubStatus elements in
    /// Event XML; falls through to the original hex string on any failure.
    /// </summary>
    public static class StatusResolver
    {
        // Static initialization cannot throw past this point; cache lookups are concurrency-safe.
        private static readonly Logger Logger = new("NtStatus Resolver");
        /// <summary>
        /// ntdll.dll is loaded once, as a data file, for message lookup only. A zero handle turns
        /// every Resolve call into a passthrough.
        /// </summary>
        private static readonly IntPtr NtdllHandle = TryLoadNtdll();
        private static readonly ConcurrentDictionary<uint, string?> Cache = new();

        private static IntPtr TryLoadNtdll()
        {
            try
            {
                return LoadLibraryEx("ntdll.dll", IntPtr.Zero, 0x00000002); // LOAD_LIBRARY_AS_DATAFILE
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Resolve a hex NTSTATUS code (with 0x prefix) into a human-readable
        /// system message. Returns the original string on any failure.
        /// </summary>
        public static string? Resolve(string hexCode)
        {
            // Without a usable handle, the input is returned as it is, including null or empty
            // strings.
            if (string.IsNullOrEmpty(hexCode) || NtdllHandle == IntPtr.Zero) return hexCode;

            var trimmed = hexCode.Trim();
            if (!trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return hexCode;

            if (!uint.TryParse(trimmed[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code))
                return hexCode;

            // Only successful lookups are cached. Codes that fail are retried through
            // FormatMessage on every call.
            if (Cache.TryGetValue(code, out var cached)) return cached;

            try
            {
                // The 1024-character capacity is passed as nSize. Messages longer than that make
                // FormatMessage fail, and the hex string is returned instead.
                var buffer = new StringBuilder(1024);
                var chars = FormatMessage(
                    0x1000 | 0x0800 | 0x0200, // FROM_SYSTEM | FROM_HMODULE | IGNORE_INSERTS
                    NtdllHandle,
                    code,
                    dwLanguageId: 0x0409, // en-US
                    lpBuffer: buffer,
                    nSize: (uint)buffer.Capacity,
                    IntPtr.Zero);

                if (chars > 0)
                {
                    var message = buffer.ToString().Trim();
                    Cache.TryAdd(code, message);
                    return message;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return hexCode;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, uint dwFlags);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint FormatMessage(
            uint dwFlags,
            IntPtr lpSource,
            uint dwMessageId,
            uint dwLanguageId,
            StringBuilder lpBuffer,
            uint nSize,
            IntPtr arguments);
    }
}
