/*
 * Maps a parsed broadcast to a known product by finding a six-digit product code in its fields or
 * raw text. Packets without JSON data can also match through legacy name strings. Products holds
 * the code table, and LegacyAliases maps older display strings to codes in that table. Identify
 * returns null when nothing matches.
 */
using System.Text.RegularExpressions;

namespace Zenronor.Devices.Discovery;

public static class ProductCatalog
{
    /// <summary>
    /// Several codes share a name, so the code, not the name, identifies a product; HasWeb becomes
    /// DiscoveredDevice.HasWebInterface.
    /// </summary>
    private static readonly Dictionary<string, (string Name, bool HasWeb)> Products = new Dictionary<string, (string, bool)>(StringComparer.Ordinal)
    {
        ["100140"] = ("Com Module RS232", false),
        ["100141"] = ("Com Module RS485", false),
        ["100414"] = ("Subsea LED Light Spot", true),
        ["100489"] = ("PWM 6 CH", true),
        ["100713"] = ("Com Module Ethernet RJ45", false),
        ["100812"] = ("Subsea Pressure Sensor", false),
        ["100963"] = ("Subsea Display", true),
        ["101614"] = ("Ethernet Video Encoder", false),
        ["101629"] = ("CS DAQ", false),
        ["101686"] = ("Remote IO 0406", true),
        ["101830"] = ("CP System Interface Unit", false),
        ["104975"] = ("Ethernet Switch 4-port Mini", false),
        ["105128"] = ("Ethernet Switch 8-port (Legacy)", true),
        ["105879"] = ("Subsea Converter 4-20mA & 2xDig-In to RS232/485", false),
        ["106129"] = ("Serial Server (Moxa)", true),
        ["106601"] = ("Subsea Motion Sensor", true),
        ["109504"] = ("Motor Monitoring Ethernet & RS485", true),
        ["110191"] = ("Subsea Temperature Transmitter 4-20mA", false),
        ["113885"] = ("Power Switch", true),
        ["114554"] = ("Remote IO 1810", true),
        ["115329"] = ("Aleutian Camera", true),
        ["117038"] = ("Tonga Camera", true),
        ["117188"] = ("Lumin Camera", true),
        ["117796"] = ("Xenia Controller", true),
        ["117996"] = ("Ethernet Switch 8-port", true),
        ["117997"] = ("Ethernet Switch 8-port with SFP", true),
        ["117998"] = ("Ethernet Switch 8-port with dual SFP", true),
        ["118093"] = ("Trigger Ethernet", true),
        ["118597"] = ("Calypso Camera", true),
        ["118601"] = ("Subsea Pressure Sensor", false),
        ["118602"] = ("Subsea Pressure Sensor", false),
        ["118603"] = ("Subsea Pressure Sensor", false),
        ["118604"] = ("Subsea Pressure Sensor", false),
        ["119118"] = ("Subsea Pressure Sensor", false),
        ["119783"] = ("PT100 Converter to 4-20mA 2ch", false),
        ["120014"] = ("Servo Controller Atlas Manipulator v2", true),
        ["120262"] = ("Subsea Pressure Sensor", false),
        ["121176"] = ("Pulse Transceiver", true),
        ["121273"] = ("Sensor IO", true),
        ["121508"] = ("Subsea Pressure Sensor RS232 (PCB)", false),
        ["121509"] = ("Subsea Pressure Sensor 4-20mA", false),
        ["121575"] = ("Subsea Pressure Sensor RS232 (PCB) MP", false),
        ["121701"] = ("Serial Server", true),
        ["122587"] = ("Subsea Temperature Transmitter RS232", false)
    };

    /// <summary>
    /// Matched case-insensitively as substrings of the raw text. Each alias must point to a key of
    /// Products, or the indexer in CreateMatch would throw.
    /// </summary>
    private static readonly Dictionary<string, string> LegacyAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["<Zenronor Motor PCB>"] = "109504",
        ["<gartaLia Motor PCB>"] = "109504",
        ["<Zenronor Ethernet Switch>"] = "105128",
        ["<gartaLia Ethernet Switch>"] = "105128",
        ["<Zenronor Subsea Motion Sensor>"] = "106601",
        ["<gartaLia Subsea Motion Sensor>"] = "106601",
        ["<Zenronor Serial Server>"] = "106129",
        ["<gartaLia Serial Server>"] = "106129"
    };

    public static ProductMatch Identify(ParsedBroadcast packet)
    {
        string code;
        // Any parsed JSON property means the packet is judged only on its fields. Raw text and
        // aliases are not consulted, so a JSON packet without a known code returns null.
        if (packet.Data.Count > 0)
        {
            // Search order is assembly serial, then serial, then every Data value in property
            // order. The first known code wins, so a code in assemblySerial beats one in serial.
            string[] candidates = new[] { packet.AssemblySerial, packet.Serial }.Concat(packet.Data.Values).ToArray();
            foreach (string candidate in candidates)
            {
                if (candidate != null)
                {
                    code = FindCode(candidate);
                    if (code != null)
                    {
                        return CreateMatch(code);
                    }
                }
            }
            return null;
        }
        code = FindCode(packet.RawText);
        if (code != null)
        {
            return CreateMatch(code);
        }
        // Reached only for packets with no Data entries, such as plain text, an empty object or a
        // non-object root, when no known code appears in the raw text.
        foreach ((string aliasText, string aliasCode) in LegacyAliases)
        {
            if (packet.RawText.Contains(aliasText, StringComparison.OrdinalIgnoreCase))
            {
                return CreateMatch(aliasCode);
            }
        }
        return null;
    }

    private static string FindCode(string text)
    {
        // The lookarounds require exactly six digits that are not part of a longer number: "SN
        // 1001401" gives no match, while "PN 100140-A" yields 100140. Six-digit numbers not in
        // Products are skipped and the scan continues.
        foreach (Match match in Regex.Matches(text, "(?<!\\d)\\d{6}(?!\\d)"))
        {
            if (Products.ContainsKey(match.Value))
            {
                return match.Value;
            }
        }
        return null;
    }

    /// <summary>
    /// Callers pass only codes taken from Products keys or alias values, so the indexer lookup
    /// finds an entry.
    /// </summary>
    private static ProductMatch CreateMatch(string code)
    {
        (string name, bool hasWeb) = Products[code];
        return new ProductMatch(code, name, hasWeb);
    }
}
