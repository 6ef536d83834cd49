/*
 * Listens for UDP datagrams on one port, parses each, identifies the product, records the sender
 * in a registry kept for a single ListenAsync call, and awaits the caller's callback before
 * receiving again. Binding retries every five seconds while the port is denied or in use.
 * Cancelling the token ends receiving quietly.
 */
using System.Net;
using System.Net.Sockets;

namespace Zenronor.Devices.Discovery;

public sealed class UdpDeviceDiscoveryService
{
    private static readonly TimeSpan BindRetryDelay = TimeSpan.FromSeconds(5);
    private readonly BroadcastPacketParser parser;
    private readonly int port;

    public UdpDeviceDiscoveryService(
        BroadcastPacketParser parser,
        int port = 65_000)
    {
        this.parser = parser;
        this.port = port;
    }

    public async Task ListenAsync(
        Func<DiscoveredDevice, ParsedBroadcast, Task> onDiscovered,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(onDiscovered);

        // A fresh registry per call, so devices seen by an earlier ListenAsync run are not carried
        // over.
        var registry = new DeviceRegistry();
        using var socket = await CreateBoundSocketAsync(cancellationToken);
        // Sized to the largest possible UDP datagram, so no packet is truncated.
        var buffer = new byte[65535];
        EndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);

        while (!cancellationToken.IsCancellationRequested)
        {
            SocketReceiveMessageFromResult result;

            try
            {
                result = await socket.ReceiveMessageFromAsync(
                    buffer,
                    SocketFlags.None,
                    remoteEndPoint,
                    cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            if (result.RemoteEndPoint is not IPEndPoint remoteIpEndPoint)
            {
                continue;
            }

            // The span points into the shared buffer, which the next receive overwrites.
            var parsedBroadcast = parser.Parse(
                buffer.AsSpan(0, result.ReceivedBytes),
                remoteIpEndPoint.Address,
                DateTimeOffset.UtcNow);

            var productMatch = ProductCatalog.Identify(parsedBroadcast);

            // The interface comes from packet information, which CreateSocket turns on.
            var discoveredDevice = registry.GetOrAddDevice(
                parsedBroadcast,
                productMatch,
                result.PacketInformation.Interface);

            // Awaiting here means a slow handler delays the next receive.
            await onDiscovered(discoveredDevice, parsedBroadcast);
        }
    }

    private async Task<Socket> CreateBoundSocketAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            try
            {
                return CreateSocket();
            }
            catch (SocketException exception)
            when (exception.SocketErrorCode is SocketError.AccessDenied
                                           or SocketError.AddressAlreadyInUse)
            {
                // If the token is cancelled during the wait, Task.Delay throws and ListenAsync
                // exits with that exception.
                await Task.Delay(BindRetryDelay, cancellationToken);
            }
        }
    }

    private Socket CreateSocket()
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
        {
            ExclusiveAddressUse = false
        };

        try
        {
            // With ExclusiveAddressUse off, this lets other sockets bind the same port.
            socket.SetSocketOption(
                SocketOptionLevel.Socket,
                SocketOptionName.ReuseAddress,
                true);

            socket.SetSocketOption(
                SocketOptionLevel.IP,
                SocketOptionName.PacketInformation,
                true);

            socket.Bind(new IPEndPoint(IPAddress.Any, port));
            return socket;
        }
        catch
        {
            // Disposes the partly set up socket before rethrowing, so a retry does not leak it.
            socket.Dispose();
            throw;
        }
    }
}
