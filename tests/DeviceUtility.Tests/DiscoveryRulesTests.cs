/*
 * Tests the broadcast rules: what BroadcastPacketParser extracts from JSON or plain text, how
 * ProductCatalog picks a product code, and which key DeviceRegistry uses for a device. Parse is
 * shared with the other test classes. It stamps the current time and defaults the sender to
 * 192.0.2.50.
 */
using System.Net;
using System.Text;
using Zenronor.Devices;
using Zenronor.Devices.Discovery;

namespace DeviceUtility.Tests;

public class DiscoveryRulesTests
{
    internal static ParsedBroadcast Parse(string text, string source = "192.0.2.50") =>
        new BroadcastPacketParser().Parse(Encoding.UTF8.GetBytes(text), IPAddress.Parse(source), DateTimeOffset.UtcNow);

    [Fact]
    public void ParserReadsJsonFieldsAndPairsAddressesWithSubnetsByPosition()
    {
        ParsedBroadcast packet = Parse("""
            {"serial": "S1", "assemblySerial": 5, "n": [1, "a", null],
             "ip": ["192.0.2.10", "127.0.0.1", "bad", "198.51.100.7", "224.0.0.1"],
             "subnet": ["255.255.255.0", "255.0.0.0", "x", "255.255.0.0"]}
            """);

        Assert.Equal("S1", packet.Serial);
        // A numeric assemblySerial does not count as an assembly serial, although its text stays
        // in Data. Arrays are joined with ", " and null becomes empty.
        Assert.Null(packet.AssemblySerial);
        Assert.Equal("5", packet.Data["assemblySerial"]);
        Assert.Equal("1, a, ", packet.Data["n"]);
        Assert.Equal(
            new[] { (IPAddress.Parse("192.0.2.10"), 24), (IPAddress.Parse("198.51.100.7"), 16) },
            packet.AdvertisedAddresses);
    }

    [Theory]
    [InlineData("Zenronor device 101686 ready")]
    [InlineData("{\"serial\": \"S1\", ")]
    public void ParserKeepsOnlyTheRawTextOfTextThatIsNotJsonOrMalformed(string text)
    {
        ParsedBroadcast packet = Parse(text);

        Assert.Empty(packet.Data);
        Assert.Empty(packet.AdvertisedAddresses);
        Assert.Null(packet.Serial);
        Assert.Equal(text, packet.RawText);
    }

    [Theory]
    [InlineData("{\"assemblySerial\": \"117188-03\", \"serial\": \"100140-01\"}", "117188")]
    [InlineData("{\"model\": \"117188\", \"serial\": \"100140-01\"}", "100140")]
    [InlineData("{\"model\": \"1001402\", \"part\": \"999999 101686\"}", "101686")]
    [InlineData("Zenronor device 101686 ready", "101686")]
    [InlineData("hello <GARTALIA SERIAL SERVER> v2", "106129")]
    [InlineData("{\"name\": \"<Zenronor Serial Server>\"}", null)]
    [InlineData("no code here", null)]
    public void CatalogueIdentifiesTheProduct(string text, string? code)
    {
        Assert.Equal(code, ProductCatalog.Identify(Parse(text))?.Code);
    }

    [Fact]
    public void RegistryKeysBySerialThenAssemblySerialThenSender()
    {
        DeviceRegistry registry = new();
        ParsedBroadcast first = Parse("{\"serial\": \"S1\", \"assemblySerial\": \"117188-03\"}");
        DiscoveredDevice device = registry.GetOrAddDevice(first, ProductCatalog.Identify(first), 3);

        DiscoveredDevice again = registry.GetOrAddDevice(Parse("{\"serial\": \"S1\"}", "192.0.2.99"), null, 4);

        Assert.Same(device, again);
        Assert.Equal("serial:S1", device.Id);
        Assert.Equal("Lumin Camera", device.ProductName);
        Assert.Equal(4, device.InterfaceIndex);
        // A blank serial falls back to the assembly serial, and a packet with neither is keyed by
        // its sender address.
        Assert.Equal("assembly:A7", registry.GetOrAddDevice(Parse("{\"serial\": \" \", \"assemblySerial\": \"A7\"}"), null, 1).Id);
        Assert.Equal("source:192.0.2.50", registry.GetOrAddDevice(Parse("hello"), null, 1).Id);
    }
}
