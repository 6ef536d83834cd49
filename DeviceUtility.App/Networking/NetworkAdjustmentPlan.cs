using System.Buffers.Binary;
using System.Net;

namespace DeviceUtility.App.Networking;

/// <summary>What must change on the PC so that a device is reached through the interface its broadcast arrived on.</summary>
public sealed record NetworkAdjustmentPlan(bool AddAddress, bool AddHostRoute)
{
    public bool HasChanges => AddAddress || AddHostRoute;

    /// <summary>
    /// An address is added when none of the interface's addresses lies in the device's subnet; a
    /// /32 host route when the device's address is on-link through another interface.
    /// </summary>
    public static NetworkAdjustmentPlan Create(
        IPAddress deviceAddress,
        int prefixLength,
        int interfaceIndex,
        int? onLinkInterfaceIndex,
        IEnumerable<IPAddress> interfaceAddresses)
    {
        uint mask = SubnetMask(prefixLength);
        uint subnet = ToUInt32(deviceAddress) & mask;
        return new NetworkAdjustmentPlan(
            !interfaceAddresses.Any(address => (ToUInt32(address) & mask) == subnet),
            onLinkInterfaceIndex is { } onLink && onLink != interfaceIndex);
    }

    internal static uint SubnetMask(int prefixLength) => prefixLength == 0 ? 0 : uint.MaxValue << (32 - prefixLength);

    internal static uint ToUInt32(IPAddress address) => BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes());
}
