using System.Net;
using Zenronor.Devices.Discovery;

namespace DeviceUtility.App.Networking;

/// <summary>The address at which the app reaches a device, with the prefix of its subnet.</summary>
public sealed record DeviceConnection(IPAddress Address, int PrefixLength)
{
    /// <summary>
    /// The first advertised address, the one the card lists first; a packet that advertised none
    /// is reached at its source address, with the parser's default prefix of 24.
    /// </summary>
    public static DeviceConnection From(ParsedBroadcast packet) =>
        packet.AdvertisedAddresses.Count > 0
            ? new DeviceConnection(packet.AdvertisedAddresses[0].Address, packet.AdvertisedAddresses[0].PrefixLength)
            : new DeviceConnection(packet.SourceAddress, 24);
}
