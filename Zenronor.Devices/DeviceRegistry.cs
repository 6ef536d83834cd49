/*
 * Keeps one DiscoveredDevice per device, keyed by serial, else assembly serial, else packet source
 * address. Later broadcasts with the same key return the same instance and only refresh its
 * interface index, so product and first-seen time come from the first packet.
 */
using Zenronor.Devices.Discovery;

namespace Zenronor.Devices;

public sealed class DeviceRegistry
{
    private readonly Dictionary<string, DiscoveredDevice> _devices = new Dictionary<string, DiscoveredDevice>(StringComparer.Ordinal);

    public DiscoveredDevice GetOrAddDevice(ParsedBroadcast packet, ProductMatch? product, int interfaceIndex)
    {
        string serial = string.IsNullOrWhiteSpace(packet.Serial) ? null : packet.Serial;
        string assemblySerial = string.IsNullOrWhiteSpace(packet.AssemblySerial) ? null : packet.AssemblySerial;
        // The prefixes keep the three key kinds apart, so a serial and an assembly serial with
        // equal text never share an entry.
        string key = serial != null ? "serial:" + serial : assemblySerial != null ? "assembly:" + assemblySerial : $"source:{packet.SourceAddress}";
        if (!_devices.TryGetValue(key, out DiscoveredDevice device))
        {
            device = new DiscoveredDevice(key, serial, product, packet.ReceivedAt, interfaceIndex);
            _devices.Add(key, device);
        }
        device.InterfaceIndex = interfaceIndex;
        return device;
    }
}
