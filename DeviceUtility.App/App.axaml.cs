/*
 * Once the framework is ready, wires a UDP discovery service, a Windows address-configuration
 * service and a browser launcher into the main view model, which becomes the main window's data
 * context.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using DeviceUtility.App.Platform;
using DeviceUtility.App.Platform.Windows;
using DeviceUtility.App.ViewModels;
using DeviceUtility.App.Views;
using Zenronor.Devices.Discovery;

namespace DeviceUtility.App;

public sealed class App : Avalonia.Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Other lifetime kinds get no services and no main window; base initialization still runs
        // afterwards in every case.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var discoveryService = new UdpDeviceDiscoveryService(new BroadcastPacketParser(), 65000);
            var addressConfigurationService = new WindowsAddressConfigurationService();
            var browserLauncher = new SystemBrowserLauncher();

            desktop.MainWindow = new MainWindow
            {
                DataContext = new MainViewModel(discoveryService, addressConfigurationService, browserLauncher)
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
