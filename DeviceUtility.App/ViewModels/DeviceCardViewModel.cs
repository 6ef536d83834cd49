/*
 * Backs one discovered device's card: it shows fields of the latest parsed broadcast, tracks
 * whether the device has gone stale, and runs the card's action and cleanup commands. The owning
 * list calls Update with each new broadcast and calls RefreshStaleness on a timer, and both
 * compare against the stored packet's receive time. The action asks the address configuration
 * service to make the device reachable, records any temporary configuration it returns, and opens
 * a browser when the device has a web interface. Recorded configurations stay listed until the
 * remove command undoes them, and every change to that list re-raises the dependent properties and
 * the remove command's enabled state.
 */
using System.Windows.Input;
using DeviceUtility.App.Commands;
using DeviceUtility.App.Networking;
using DeviceUtility.App.Platform;
using Zenronor.Devices;
using Zenronor.Devices.Discovery;

namespace DeviceUtility.App.ViewModels;

public sealed class DeviceCardViewModel : ObservableObject
{
    /// <summary>
    /// Compared with the packet's ReceivedAt; only a gap strictly greater than this marks the card
    /// stale.
    /// </summary>
    private static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(5);
    private readonly IAddressConfigurationService _addressConfiguration;
    private readonly IBrowserLauncher _browser;
    private readonly DiscoveredDevice _device;
    /// <summary>
    /// Configurations applied by OpenAsync and not yet removed; the remove command is enabled only
    /// while this list is non-empty.
    /// </summary>
    private readonly List<TemporaryNetworkConfiguration> _temporaryConfigurations = [];
    private ParsedBroadcast _packet;
    private string _interfaceName;
    private bool _isExpanded;
    private bool _isStale;

    public DeviceCardViewModel(
        DiscoveredDevice device,
        ParsedBroadcast packet,
        string interfaceName,
        IAddressConfigurationService addressConfiguration,
        IBrowserLauncher browser)
    {
        _device = device;
        _packet = packet;
        _interfaceName = interfaceName;
        _addressConfiguration = addressConfiguration;
        _browser = browser;
        ActionCommand = new AsyncCommand(OpenAsync);
        RemoveConfigurationCommand = new AsyncCommand(
            RemoveConfigurationAsync,
            () => _temporaryConfigurations.Count > 0);
    }

    public string Serial => _device.Serial ?? _device.Id;
    public string ProductName => _device.ProductName ?? "Unknown";

    public string IpAddress => _packet.AdvertisedAddresses.Count > 0
        ? string.Join(",\n", _packet.AdvertisedAddresses.Select(
            static item => $"{item.Address}/{item.PrefixLength}"))
        : $"Source: {_packet.SourceAddress}";

    public string RawText => _packet.RawText.Length > 0 ? _packet.RawText : "(empty broadcast)";
    /// <summary>
    /// Raw text is shown only when parsing produced no key/value data.
    /// </summary>
    public bool ShowRawText => _packet.Data.Count == 0;
    public string InterfaceName => _interfaceName;
    public bool IsStale => _isStale;

    public string StateDescription => _isStale
        ? "No broadcast received for more than 5 seconds"
        : "Device active";

    public IReadOnlyDictionary<string, string> Data => _packet.Data;
    public ICommand ActionCommand { get; }

    public string ActionButtonText => _device.HasWebInterface
        ? "Open interface"
        : "Add address";

    public ICommand RemoveConfigurationCommand { get; }
    public bool HasTemporaryConfiguration => _temporaryConfigurations.Count > 0;
    public bool HasNetworkError => !string.IsNullOrWhiteSpace(NetworkError);

    public string? TemporaryConfigurationText => _temporaryConfigurations.Count > 0
        ? string.Join("\r\n", _temporaryConfigurations.Select(DescribeConfiguration))
        : null;

    public string? NetworkError
    {
        get;
        private set
        {
            if (SetProperty(ref field, value))
                RaisePropertyChanged(nameof(HasNetworkError));
        }
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    /// <summary>
    /// Replaces the packet and interface name, announces every property derived from them, then
    /// re-evaluates staleness against the new packet's receive time.
    /// </summary>
    public void Update(ParsedBroadcast packet, string interfaceName)
    {
        _packet = packet;
        _interfaceName = interfaceName;
        RaisePropertyChanged(nameof(Data));
        RaisePropertyChanged(nameof(Serial));
        RaisePropertyChanged("DeviceKey");
        RaisePropertyChanged(nameof(ProductName));
        RaisePropertyChanged(nameof(IpAddress));
        RaisePropertyChanged("FirstSeen");
        RaisePropertyChanged(nameof(RawText));
        RaisePropertyChanged(nameof(ShowRawText));
        RaisePropertyChanged("Summary");
        RaisePropertyChanged(nameof(InterfaceName));
        RefreshStaleness(DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// A packet received 6 seconds before now gives 6 &gt; 5 and marks the card stale; exactly 5
    /// seconds still counts as active.
    /// </summary>
    public void RefreshStaleness(DateTimeOffset now) => SetStale(now - _packet.ReceivedAt > StaleAfter);

    private void SetStale(bool isStale)
    {
        // StateDescription is announced only when the flag actually flips, not on every timer
        // tick.
        if (!SetProperty(ref _isStale, isStale, nameof(IsStale)))
            return;

        RaisePropertyChanged(nameof(StateDescription));
    }

    private async Task OpenAsync()
    {
        NetworkError = null;
        try
        {
            // Update may replace _packet while the await is pending, so the local copy keeps the
            // reachability call and the browser target on the same broadcast.
            ParsedBroadcast packet = _packet;
            TemporaryNetworkConfiguration? configuration = await _addressConfiguration.EnsureReachableAsync(
                _device,
                packet,
                CancellationToken.None);
            // Because of record value equality, a configuration identical to one already held is
            // not recorded twice.
            if (configuration is not null && !_temporaryConfigurations.Contains(configuration))
                _temporaryConfigurations.Add(configuration);
            RaiseTemporaryConfigurationProperties();

            if (_device.HasWebInterface)
            {
                DeviceConnection connection = DeviceConnection.From(packet);
                _browser.Open(connection.Address);
            }
        }
        catch (OperationCanceledException exception)
        {
            // Any failure, cancellation included, is shown on the card instead of leaving the
            // command.
            NetworkError = exception.Message;
        }
        catch (Exception exception)
        {
            NetworkError = exception.Message;
        }
    }

    private async Task RemoveConfigurationAsync()
    {
        if (_temporaryConfigurations.Count == 0)
            return;

        NetworkError = null;
        List<string> errors = [];
        // Iterates a copy because successful removals shrink the list during the loop; reverse
        // order undoes the most recently added configuration first.
        foreach (TemporaryNetworkConfiguration configuration in _temporaryConfigurations
                     .ToArray()
                     .Reverse())
        {
            try
            {
                await _addressConfiguration.RemoveAsync(configuration, CancellationToken.None);
                // Only a successful removal drops the entry, so a failed one stays listed and can
                // be tried again.
                _temporaryConfigurations.Remove(configuration);
            }
            catch (OperationCanceledException exception)
            {
                errors.Add(exception.Message);
                // Cancellation stops the loop and leaves the remaining configurations recorded,
                // while other errors are collected and the loop goes on.
                break;
            }
            catch (Exception exception)
            {
                errors.Add(exception.Message);
            }
        }

        NetworkError = errors.Count == 0 ? null : string.Join("\r\n", errors);
        RaiseTemporaryConfigurationProperties();
    }

    private void RaiseTemporaryConfigurationProperties()
    {
        RaisePropertyChanged(nameof(HasTemporaryConfiguration));
        RaisePropertyChanged(nameof(TemporaryConfigurationText));
        ((AsyncCommand)RemoveConfigurationCommand).RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Builds one line per configuration; a record with neither a local address nor a host route
    /// yields an empty string.
    /// </summary>
    private static string DescribeConfiguration(TemporaryNetworkConfiguration configuration)
    {
        return configuration switch
        {
            { LocalAddress: not null, HasHostRoute: true } =>
                $"Temporary local address: {configuration.LocalAddress}/{configuration.PrefixLength}; " +
                $"device route: {configuration.DeviceAddress}/32",
            { LocalAddress: not null, HasHostRoute: false } =>
                $"Temporary local address: {configuration.LocalAddress}/{configuration.PrefixLength}",
            { LocalAddress: null, HasHostRoute: true } =>
                $"Temporary device route: {configuration.DeviceAddress}/32",
            _ => string.Empty
        };
    }
}
