/*
 * Declares how a discovered device is made reachable from its broadcast packet, and how a
 * temporary network configuration made for it is undone.
 */
using Zenronor.Devices;
using Zenronor.Devices.Discovery;
using System.Threading;
using System.Threading.Tasks;

namespace DeviceUtility.App.Platform;

/// <summary>Ensures a device is reachable on its local network.</summary>
public interface IAddressConfigurationService
{
    Task<TemporaryNetworkConfiguration?> EnsureReachableAsync(
        DiscoveredDevice device,
        ParsedBroadcast packet,
        CancellationToken cancellationToken);

    /// <summary>
    /// Takes a configuration of the type EnsureReachableAsync can return, so that change can be
    /// removed again.
    /// </summary>
    Task RemoveAsync(TemporaryNetworkConfiguration configuration, CancellationToken cancellationToken);
}
