using System.Buffers.Binary;
using System.IO.Pipes;
using System.Net;
using System.Text.Json;
using DeviceUtility.App.Networking;

namespace DeviceUtility.App.Platform.Windows;

/// <summary>
/// The elevated helper mode of this executable: it joins the app's pipe and changes the PC's
/// addresses and routes on request, one JSON line each way, until Shutdown.
/// </summary>
internal static class NetworkHelperCommand
{
    public const string Argument = "--network-helper";
    private const int ConnectTimeoutMilliseconds = 10_000;

    public static bool IsRequested(string[] args) => args.Length > 0 && args[0] == Argument;

    /// <summary>0 after Shutdown; 2 on wrong arguments, 3 when the pipe can't be joined, 1 when the app goes away first.</summary>
    public static int Run(string[] args)
    {
        if (args.Length != 2)
            return 2;

        using NamedPipeClientStream pipe = new(".", args[1], PipeDirection.InOut);
        try
        {
            pipe.Connect(ConnectTimeoutMilliseconds);
        }
        catch (Exception exception) when (exception is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return 3;
        }

        using StreamReader reader = new(pipe);
        using StreamWriter writer = new(pipe) { AutoFlush = true };
        while (reader.ReadLine() is { } line)
        {
            NetworkHelperRequest request = JsonSerializer.Deserialize<NetworkHelperRequest>(line)!;
            writer.WriteLine(JsonSerializer.Serialize(Handle(request)));
            if (request.Operation == NetworkHelperOperation.Shutdown)
                return 0;
        }

        return 1;
    }

    private static NetworkHelperResult Handle(NetworkHelperRequest request)
    {
        try
        {
            return request.Operation switch
            {
                NetworkHelperOperation.Configure => Configure(request),
                NetworkHelperOperation.Remove => Remove(request),
                NetworkHelperOperation.Shutdown => new NetworkHelperResult(true),
                _ => new NetworkHelperResult(false, Error: $"Unknown operation {request.Operation}."),
            };
        }
        catch (Exception exception)
        {
            return new NetworkHelperResult(false, Error: exception.Message);
        }
    }

    private static NetworkHelperResult Configure(NetworkHelperRequest request)
    {
        IPAddress device = IPAddress.Parse(request.DeviceAddress!);
        IPAddress? local = null;
        uint context = 0;
        if (request.AddAddress)
        {
            local = PickLocalAddress(device, request.PrefixLength);
            context = WindowsIpHelper.AddAddress(local, request.PrefixLength, request.InterfaceIndex);
        }

        if (request.AddHostRoute)
        {
            try
            {
                WindowsIpHelper.AddHostRoute(device, request.InterfaceIndex);
            }
            catch when (context != 0)
            {
                // The address goes again, so that a failed Configure leaves nothing behind.
                WindowsIpHelper.DeleteAddress(context);
                throw;
            }
        }

        return new NetworkHelperResult(
            true,
            local?.ToString(),
            request.PrefixLength,
            request.InterfaceIndex,
            context,
            request.AddHostRoute);
    }

    private static NetworkHelperResult Remove(NetworkHelperRequest request)
    {
        if (request.AddressContext != 0)
            WindowsIpHelper.DeleteAddress(request.AddressContext);
        if (request.RemoveHostRoute)
            WindowsIpHelper.DeleteHostRoute(IPAddress.Parse(request.DeviceAddress!), request.InterfaceIndex);
        return new NetworkHelperResult(true);
    }

    /// <summary>The highest host address of the device's subnet, or the next one down where that is the device's own.</summary>
    private static IPAddress PickLocalAddress(IPAddress device, int prefixLength)
    {
        uint deviceValue = NetworkAdjustmentPlan.ToUInt32(device);
        uint candidate = (deviceValue | ~NetworkAdjustmentPlan.SubnetMask(prefixLength)) - 1;
        if (candidate == deviceValue)
            candidate--;

        byte[] bytes = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, candidate);
        return new IPAddress(bytes);
    }
}
