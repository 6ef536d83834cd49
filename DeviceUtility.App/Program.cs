/*
 * Entry point that either runs a network helper command and returns its exit code, or starts the
 * Avalonia desktop app.
 */
using Avalonia;
using DeviceUtility.App.Platform.Windows;

namespace DeviceUtility.App;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Checked first, so helper runs never build the Avalonia app.
        if (NetworkHelperCommand.IsRequested(args))
        {
            return NetworkHelperCommand.Run(args);
        }

        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
