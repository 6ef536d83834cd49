/*
 * Makes a discovered device reachable from Windows by asking an elevated helper session to add a
 * local address or a host route on the device's interface, and later to undo it.
 * EnsureReachableAsync builds an adjustment plan from the broadcast's address and prefix, the
 * interface's current IPv4 addresses and the on-link interface index. With no changes it returns
 * null; otherwise it sends a Configure request and wraps the helper's reply. RemoveAsync sends
 * that configuration back as a Remove request, and either method throws InvalidOperationException
 * when the helper reports failure.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Zenronor.Devices;
using Zenronor.Devices.Discovery;

namespace DeviceUtility.App.Platform.Windows;

/// <summary>
/// Configure requests use AddAddress and AddHostRoute, Remove requests use AddressContext and
/// RemoveHostRoute; fields a caller leaves out keep their zero, false or null defaults.
/// </summary>
internal sealed record NetworkHelperRequest(
    NetworkHelperOperation Operation,
    int InterfaceIndex = 0,
    string? DeviceAddress = null,
    int PrefixLength = 0,
    bool AddAddress = false,
    bool AddHostRoute = false,
    uint AddressContext = 0,
    bool RemoveHostRoute = false);

internal sealed record NetworkHelperResult(
    bool Succeeded,
    string? Address = null,
    int PrefixLength = 0,
    int InterfaceIndex = 0,
    uint Context = 0,
    bool HostRouteAdded = false,
    string? Error = null);

public sealed class WindowsAddressConfigurationService : IAddressConfigurationService, IAsyncDisposable
{
    /// <summary>
    /// One helper session serves every call for the service's lifetime and is released in
    /// DisposeAsync.
    /// </summary>
    private readonly ElevatedNetworkHelperSession _helper = new();

    public async Task<TemporaryNetworkConfiguration?> EnsureReachableAsync(
        DiscoveredDevice device,
        ParsedBroadcast packet,
        CancellationToken cancellationToken)
    {
        var connection = Networking.DeviceConnection.From(packet);
        var interfaceIndex = device.InterfaceIndex;
        var plan = Networking.NetworkAdjustmentPlan.Create(
            connection.Address,
            connection.PrefixLength,
            interfaceIndex,
            WindowsIpHelper.GetOnLinkInterfaceIndex(connection.Address),
            GetInterfaceAddresses(interfaceIndex));

        // Null tells the caller nothing was changed, so there is nothing to pass to RemoveAsync
        // later.
        if (!plan.HasChanges)
        {
            return null;
        }

        var result = await _helper.ExecuteAsync(
            new NetworkHelperRequest(
                NetworkHelperOperation.Configure,
                interfaceIndex,
                connection.Address.ToString(),
                connection.PrefixLength,
                plan.AddAddress,
                plan.AddHostRoute),
            cancellationToken).ConfigureAwait(false);

        if (!result.Succeeded)
        {
            throw new InvalidOperationException(result.Error ?? "Windows did not configure access to the device.");
        }

        IPAddress? localAddress = null;
        // A null address is accepted and leaves localAddress null; only a non-null string that
        // fails to parse throws.
        if (result.Address is not null && !IPAddress.TryParse(result.Address, out localAddress))
        {
            throw new InvalidOperationException("The elevated network helper returned an invalid local address.");
        }

        // Prefix, interface index, context and route flag come from the helper's reply rather than
        // the request, so RemoveAsync sends back exactly what the helper reported.
        return new TemporaryNetworkConfiguration(
            connection.Address,
            localAddress,
            result.PrefixLength,
            result.InterfaceIndex,
            result.Context,
            result.HostRouteAdded);
    }

    public async Task RemoveAsync(TemporaryNetworkConfiguration configuration, CancellationToken cancellationToken)
    {
        var result = await _helper.ExecuteAsync(
            new NetworkHelperRequest(
                NetworkHelperOperation.Remove,
                configuration.InterfaceIndex,
                configuration.DeviceAddress.ToString(),
                AddressContext: configuration.AddressContext,
                RemoveHostRoute: configuration.HasHostRoute),
            cancellationToken).ConfigureAwait(false);

        if (!result.Succeeded)
        {
            throw new InvalidOperationException(result.Error ?? "Windows did not remove the temporary network configuration.");
        }
    }

    public ValueTask DisposeAsync()
    {
        return _helper.DisposeAsync();
    }

    /// <summary>
    /// Uses the first adapter whose IPv4 index matches and returns only its IPv4 unicast addresses;
    /// adapters without IPv4 properties are skipped, and no match yields an empty result.
    /// </summary>
    private static IEnumerable<IPAddress> GetInterfaceAddresses(int interfaceIndex)
    {
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            var properties = adapter.GetIPProperties().GetIPv4Properties();
            if (properties?.Index != interfaceIndex)
            {
                continue;
            }

            return adapter.GetIPProperties().UnicastAddresses
                .Select(item => item.Address)
                .Where(address => address.AddressFamily == AddressFamily.InterNetwork)
                .ToArray();
        }

        return [];
    }
}
