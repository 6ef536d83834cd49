using Avalonia;

namespace DeviceUtility.App;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Checked before Avalonia is configured, so the helper mode runs without any UI and its
        // result becomes the process exit code.
        if (DeviceUtility.App.Platform.Windows.NetworkHelperCommand.IsRequested(args))
        {
            return DeviceUtility.App.Platform.Windows.NetworkHelperCommand.Run(args);
        }

        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
