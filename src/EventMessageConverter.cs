using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Zenrerix.EventLog.Agent
{
    /// <summary>
    /// Converts an event record's XML payload into a nested
    /// <see cref="Dictionary{TKey,TValue}"/>: root element name -> { System: {...}, EventData: {...}, UserData: {...} }
    /// with attributes flattened, repeated elements collapsed into lists, Data elements folded by
    /// their Name attribute, and <c>%%nnnnn</c> parameter codes substituted with publisher-specific
    /// strings where the provider map supplies them.
    /// </summary>
    public static class EventMessageConverter
    {
        /// <summary>
        /// Opcode numbers that every provider shares, used only when the provider map has no
        /// provider-specific name. Values not listed here stay numeric.
        /// </summary>
        private static readonly Dictionary<int, string> StandardOpcodes = new()
        {
            { 0, "Info" },
            { 1, "Start" },
            { 2, "Stop" },
            { 3, "DC Start" },
            { 4, "DC Stop" },
            { 5, "Extension" },
            { 6, "Reply" },
            { 7, "Resume" },
            { 8, "Suspend" },
            { 9, "Send" },
            { 240, "Receive" },
        };

        /// <summary>
        /// Wraps the converted root under its own local name, so a normal record comes back as {
        /// "Event": {...} }, the shape that TryGetSystem expects. Malformed XML is not caught here:
        /// XDocument.Parse throws to the caller.
        /// </summary>
        public static Dictionary<string, object> RootToObject(
            string xml,
            IReadOnlyDictionary<string, string>? providerParamMap = null)
        {
            // Blank or whitespace-only input gives an empty dictionary, not an exception, so the
            // later resolution steps simply find no System node.
            if (string.IsNullOrWhiteSpace(xml)) return new Dictionary<string, object>();

            var doc = XDocument.Parse(xml);
            var root = doc.Root;
            if (root == null) return new Dictionary<string, object>();

            var result = new Dictionary<string, object>();
            result[root.Name.LocalName] = ElementToObject(root, providerParamMap);
            return result;
        }

        /// <summary>
        /// Normalise a hex token (with or without a "0x" prefix) to lowercase "0x..." form.
        /// Returns null if the input isn't a parseable hex token.
        /// </summary>
        public static string? Normalize(string raw)
        {
            var stripped = raw.Trim();
            if (stripped.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                stripped = stripped[2..];

            // The parse is into int, so tokens over eight hex digits overflow and give null.
            // Eight-digit values with the top bit set come out negative and print as
            // two's-complement hex, so "0xFFFFFFFF" comes back as "0xffffffff".
            if (!int.TryParse(stripped, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
                return null;

            return $"0x{value:x}";
        }

        /// <summary>
        /// Resolve a decimal %%nnnnn parameter-file code (without the leading %%) against
        /// the given provider map, which is keyed by lowercase "0x..." hex.
        /// Returns null if the input isn't a valid number, the map is null, or
        /// the lookup misses.
        /// </summary>
        public static string? Resolve(string code, IReadOnlyDictionary<string, string>? map)
        {
            if (map == null) return null;
            var stripped = code.Trim();
            // The code is decimal but the map keys are hex, so "12288" is looked up as "0x3000".
            // The map must therefore hold lowercase keys with no leading zeros.
            if (!int.TryParse(stripped, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                return null;
            return map.TryGetValue($"0x{value:x}", out var hit) ? hit : null;
        }

        /// <summary>
        /// Scan an already-converted message string for <c>%%nnnnn</c> parameter
        /// codes and substitute each one from the supplied map. Unmatched codes
        /// remain unchanged. Null map returns the input verbatim.
        /// </summary>
        public static string? ResolveParameterCodes(string? message, IReadOnlyDictionary<string, string>? providerParamMap)
        {
            if (string.IsNullOrEmpty(message)) return message;
            if (!message.Contains("%%", StringComparison.Ordinal)) return message;

            // Splitting on "%%" means each later part starts with the code. The trailing text
            // after the code stays in the same part, so int.TryParse fails on "1833 foo". In that
            // case the marker is put back and the part is kept unchanged.
            var parts = message.Split(new[] { "%%" }, StringSplitOptions.None);
            var sb = new StringBuilder(message.Length);
            sb.Append(parts[0]);
            for (var i = 1; i < parts.Length; i++)
            {
                var code = parts[i];
                var resolved = Resolve(code, providerParamMap);
                sb.Append(resolved ?? ("%%" + code));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Set System.EventRecordID to the caller-supplied record number.
        /// No-op if System or the record number is missing.
        /// </summary>
        public static void ApplyEventRecordId(Dictionary<string, object> converted, long? recordId)
        {
            var system = TryGetSystem(converted);
            if (system == null || recordId == null) return;
            // The provider's EventID stays as converted. The record number is stored as an
            // invariant-culture string to match the other XML-derived values.
            system["EventRecordID"] = recordId.Value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Apply all metadata resolutions in-place: Opcode, Level, Task,
        /// Keywords. Falls back to standard opcodes for well-known values.
        /// </summary>
        public static void ApplyResolutions(
            Dictionary<string, object> converted,
            IReadOnlyDictionary<string, string>? opcodeMap,
            IReadOnlyDictionary<byte, string>? levelMap,
            IReadOnlyDictionary<string, string>? taskMap,
            IReadOnlyDictionary<long, string>? keywordMap)
        {
            // Every resolver works on the Event/System node. Records with a different root, or
            // with no System node, are left untouched.
            var system = TryGetSystem(converted);
            if (system == null) return;

            ResolveOpcode(system, opcodeMap);
            ResolveLevel(system, levelMap);
            ResolveTask(system, taskMap);
            ResolveKeywords(system, keywordMap);
        }

        private static void ResolveOpcode(Dictionary<string, object> system, IReadOnlyDictionary<string, string>? opcodeMap)
        {
            if (!system.TryGetValue("Opcode", out var opReal)) return;
            if (!int.TryParse(opReal?.ToString(), out var opcodeInt)) return;

            string? resolved = null;
            var provider = GetProviderName(system);
            if (!string.IsNullOrEmpty(provider) && opcodeMap != null)
            {
                // Provider opcode keys take the form "ProviderName@number", for example
                // "Microsoft-Windows-Kernel@1". A provider-specific name wins over the standard
                // table.
                opcodeMap.TryGetValue(provider + "@" + opcodeInt, out resolved);
            }
            // Fall back to well-known MS-standard opcodes.
            if (string.IsNullOrEmpty(resolved)) StandardOpcodes.TryGetValue(opcodeInt, out resolved);
            // When neither lookup hits, Opcode keeps its raw numeric string.
            if (!string.IsNullOrEmpty(resolved)) system["Opcode"] = resolved;
        }

        private static void ResolveLevel(Dictionary<string, object> system, IReadOnlyDictionary<byte, string>? levelMap)
        {
            if (levelMap == null || !system.TryGetValue("Level", out var lvlReal)) return;
            // Levels outside 0–255, or values that are not numbers, are left raw.
            if (!byte.TryParse(lvlReal?.ToString(), out var levelByte)) return;
            if (levelMap.TryGetValue(levelByte, out var resolved)) system["Level"] = resolved;
        }

        private static void ResolveTask(Dictionary<string, object> system, IReadOnlyDictionary<string, string>? taskMap)
        {
            if (taskMap == null || !system.TryGetValue("Task", out var taskReal)) return;
            if (!int.TryParse(taskReal?.ToString(), out var taskInt)) return;
            var provider = GetProviderName(system);
            // Task keys need a provider name. Task numbers alone are not unique across providers,
            // so nothing is resolved without one.
            if (string.IsNullOrEmpty(provider)) return;
            if (taskMap.TryGetValue(provider + "@" + taskInt, out var resolved)) system["Task"] = resolved;
        }

        private static void ResolveKeywords(Dictionary<string, object> system, IReadOnlyDictionary<long, string>? keywordMap)
        {
            if (keywordMap == null || !system.TryGetValue("Keywords", out var kwReal)) return;
            var kwStr = kwReal?.ToString() ?? string.Empty;
            if (string.IsNullOrEmpty(kwStr)) return;
            long kwVal;
            if (kwStr.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                // Suffix must parse to UInt64 (not parseable -> skip).
                var suffix = kwStr[2..];
                if (!ulong.TryParse(suffix, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var ukw))
                    return;
                // Keyword masks often use the top bit, for example 0x8000000000000000. The
                // unchecked cast keeps the bit pattern so the value can match a long key. A plain
                // long parse would overflow on it.
                kwVal = unchecked((long)ukw);
            }
            else
            {
                if (!long.TryParse(kwStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out kwVal)) return;
            }
            // The lookup matches the whole mask exactly. Combined flag values that are not in the
            // map stay as hex or decimal text.
            if (keywordMap.TryGetValue(kwVal, out var keywordName)) system["Keywords"] = keywordName;
        }

        private static Dictionary<string, object>? TryGetSystem(Dictionary<string, object> converted)
        {
            // Both levels must be dictionaries. A repeated System element collapses into a List
            // and is treated as missing.
            if (!converted.TryGetValue("Event", out var eventObj)
                || eventObj is not Dictionary<string, object> eventDict)
                return null;
            if (!eventDict.TryGetValue("System", out var sys)
                || sys is not Dictionary<string, object> sysDict)
                return null;
            return sysDict;
        }

        private static string GetProviderName(Dictionary<string, object> system)
        {
            // Provider is a dictionary only when the element carries attributes. A bare Provider
            // element converts to a string and gives no name.
            if (!system.TryGetValue("Provider", out var provObj)
                || provObj is not Dictionary<string, object> provDict
                || !provDict.TryGetValue("Name", out var nameReal))
                return string.Empty;
            return nameReal?.ToString() ?? string.Empty;
        }

        private static object ElementToObject(
            XElement el,
            IReadOnlyDictionary<string, string>? providerParamMap = null)
        {
            // EventData always folds its Data children by Name, even when it also has other
            // children or no children at all. In that last case the result is an empty Data
            // dictionary.
            if (el.Name.LocalName.Equals("EventData", StringComparison.Ordinal))
            {
                return FoldEventData(el, providerParamMap);
            }

            var children = el.Elements().ToList();
            // Elements whose children are all Data, for example under UserData templates, get the
            // same folding. Their own attributes are dropped.
            if (children.Count > 0 && children.All(IsDataElement))
            {
                return FoldDataElements(children, providerParamMap);
            }

            var dict = new Dictionary<string, object>();
            foreach (var attr in el.Attributes())
            {
                if (attr.IsNamespaceDeclaration) continue;
                dict[attr.Name.LocalName] = attr.Value;
            }

            if (children.Count == 0)
            {
                // Leaf element: inline text content.
                var text = el.Value.Trim();
                // A leaf without attributes becomes a plain value, not a dictionary, so consumers
                // must accept both shapes.
                if (dict.Count == 0) return EncodeLeafValue(el, text, providerParamMap);
                if (!string.IsNullOrEmpty(text)) dict["text"] = EncodeLeafValue(el, text, providerParamMap);
                return dict;
            }

            Dictionary<string, object>? bag = null;
            foreach (var child in children)
            {
                bag ??= new Dictionary<string, object>();
                var childObj = ElementToObject(child, providerParamMap);
                var key = child.Name.LocalName;
                // The first duplicate turns the entry into a list. A single occurrence stays a
                // scalar, so the shape depends on the count.
                if (bag.TryGetValue(key, out var existing))
                {
                    if (existing is List<object> lst) lst.Add(childObj);
                    else bag[key] = new List<object> { existing, childObj };
                }
                else
                {
                    bag[key] = childObj;
                }
            }

            if (bag != null)
            {
                // Child keys are copied after the attributes, so a child element named like an
                // attribute replaces the attribute value.
                foreach (var kv in bag) dict[kv.Key] = kv.Value;
            }

            return dict;
        }

        private static Dictionary<string, object> FoldEventData(
            XElement eventDataEl,
            IReadOnlyDictionary<string, string>? providerParamMap)
        {
            var dataElements = new List<XElement>();
            var other = new Dictionary<string, object>();

            foreach (var child in eventDataEl.Elements())
            {
                if (IsDataElement(child))
                {
                    dataElements.Add(child);
                }
                else
                {
                    AddOrAppend(other, child.Name.LocalName, ElementToObject(child, providerParamMap));
                }
            }

            // Data is always present on EventData, even when it is empty. A non-Data child named
            // "Data" is not possible here, because IsDataElement routes every Data child to the
            // fold.
            other["Data"] = FoldDataElements(dataElements, providerParamMap);
            return other;
        }

        private static Dictionary<string, object> FoldDataElements(
            IReadOnlyList<XElement> dataEls,
            IReadOnlyDictionary<string, string>? providerParamMap)
        {
            var result = new Dictionary<string, object>();
            var anonIndex = 0;

            foreach (var d in dataEls)
            {
                var name = GetAttributeValue(d, "Name");
                // Unnamed Data get positional keys "_0", "_1", and so on. A lone unnamed one gets
                // "_value". An empty Name attribute becomes "_empty_name". Duplicate names are
                // gathered into a list by AddOrAppend.
                var key = name == null
                    ? (dataEls.Count == 1 ? "_value" : $"_{anonIndex++}")
                    : (name.Length == 0 ? "_empty_name" : name);
                AddOrAppend(result, key, ResolveDataValue(d, name, providerParamMap));
            }

            return result;
        }

        /// <summary>
        /// Resolve a Data element's value to a property-ready form.
        ///   - Status/SubStatus with hex prefix → NTSTATUS human label
        ///   - Everything else → Binary gets hex-encoded, others pass through,
        ///     %%nnnnn codes get resolved via the parameter map.
        /// </summary>
        private static object ResolveDataValue(
            XElement dataEl,
            string? nameAttr,
            IReadOnlyDictionary<string, string>? providerParamMap)
        {
            // A Text attribute, when present and non-empty, takes priority over the element
            // content.
            var text = GetAttributeValue(dataEl, "Text") ?? string.Empty;
            if (string.IsNullOrEmpty(text)) text = dataEl.Value.Trim();

            if (nameAttr != null
                && (nameAttr.Equals("Status", StringComparison.OrdinalIgnoreCase)
                    || nameAttr.Equals("SubStatus", StringComparison.OrdinalIgnoreCase))
                && text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                // When the status text cannot be resolved, the original hex string is kept.
                return StatusResolver.Resolve(text) ?? text;
            }

            return EncodeLeafValue(dataEl, text, providerParamMap);
        }

        private static void AddOrAppend(Dictionary<string, object> target, string key, object value)
        {
            if (!target.TryGetValue(key, out var existing))
            {
                target[key] = value;
                return;
            }

            if (existing is List<object> lst)
            {
                lst.Add(value);
            }
            else
            {
                target[key] = new List<object> { existing, value };
            }
        }

        private static bool IsDataElement(XElement el) =>
            el.Name.LocalName.Equals("Data", StringComparison.Ordinal);

        private static string? GetAttributeValue(XElement el, string name)
        {
            foreach (var a in el.Attributes())
            {
                if (a.Name.LocalName.Equals(name, StringComparison.Ordinal))
                    return a.Value;
            }
            return null;
        }

        /// <summary>
        /// Encode a leaf value for the wire.
        ///   - Binary elements get lowercase hex.
        ///   - Anything starting with %% is run through the parameter-file map.
        ///   - Everything else passes through unchanged.
        /// </summary>
        private static object EncodeLeafValue(
            XElement leafEl,
            string text,
            IReadOnlyDictionary<string, string>? providerParamMap = null)
        {
            if (leafEl.Name.LocalName.Equals("Binary", StringComparison.OrdinalIgnoreCase))
                return ToHexLower(text);
            if (!text.StartsWith("%%", StringComparison.Ordinal))
                return text;
            // Only whole-value codes are resolved here, for example "%%1833". Embedded codes are
            // handled by ResolveParameterCodes.
            var resolved = Resolve(text[2..], providerParamMap);
            return resolved ?? text;
        }

        /// <summary>
        /// Lowercase-hex a Binary element's text. Accepts either a bare hex
        /// blob ("5C0031...") or an already-prefixed one ("0x5C0031...");
        /// the prefix and any whitespace are dropped.
        /// </summary>
        private static string ToHexLower(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var stripped = text.Trim();
            if (stripped.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                stripped = stripped[2..];
            var sb = new StringBuilder(stripped.Length);
            foreach (var c in stripped)
            {
                if (char.IsWhiteSpace(c)) continue;
                // Characters that are not hex digits are passed through unchanged, not rejected,
                // so malformed blobs survive as they are.
                sb.Append(char.IsAsciiHexDigit(c) ? char.ToLowerInvariant(c) : c);
            }
            return sb.ToString();
        }
    }
}
