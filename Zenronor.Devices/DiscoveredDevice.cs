/*
 * Holds what is known about one device: its registry key, its serial, and the product details
 * copied from the catalog match when it is created. Only the interface index changes afterwards,
 * and the registry sets it.
 */
using Zenronor.Devices.Discovery;

namespace Zenronor.Devices;

public sealed class DiscoveredDevice
{
    private readonly string _productCode;
    private readonly DateTimeOffset _firstSeen;

    public string Id { get; }

    public string Serial { get; }

    public string ProductName { get; }

    public bool HasWebInterface { get; }

    public int InterfaceIndex { get; internal set; }

    internal DiscoveredDevice(string id, string serial, ProductMatch? product, DateTimeOffset receivedAt, int interfaceIndex)
    {
        Id = id;
        Serial = serial;
        _firstSeen = receivedAt;
        InterfaceIndex = interfaceIndex;
        _productCode = product?.Code;
        ProductName = product?.Name;
        // A device with no catalog match reports no web interface.
        HasWebInterface = product?.HasWebInterface ?? false;
    }
}
