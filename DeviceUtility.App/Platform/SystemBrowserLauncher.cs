/*
 * Opens a device address as a plain http URL in the default browser through the operating system
 * shell.
 */
using System.Diagnostics;
using System.Net;

namespace DeviceUtility.App.Platform;

public sealed class SystemBrowserLauncher : IBrowserLauncher
{
    public void Open(IPAddress address)
    {
        UriBuilder builder = new(
            Uri.UriSchemeHttp,
            address.ToString());

        // UseShellExecute hands the URL to the shell, which passes it to the registered browser.
        ProcessStartInfo startInfo = new(builder.Uri.AbsoluteUri)
        {
            UseShellExecute = true
        };

        Process.Start(startInfo);
    }
}
