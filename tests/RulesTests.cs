/*
 * Checks, without running the agent, the pure pieces both envelopes rely on. These are the XPath
 * filter built from levels and IDs, the conversion of event XML to nested dictionaries, the
 * mapping of raw System values to names, the resolution of %% parameter codes through normalized
 * hex keys, and the splitting of a message into a summary and a description.
 */
using Xunit;

namespace Zenrerix.EventLog.Agent.Tests;

/// <summary>
/// The rules of the query, conversion and message code that both envelopes rest on.
/// </summary>
public class RulesTests
{
    [Theory]
    [InlineData(new[] { 3, 2 }, new[] { 4625 }, "*[System[(Level=2 or Level=3) and (EventID=4625)]]")]
    [InlineData(new[] { 0, 1, 2, 3, 4, 5 }, new[] { 2, 1 }, "*[System[(EventID=1 or EventID=2)]]")]
    [InlineData(new int[0], new int[0], null)]
    public void QueryBuilder_LeavesOutWhatDoesNotNarrow(int[] levels, int[] ids, string? expected)
    {
        Assert.Equal(expected, EventLogQueryBuilder.BuildSystemXPath(levels, ids));
    }

    /// <summary>
    /// The keys are normalized hex: 1833 is 0x729 and 2313 is 0x909.
    /// </summary>
    private static readonly Dictionary<string, string> Parameters = new() { { "0x729", "Impersonation" }, { "0x909", "Unknown user name or bad password." } };

    private const string Xml = """
        <Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System><Provider Name='Demo'/><EventID Qualifiers='16384'>7036</EventID>
        <Level>0</Level><Task>7</Task><Opcode>12</Opcode><Keywords>0x8010000000000000</Keywords></System>
        <EventData><Data Name='Level'>%%1833</Data><Data Name='Reason'>%%9999</Data><Data Name='Status'>0xc000006d</Data><Data Name='Tag'>a</Data><Data Name='Tag'>b</Data>
        <Data>x</Data><Data Name=''>y</Data><Binary>0A FF</Binary></EventData></Event>
        """;

    [Fact]
    public void RootToObject_FoldsDataByName_AndResolvesWholeParameterCodes()
    {
        var converted = EventMessageConverter.RootToObject(Xml, Parameters);

        var ev = (Dictionary<string, object>)converted["Event"];
        var system = (Dictionary<string, object>)ev["System"];
        Assert.Equal("Demo", ((Dictionary<string, object>)system["Provider"])["Name"]);
        // An element with attributes becomes a dictionary that keeps its content under "text".
        Assert.Equal(new Dictionary<string, object> { { "Qualifiers", "16384" }, { "text", "7036" } }, system["EventID"]);
        var eventData = (Dictionary<string, object>)ev["EventData"];
        var data = (Dictionary<string, object>)eventData["Data"];
        Assert.Equal("Impersonation", data["Level"]);
        Assert.Equal("%%9999", data["Reason"]);
        // Off Windows StatusResolver has no ntdll and hands the code back.
        Assert.Equal("0xc000006d", data["Status"]);
        // Repeated Data names fold into a list in document order.
        Assert.Equal(new List<object> { "a", "b" }, data["Tag"]);
        // An unnamed Data gets the key _0, and one with an empty name gets _empty_name.
        Assert.Equal("x", data["_0"]);
        Assert.Equal("y", data["_empty_name"]);
        // Binary becomes lowercase hex with the space removed.
        Assert.Equal("0aff", eventData["Binary"]);

        Assert.Empty(EventMessageConverter.RootToObject("  "));
        Assert.ThrowsAny<System.Xml.XmlException>(() => EventMessageConverter.RootToObject("<Event>"));
    }

    [Fact]
    public void ApplyResolutions_PrefersTheProvidersNames_AndLeavesUnknownValuesRaw()
    {
        var converted = EventMessageConverter.RootToObject(Xml);
        var levels = new Dictionary<byte, string> { { 0, "Informational" } };
        var tasks = new Dictionary<string, string> { { "Demo@7", "Logon" } };
        // 0x8010000000000000 read as a signed long is -9218868437227405312.
        var keywords = new Dictionary<long, string> { { -9218868437227405312L, "Audit Failure" } };

        // The provider's opcode and task names are keyed as provider@value, here Demo@12.
        EventMessageConverter.ApplyResolutions(converted, new Dictionary<string, string> { { "Demo@12", "Verify" } }, levels, tasks, keywords);
        var system = (Dictionary<string, object>)((Dictionary<string, object>)converted["Event"])["System"];
        Assert.Equal(("Verify", "Informational", "Logon", "Audit Failure"), (system["Opcode"], system["Level"], system["Task"], system["Keywords"]));

        // Without the provider's names: a standard opcode name, else the raw values.
        foreach (var (opcode, expected) in new[] { ("1", "Start"), ("12", "12") })
        {
            // Opcode 1 has the standard name Start, but 12 has none. Task 7 and keywords 17 have
            // no entry, so they stay raw.
            var raw = EventMessageConverter.RootToObject(Xml.Replace("<Opcode>12", "<Opcode>" + opcode).Replace("0x8010000000000000", "17"));
            EventMessageConverter.ApplyResolutions(raw, new Dictionary<string, string>(), levels, new Dictionary<string, string>(), keywords);
            system = (Dictionary<string, object>)((Dictionary<string, object>)raw["Event"])["System"];
            Assert.Equal((expected, "7", "17"), (system["Opcode"], system["Task"], system["Keywords"]));
        }
    }

    [Fact]
    public void ParameterCodes_ResolveByTheHexOfTheirNumber_AndUnknownOnesStay()
    {
        // Leading zeros are dropped and the case is lowered. The 0x prefix is optional, and values
        // wider than 32 bits or not hex give null.
        Assert.Equal("0x729", EventMessageConverter.Normalize("0x0729"));
        Assert.Equal("0xffffffff", EventMessageConverter.Normalize("FFFFFFFF"));
        Assert.Null(EventMessageConverter.Normalize("0x1FFFFFFFF"));
        Assert.Null(EventMessageConverter.Normalize("7gg"));

        // %%1833 and %%2313 resolve via 0x729 and 0x909, while the unknown %%9999 stays in place.
        Assert.Equal("Level: Impersonation%%9999Unknown user name or bad password.", EventMessageConverter.ResolveParameterCodes("Level: %%1833%%9999%%2313", Parameters));
        // A code with text after it is left as it is.
        Assert.Equal("%%1833 more", EventMessageConverter.ResolveParameterCodes("%%1833 more", Parameters));
        Assert.Equal("%%1833", EventMessageConverter.ResolveParameterCodes("%%1833", null));
    }

    [Fact]
    public void Formatter_TakesTheFirstLineAsSummary_AndJoinsThePlainParagraphs()
    {
        // The summary is the first non-blank line, trimmed. The Subject block and indented lines
        // are left out, a lone \r within a paragraph becomes a space, and paragraphs are joined
        // with \n.
        var (summary, description) = EventMessageFormatter.Format("\r\n  An account failed to log on.\r\n\r\nSubject:\r\n\tSecurity ID:\t\tS-1-0-0\r\n  Indented\nThis event is generated\rwhen a logon request fails.\r\n\r\nSecond paragraph.");

        Assert.Equal("An account failed to log on.", summary);
        Assert.Equal("This event is generated when a logon request fails.\nSecond paragraph.", description);
        Assert.Equal(("", ""), EventMessageFormatter.Format(""));

        var (_, cut) = EventMessageFormatter.Format("Summary\n" + new string('a', 1200));
        // A description longer than 1000 characters is cut to 1000 and gets "...".
        Assert.Equal(new string('a', 1000) + "...", cut);
        (_, cut) = EventMessageFormatter.Format("Summary\n" + new string('a', 999) + "😀" + "b");
        // The emoji fills positions 1000-1001, so a cut at 1000 would split it; the cut falls back
        // to 999.
        Assert.Equal(new string('a', 999) + "...", cut);
    }
}
