/*
 * Tests the networking rules: which address and prefix a device connection uses, when a plan adds
 * an address or a host route, and the helper protocol. That protocol is driven end to end by
 * running NetworkHelperCommand in-process against a real pipe session, which changes the local
 * interface configuration.
 */
using System.Net;
using DeviceUtility.App.Networking;
using DeviceUtility.App.Platform.Windows;

namespace DeviceUtility.Tests;

public class NetworkTests
{
    [Fact]
    public void ConnectionUsesTheFirstAdvertisedAddressElseTheSourceWithPrefix24()
    {
        Assert.Equal(
            new DeviceConnection(IPAddress.Parse("198.51.100.7"), 16),
            DeviceConnection.From(DiscoveryRulesTests.Parse("{\"ip\": [\"198.51.100.7\", \"192.0.2.10\"], \"subnet\": \"255.255.0.0\"}")));
        Assert.Equal(
            new DeviceConnection(IPAddress.Parse("192.0.2.50"), 24),
            DeviceConnection.From(DiscoveryRulesTests.Parse("{\"ip\": \"127.0.0.1\"}")));
    }

    [Theory]
    [InlineData("192.0.2.254", null, false, false)]
    [InlineData("192.0.2.254", 5, false, false)]
    [InlineData("192.0.3.1", null, true, false)]
    [InlineData("192.0.2.254", 9, false, true)]
    [InlineData("192.0.3.1", 9, true, true)]
    public void PlanAddsAnAddressOutsideTheSubnetAndARouteWhenOnLinkElsewhere(
        string interfaceAddress, int? onLinkInterfaceIndex, bool addAddress, bool addHostRoute)
    {
        NetworkAdjustmentPlan plan = NetworkAdjustmentPlan.Create(
            IPAddress.Parse("192.0.2.10"), 24, 5, onLinkInterfaceIndex, [IPAddress.Parse("10.1.1.1"), IPAddress.Parse(interfaceAddress)]);

        Assert.Equal((addAddress, addHostRoute, addAddress || addHostRoute), (plan.AddAddress, plan.AddHostRoute, plan.HasChanges));
    }

    [Fact]
    public async Task HelperModeConfiguresThenRemovesAndAnswersFailuresAsErrors()
    {
        // Instead of starting a separate elevated process, the session's launcher runs the helper
        // on a task with the pipe name, and the helper must exit with 0.
        ElevatedNetworkHelperSession session = new(pipeName => Task.Run(
            () => Assert.Equal(0, NetworkHelperCommand.Run([NetworkHelperCommand.Argument, pipeName]))));
        NetworkHelperRequest RemoveRequest(uint context) => new(NetworkHelperOperation.Remove, 7, "203.0.113.254", AddressContext: context, RemoveHostRoute: true);

        NetworkHelperResult configured = await session.ExecuteAsync(
            new NetworkHelperRequest(NetworkHelperOperation.Configure, 7, "203.0.113.254", 24, AddAddress: true, AddHostRoute: true),
            CancellationToken.None);
        NetworkHelperResult removed = await session.ExecuteAsync(RemoveRequest(configured.Context), CancellationToken.None);
        NetworkHelperResult removedAgain = await session.ExecuteAsync(RemoveRequest(configured.Context), CancellationToken.None);
        await session.DisposeAsync();

        Assert.Equal(new NetworkHelperResult(true, "203.0.113.253", 24, 7, configured.Context, true), configured);
        Assert.NotEqual(0u, configured.Context);
        Assert.Equal(new NetworkHelperResult(true), removed);
        // After the first removal the context no longer exists, so the second fails with the
        // message built by Check.
        Assert.False(removedAgain.Succeeded);
        Assert.Contains("DeleteIPAddress failed", removedAgain.Error);
        // Without a pipe name the helper returns a nonzero exit code.
        Assert.NotEqual(0, NetworkHelperCommand.Run([NetworkHelperCommand.Argument]));
    }
}
