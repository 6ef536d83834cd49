/*
 * Turns a raw discovery datagram into a ParsedBroadcast. If the UTF-8 text looks like a JSON
 * object, each top-level property is flattened to a string in Data, and serial, assemblySerial, ip
 * and subnet are picked out. Only usable IPv4 unicast ip values are kept, each with a prefix
 * length taken from its subnet mask. Non-JSON or unparsable text still yields a result with the
 * raw text and empty fields, so ProductCatalog.Identify can fall back to scanning RawText.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Zenronor.Devices.Discovery;

public sealed class BroadcastPacketParser
{
    private static readonly JsonDocumentOptions JsonOptions = new JsonDocumentOptions
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip
    };

    public ParsedBroadcast Parse(ReadOnlySpan<byte> packet, IPAddress sourceAddress, DateTimeOffset receivedAt)
    {
        string rawText = Encoding.UTF8.GetString(packet);
        // Trims whitespace, then trailing NUL padding, then whitespace again, so a zero-padded
        // buffer still starts and ends on the JSON braces.
        string trimmed = rawText.Trim().TrimEnd('\0').Trim();
        Dictionary<string, string> data = new Dictionary<string, string>(StringComparer.Ordinal);
        string serial = null;
        string assemblySerial = null;
        IReadOnlyList<(IPAddress Address, int PrefixLength)> advertisedAddresses = Array.Empty<(IPAddress, int)>();
        if (trimmed.StartsWith('{'))
        {
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(trimmed, JsonOptions))
                {
                    if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    {
                        // A JSON array or scalar at the root yields a result with no data, serial
                        // or addresses.
                        return new ParsedBroadcast(sourceAddress, receivedAt, rawText, advertisedAddresses, serial, assemblySerial, data);
                    }
                    JsonElement? ipElement = null;
                    JsonElement? subnetElement = null;
                    foreach (JsonProperty item in doc.RootElement.EnumerateObject())
                    {
                        string value = FormatValue(item.Value);
                        // A repeated property name overwrites the earlier value, both here and for
                        // the picked-out fields, so the last occurrence wins.
                        data[item.Name] = value;
                        if (item.NameEquals("serial"))
                        {
                            serial = ReadString(item.Value);
                        }
                        else if (item.NameEquals("assemblySerial"))
                        {
                            assemblySerial = ReadString(item.Value);
                        }
                        else if (item.NameEquals("ip"))
                        {
                            ipElement = item.Value;
                        }
                        else if (item.NameEquals("subnet"))
                        {
                            subnetElement = item.Value;
                        }
                    }
                    if (ipElement.HasValue)
                    {
                        string[] values = ReadStrings(ipElement.Value);
                        string[] subnets = subnetElement.HasValue ? ReadStrings(subnetElement.Value) : Array.Empty<string>();
                        List<(IPAddress, int)> addresses = new List<(IPAddress, int)>();
                        for (int i = 0; i < values.Length; i++)
                        {
                            if (IPAddress.TryParse(values[i], out IPAddress address) && IsUsableDeviceAddress(address))
                            {
                                int prefix = ReadPrefixLength(subnets.Length == 1 ? subnets[0] : i < subnets.Length ? subnets[i] : null) ?? 24;
                                addresses.Add((address, prefix));
                            }
                        }
                        advertisedAddresses = addresses;
                    }
                }
            }
            catch (JsonException)
            {
            }
        }
        return new ParsedBroadcast(sourceAddress, receivedAt, rawText, advertisedAddresses, serial, assemblySerial, data);
    }

    private static string[] ReadStrings(JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Array:
                // Non-string array items become null, which IPAddress.TryParse rejects, so
                // positions stay aligned with the subnet array.
                return value.EnumerateArray().Select(item => item.ValueKind == JsonValueKind.String ? item.GetString() : null).ToArray();
            case JsonValueKind.String:
                return new[] { value.GetString() };
            default:
                return Array.Empty<string>();
        }
    }

    private static int? ReadPrefixLength(string subnet)
    {
        if (!IPAddress.TryParse(subnet, out IPAddress mask) || mask.AddressFamily != AddressFamily.InterNetwork)
        {
            return null;
        }
        string bits = Convert.ToString(BitConverter.ToUInt32(Enumerable.Reverse(mask.GetAddressBytes()).ToArray()), 2).PadLeft(32, '0');
        int firstZero = bits.IndexOf('0');
        if (firstZero < 0)
        {
            return 32;
        }
        if (bits.AsSpan(firstZero).Contains('1'))
        {
            return null;
        }
        return firstZero;
    }

    private static bool IsUsableDeviceAddress(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }
        byte[] addressBytes = address.GetAddressBytes();
        if (!address.Equals(IPAddress.Any) && !address.Equals(IPAddress.Broadcast) && addressBytes[0] != 127)
        {
            return addressBytes[0] < 224 || addressBytes[0] > 239;
        }
        return false;
    }

    private static string ReadString(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return value.GetString();
    }

    private static string FormatValue(JsonElement value)
    {
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Array => string.Join(", ", value.EnumerateArray().Select(FormatValue)),
            JsonValueKind.Null => string.Empty,
            _ => value.GetRawText(),
        };
    }
}
