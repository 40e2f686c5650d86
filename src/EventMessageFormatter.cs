using System;
using System.Collections.Generic;
using System.Text;

namespace Zenrerix.EventLog.Agent
{
    public static class EventMessageFormatter
    {
        private static readonly string[] LineSeparators = { "\r\n", "\r", "\n" };

        /// <summary>
        /// Split a rendered event message (which uses CRLF line breaks)
        /// into a summary (first non-blank line) and a cleaned-up description
        /// (paragraph detection, wrap-joining, truncated to 1000 chars with an ellipsis).
        /// </summary>
        public static (string Summary, string Description) Format(string message)
        {
            if (string.IsNullOrEmpty(message))
                return (string.Empty, string.Empty);

            // All three line-ending styles are split. "\r\n" is listed first so it is matched
            // before a lone "\r", which avoids creating spurious blank lines.
            var lines = message.Split(LineSeparators, StringSplitOptions.None);
            return (ExtractSummary(lines), ExtractDescription(lines));
        }

        /// <summary>
        /// First non-blank line, preserved verbatim (not wrap-joined).
        /// </summary>
        private static string ExtractSummary(string[] lines)
        {
            foreach (var l in lines)
            {
                var t = l.Trim();
                if (!string.IsNullOrEmpty(t)) return t;
            }
            return string.Empty;
        }

        /// <summary>
        /// Walk the lines after the first non-blank one (the summary), wrap-joining
        /// continuation lines and ending the current paragraph on:
        ///  - blank lines (paragraph separator)
        ///  - structured lines, which are left out: lines containing a tab,
        ///    lines starting with two+ spaces, and lines ending in ':'
        /// </summary>
        private static string ExtractDescription(string[] lines)
        {
            var paragraphs = new List<string>();
            var current = new StringBuilder();
            var inBody = false;

            foreach (var raw in lines)
            {
                var t = raw.Trim();
                if (string.IsNullOrEmpty(t)) { FlushParagraph(paragraphs, current); continue; }
                // Skips the first non-blank line, because it is already the summary.
                if (!inBody) { inBody = true; continue; }

                // Structured lines are dropped entirely, not just treated as breaks, so
                // label/value tables do not end up in the description.
                if (IsStructuredLine(raw)) { FlushParagraph(paragraphs, current); continue; }

                if (current.Length > 0) current.Append(' ');
                current.Append(t);
            }
            FlushParagraph(paragraphs, current);

            var joined = string.Join("\n", paragraphs);
            // The cut keeps at most 1000 characters plus "...". When character 999 is a high
            // surrogate, the cut is at 999 so no half pair is left.
            if (joined.Length <= 1000) return joined;
            return joined[..TruncationLength(joined)] + "...";
        }

        // Don't split a UTF-16 surrogate pair across the cut-off.
        private static int TruncationLength(string text) =>
            char.IsHighSurrogate(text[999]) ? 999 : 1000;

        private static bool IsStructuredLine(string raw) =>
            raw.Contains('\t')
            || raw.StartsWith("  ", StringComparison.Ordinal)
            || raw.TrimEnd().EndsWith(":", StringComparison.Ordinal);

        private static void FlushParagraph(ICollection<string> paragraphs, StringBuilder current)
        {
            if (current.Length == 0) return;
            paragraphs.Add(current.ToString());
            current.Clear();
        }
    }
}
