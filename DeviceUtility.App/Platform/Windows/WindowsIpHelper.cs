/*
 * Wraps the IPv4 routing and address calls of the Windows IP Helper library. They answer whether a
 * device is reachable on-link, add and delete a temporary interface address, and create and delete
 * a /32 host route to a device. Addresses cross the boundary as a uint built by ToNative, and
 * every call that fails raises a Win32Exception naming the function.
 */
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;

namespace DeviceUtility.App.Platform.Windows;

/// <summary>Windows' IP Helper API (iphlpapi.dll): routes and addresses of the local IPv4 interfaces.</summary>
internal static class WindowsIpHelper
{
    private const string Library = "iphlpapi";
    private const ushort AddressFamilyInet = 2;
    /// <summary>
    /// Route type meaning the destination is reached directly rather than through a next-hop
    /// gateway.
    /// </summary>
    private const uint RouteTypeDirect = 3;
    private const int RouteProtocolNetworkManagement = 3;

    /// <summary>
    /// The interface through which the address is reached directly, or null where its best route
    /// goes through a gateway or there is no route to it at all.
    /// </summary>
    public static int? GetOnLinkInterfaceIndex(IPAddress address) =>
        GetBestRoute(ToNative(address), 0, out IpForwardRow route) == 0 && route.Type == RouteTypeDirect
            ? (int)route.InterfaceIndex
            : null;

    /// <summary>Adds the address to the interface and gives the context by which it is deleted.</summary>
    public static uint AddAddress(IPAddress address, int prefixLength, int interfaceIndex)
    {
        // The mask from SubnetMask is byte-swapped into network order, so it matches the byte
        // order that ToNative gives the address.
        uint mask = (uint)IPAddress.HostToNetworkOrder((int)Networking.NetworkAdjustmentPlan.SubnetMask(prefixLength));
        // The context returned here is the only handle DeleteAddress accepts, so the caller must
        // keep it to undo the change.
        Check(AddIPAddress(ToNative(address), mask, (uint)interfaceIndex, out uint context, out _), nameof(AddIPAddress));
        return context;
    }

    public static void DeleteAddress(uint context) => Check(DeleteIPAddress(context), nameof(DeleteIPAddress));

    public static void AddHostRoute(IPAddress deviceAddress, int interfaceIndex)
    {
        IpForwardRow2 route = HostRoute(deviceAddress, interfaceIndex);
        Check(CreateIpForwardEntry2(ref route), nameof(CreateIpForwardEntry2));
    }

    public static void DeleteHostRoute(IPAddress deviceAddress, int interfaceIndex)
    {
        // A row rebuilt from the same interface, destination and prefix identifies the route that
        // AddHostRoute created, so no handle needs to be stored.
        IpForwardRow2 route = HostRoute(deviceAddress, interfaceIndex);
        Check(DeleteIpForwardEntry2(ref route), nameof(DeleteIpForwardEntry2));
    }

    /// <summary>A /32 route to the device, on-link (no next hop) through the interface, with no metric of its own.</summary>
    private static IpForwardRow2 HostRoute(IPAddress deviceAddress, int interfaceIndex)
    {
        // The initializer fills the row with Windows' defaults before the IPv4 fields are set. The
        // other fields keep those defaults.
        InitializeIpForwardEntry(out IpForwardRow2 route);
        route.InterfaceIndex = (uint)interfaceIndex;
        route.DestinationFamily = AddressFamilyInet;
        route.DestinationAddress = ToNative(deviceAddress);
        route.DestinationPrefixLength = 32;
        route.NextHopFamily = AddressFamilyInet;
        route.SitePrefixLength = 0;
        route.Metric = 0;
        route.Protocol = RouteProtocolNetworkManagement;
        return route;
    }

    private static uint ToNative(IPAddress address) => BitConverter.ToUInt32(address.GetAddressBytes());

    private static void Check(int error, string function)
    {
        // The message includes the function name, which callers and tests can match on, for
        // example "DeleteIPAddress failed".
        if (error != 0)
            throw new Win32Exception(error, $"{function} failed with Windows error {error}.");
    }

    [DllImport(Library, ExactSpelling = true)]
    private static extern int GetBestRoute(uint destination, uint source, out IpForwardRow route);

    [DllImport(Library, ExactSpelling = true)]
    private static extern int AddIPAddress(uint address, uint mask, uint interfaceIndex, out uint context, out uint instance);

    [DllImport(Library, ExactSpelling = true)]
    private static extern int DeleteIPAddress(uint context);

    [DllImport(Library, ExactSpelling = true)]
    private static extern void InitializeIpForwardEntry(out IpForwardRow2 route);

    [DllImport(Library, ExactSpelling = true)]
    private static extern int CreateIpForwardEntry2(ref IpForwardRow2 route);

    [DllImport(Library, ExactSpelling = true)]
    private static extern int DeleteIpForwardEntry2(ref IpForwardRow2 route);

    /// <summary>MIB_IPFORWARDROW.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct IpForwardRow
    {
        public uint Destination;
        public uint Mask;
        public uint Policy;
        public uint NextHop;
        public uint InterfaceIndex;
        public uint Type;
        public uint Protocol;
        public uint Age;
        public uint NextHopAs;
        public uint Metric1;
        public uint Metric2;
        public uint Metric3;
        public uint Metric4;
        public uint Metric5;
    }

    /// <summary>MIB_IPFORWARD_ROW2, with the IPv4 parts of its SOCKADDR_INET members.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 104)]
    private struct IpForwardRow2
    {
        [FieldOffset(8)] public uint InterfaceIndex;
        [FieldOffset(12)] public ushort DestinationFamily;
        [FieldOffset(16)] public uint DestinationAddress;
        [FieldOffset(40)] public byte DestinationPrefixLength;
        [FieldOffset(44)] public ushort NextHopFamily;
        [FieldOffset(72)] public byte SitePrefixLength;
        [FieldOffset(84)] public uint Metric;
        [FieldOffset(88)] public int Protocol;
    }
}
