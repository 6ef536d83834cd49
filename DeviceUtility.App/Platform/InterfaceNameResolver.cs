/*
 * Turns an IPv4 interface index into the matching adapter's name, or returns "Interface N" when no
 * adapter matches.
 */
using System.Net.NetworkInformation;

namespace DeviceUtility.App.Platform;

internal static class InterfaceNameResolver
{
    /// <summary>
    /// Adapters without IPv4 properties never match, so an unmatched index 7 gives "Interface 7".
    /// </summary>
    public static string Resolve(int interfaceIndex) =>
        NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(networkInterface =>
                networkInterface.GetIPProperties().GetIPv4Properties() is { } ipProperties &&
                ipProperties.Index == interfaceIndex)?
            .Name ?? $"Interface {interfaceIndex}";
}
