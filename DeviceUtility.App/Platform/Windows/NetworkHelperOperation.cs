/*
 * Names the three operations a Windows network helper is asked to perform.
 */
namespace DeviceUtility.App.Platform.Windows;

internal enum NetworkHelperOperation
{
    Configure,
    Remove,
    Shutdown,
}
