/*
 * Headless Avalonia tests of the main window and the view models. Real UDP broadcasts are sent on
 * loopback to a discovery service on a free port. Until pumps the UI dispatcher and polls until a
 * value appears, and DoubleClick simulates pointer input. Test doubles record browser openings or
 * make address configuration throw.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DeviceUtility.App.Platform;
using DeviceUtility.App.Platform.Windows;
using DeviceUtility.App.ViewModels;
using DeviceUtility.App.Views;
using DeviceUtility.Tests;
using Zenronor.Devices;
using Zenronor.Devices.Discovery;

[assembly: AvaloniaTestApplication(typeof(AppTests))]

namespace DeviceUtility.Tests;

public class AppTests
{
    /// <summary>
    /// The headless test platform looks up this static method on the type named in the
    /// AvaloniaTestApplication attribute and uses it to start the app.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<DeviceUtility.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    [AvaloniaFact]
    public void AppOpensTheMainWindowSearchingWithTheVersionInTheFooter()
    {
        // The headless session's App has no desktop lifetime, so a second App joins the window
        // under one, with the first one's resources.
        ClassicDesktopStyleApplicationLifetime lifetime = new();
        new DeviceUtility.App.App { ApplicationLifetime = lifetime }.OnFrameworkInitializationCompleted();
        Window window = lifetime.MainWindow!;
        window.Show();

        // Only effectively visible text blocks count, so text in collapsed parts of the window
        // cannot satisfy the assertions.
        string?[] texts = window.GetVisualDescendants().OfType<TextBlock>()
            .Where(text => text.IsEffectivelyVisible)
            .Select(text => text.Text)
            .ToArray();
        window.Close();

        Assert.Contains("Searching for devices …", texts);
        Assert.Contains("Version 1.0.0", texts);
    }

    [AvaloniaFact]
    public async Task BroadcastsBecomeCardsThatOpenOnDoubleTapClearGoStaleAndComeBack()
    {
        // Binding to port 0 lets the system pick an unused port. The probe socket is released
        // before the discovery service binds the port.
        int port = FreePort();
        using UdpClient device = new();
        MainViewModel viewModel = new(
            new UdpDeviceDiscoveryService(new BroadcastPacketParser(), port),
            new FailingAddressConfiguration(),
            new SystemBrowserLauncher());
        viewModel.Start();
        async Task<DeviceCardViewModel> Broadcast(string ip)
        {
            // The double dollar sign keeps single braces as literal JSON, so only the doubled
            // braces around ip interpolate.
            byte[] packet = Encoding.UTF8.GetBytes($$"""{"serial": "S1", "assemblySerial": "100140-01", "ip": "{{ip}}"}""");
            await device.SendAsync(packet, new IPEndPoint(IPAddress.Loopback, port));
            // Matching on the address waits until the card shows this broadcast, with the /24
            // suffix, rather than returning the card from an earlier broadcast.
            return await Until(() => viewModel.Devices.SingleOrDefault(card => card.IpAddress == $"{ip}/24"));
        }

        DeviceCardViewModel card = await Broadcast("192.0.2.10");
        Assert.Equal(("S1", "Com Module RS232", "Add address"), (card.Serial, card.ProductName, card.ActionButtonText));
        // The same serial from a new address updates the existing card instead of adding another.
        Assert.Same(card, await Broadcast("192.0.2.11"));

        MainWindow window = new() { DataContext = viewModel };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        // A double click on the action button must not expand the card, while a double click on
        // the product name does.
        DoubleClick(window, window.GetVisualDescendants().OfType<Button>().Single(button => button.Content is "Add address"));
        Assert.False(card.IsExpanded);
        DoubleClick(window, window.GetVisualDescendants().OfType<TextBlock>().Single(text => text.Text == "Com Module RS232"));
        Assert.True(card.IsExpanded);
        viewModel.ClearDevicesCommand.Execute(null);
        Assert.False(viewModel.HasDevices);
        Assert.False(viewModel.ClearDevicesCommand.CanExecute(null));
        // A time six seconds ahead passes the five-second threshold, so the card becomes stale
        // without the test waiting.
        card.RefreshStaleness(DateTimeOffset.UtcNow.AddSeconds(6));
        Assert.Equal((true, "No broadcast received for more than 5 seconds"), (card.IsStale, card.StateDescription));

        // Clearing the list does not make the device forget its card: the next broadcast brings
        // back the same instance, collapsed and active again.
        Assert.Same(card, await Broadcast("192.0.2.10"));
        Assert.Equal((false, false, "Device active"), (card.IsExpanded, card.IsStale, card.StateDescription));
        await viewModel.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task AListenerThatFailsShowsItsMessage()
    {
        MainViewModel viewModel = new(
            new UdpDeviceDiscoveryService(new BroadcastPacketParser(), -1),
            new WindowsAddressConfigurationService(),
            new SystemBrowserLauncher());
        viewModel.Start();

        Assert.Contains("port", await Until(() => viewModel.ErrorMessage));
        Assert.True(viewModel.HasError);
        await viewModel.DisposeAsync();
    }

    [Fact]
    public void ActionOpensAWebDeviceInTheBrowserAndShowsFailuresOnTheCard()
    {
        ParsedBroadcast packet = DiscoveryRulesTests.Parse("{\"serial\": \"C1\", \"assemblySerial\": \"117188-03\"}", "127.0.0.1");
        DiscoveredDevice device = new DeviceRegistry().GetOrAddDevice(packet, ProductCatalog.Identify(packet), NetworkInterface.LoopbackInterfaceIndex);
        RecordingBrowser browser = new();
        DeviceCardViewModel card = new(device, packet, "lo", new WindowsAddressConfigurationService(), browser);
        DeviceCardViewModel failing = new(device, packet, "lo", new FailingAddressConfiguration(), browser);

        // The commands are run without awaiting. The failing double throws inside the call, so the
        // failure is already on the card when the asserts run.
        card.ActionCommand.Execute(null);
        failing.ActionCommand.Execute(null);

        // Only one address is recorded, because the failing card stops before it reaches the
        // browser.
        Assert.Equal([IPAddress.Loopback], browser.Opened);
        Assert.Null(card.NetworkError);
        Assert.Equal((true, "Access is denied."), (failing.HasNetworkError, failing.NetworkError));
    }

    private static void DoubleClick(Window window, Control control)
    {
        // A point two pixels inside the control is converted to window coordinates, where the
        // simulated pointer events are delivered.
        Point point = control.TranslatePoint(new Point(2, 2), window)!.Value;
        // Two press and release pairs at one point, with no delay between them, register as a
        // double tap.
        for (int click = 0; click < 2; click++)
        {
            window.MouseDown(point, MouseButton.Left);
            window.MouseUp(point, MouseButton.Left);
        }

        // Running queued jobs lets the tap handlers finish before the caller asserts.
        Dispatcher.UIThread.RunJobs();
    }

    private static int FreePort()
    {
        using UdpClient probe = new(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    /// <summary>
    /// Makes up to 250 attempts 20 ms apart, about five seconds in all. It pumps the UI dispatcher
    /// before each read, so updates posted to the UI thread become visible. The first non-null
    /// value is returned.
    /// </summary>
    private static async Task<T> Until<T>(Func<T?> read)
    {
        for (int attempt = 0; attempt < 250; attempt++)
        {
            Dispatcher.UIThread.RunJobs();
            if (read() is { } value)
                return value;
            await Task.Delay(20);
        }

        throw new TimeoutException();
    }

    /// <summary>
    /// Records the addresses that would be opened instead of launching a browser.
    /// </summary>
    private sealed class RecordingBrowser : IBrowserLauncher
    {
        public List<IPAddress> Opened { get; } = [];

        public void Open(IPAddress address) => Opened.Add(address);
    }

    /// <summary>
    /// Throws synchronously from EnsureReachableAsync, rather than returning a faulted task, so the
    /// card shows the message "Access is denied."
    /// </summary>
    private sealed class FailingAddressConfiguration : IAddressConfigurationService
    {
        public Task<TemporaryNetworkConfiguration?> EnsureReachableAsync(
            DiscoveredDevice device, ParsedBroadcast packet, CancellationToken cancellationToken) =>
            throw new InvalidOperationException("Access is denied.");

        public Task RemoveAsync(TemporaryNetworkConfiguration configuration, CancellationToken cancellationToken) =>
            Task.CompletedTask;
    }
}
