using System.Net;

namespace DeviceUtility.App.Platform;

/// <summary>Opens a device's web interface in the user's default browser.</summary>
public interface IBrowserLauncher
{
    /// <summary>
    /// Call only once the device is reachable at this address, so the browser can load its
    /// interface.
    /// </summary>
    void Open(IPAddress address);
}
