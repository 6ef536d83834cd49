/*
 * Owns the list of device cards. It starts a UDP discovery listener, turns each reported broadcast
 * into a new or updated card on the UI thread, and drives a one-second timer that re-checks every
 * card's staleness. Cards stay in a dictionary keyed by device for the object's lifetime, while
 * Devices holds only the visible ones, so clearing the view hides cards without losing their
 * state. Start must be called to begin listening; DisposeAsync stops the timer, cancels discovery,
 * waits for it, then disposes the address configuration service.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using System.Windows.Input;
using Avalonia.Threading;
using DeviceUtility.App.Commands;
using DeviceUtility.App.Platform;
using Zenronor.Devices;
using Zenronor.Devices.Discovery;

namespace DeviceUtility.App.ViewModels;

public sealed class MainViewModel : ObservableObject, IAsyncDisposable
{
    private UdpDeviceDiscoveryService _discoveryService;
    private IAddressConfigurationService _addressConfiguration;
    private IBrowserLauncher _browser;
    private readonly CancellationTokenSource _cancellation;
    /// <summary>
    /// Every card ever created, including cards cleared from Devices; a later broadcast from the
    /// same device shows the existing card again.
    /// </summary>
    private readonly Dictionary<DiscoveredDevice, DeviceCardViewModel> _cardsByDevice;
    private readonly DispatcherTimer _staleTimer;
    private string? _errorMessage;
    private bool _started;
    private Task? _discoveryTask;
    private RelayCommand? _clearDevicesCommand;

    public MainViewModel(
        UdpDeviceDiscoveryService discoveryService,
        IAddressConfigurationService addressConfiguration,
        IBrowserLauncher browser)
    {
        _discoveryService = discoveryService;
        _addressConfiguration = addressConfiguration;
        _browser = browser;
        _cancellation = new CancellationTokenSource();
        _cardsByDevice = [];
        _staleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        Devices = [];
        AppVersion = typeof(MainViewModel).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion
            ?? "Unknown";
    }

    public ObservableCollection<DeviceCardViewModel> Devices { get; }
    public string AppVersion { get; }
    public bool HasDevices => Devices.Count > 0;

    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

    /// <summary>
    /// Created on first access; the lambda reads HasDevices again each time CanExecute is queried.
    /// </summary>
    public ICommand ClearDevicesCommand => _clearDevicesCommand ??= new RelayCommand(
        ClearDevices,
        () => HasDevices);

    /// <summary>
    /// Only the visible collection is emptied; _cardsByDevice keeps the cards, so their temporary
    /// configurations and state survive.
    /// </summary>
    private void ClearDevices()
    {
        Devices.Clear();
        RaisePropertyChanged(nameof(HasDevices));
        _clearDevicesCommand?.RaiseCanExecuteChanged();
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            if (SetProperty(ref _errorMessage, value))
                RaisePropertyChanged(nameof(HasError));
        }
    }

    public void Start()
    {
        // Repeated calls are ignored, so the tick handler is attached only once and only one
        // listener runs.
        if (_started)
            return;

        _started = true;
        _staleTimer.Tick += OnStaleTimerTick;
        _staleTimer.Start();
        _discoveryTask = RunDiscoveryAsync(_cancellation.Token);
    }

    public async ValueTask DisposeAsync()
    {
        _staleTimer.Stop();
        _staleTimer.Tick -= OnStaleTimerTick;
        // Cancels before awaiting so the listener can finish; cancellation raised from it is
        // swallowed below.
        await _cancellation.CancelAsync();
        // The discovery task is null when Start was never called, so it is filtered out rather
        // than awaited.
        IEnumerable<Task> tasks = new[] { _discoveryTask }
            .Where(static task => task is not null)
            .Cast<Task>();

        try
        {
            await Task.WhenAll(tasks);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Runs in finally so the service is disposed even when waiting for discovery throws.
            if (_addressConfiguration is IAsyncDisposable asyncDisposable)
                await asyncDisposable.DisposeAsync();
            _cancellation.Dispose();
        }
    }

    private async Task RunDiscoveryAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _discoveryService.ListenAsync(OnDiscoveredAsync, cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Listener failures are reported on the UI thread because ErrorMessage raises change
            // notifications bound to the view.
            _ = await Dispatcher.UIThread.InvokeAsync(() => ErrorMessage = exception.Message);
        }
    }

    private async Task OnDiscoveredAsync(DiscoveredDevice device, ParsedBroadcast packet)
    {
        await Dispatcher.UIThread.InvokeAsync(() => Upsert(device, packet));
    }

    private void Upsert(DiscoveredDevice device, ParsedBroadcast packet)
    {
        // Any new broadcast clears an earlier listener error.
        ErrorMessage = null;
        string interfaceName = InterfaceNameResolver.Resolve(device.InterfaceIndex);

        if (_cardsByDevice.TryGetValue(device, out DeviceCardViewModel? existing))
        {
            existing.Update(packet, interfaceName);
            // A card that was cleared from the view comes back collapsed.
            if (!Devices.Contains(existing))
            {
                existing.IsExpanded = false;
                AddVisibleDevice(existing);
            }
            return;
        }

        DeviceCardViewModel card = new(
            device,
            packet,
            interfaceName,
            _addressConfiguration,
            _browser);
        _cardsByDevice.Add(device, card);
        AddVisibleDevice(card);
    }

    private void OnStaleTimerTick(object? sender, EventArgs eventArgs)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Iterates all cards, hidden ones too, so their staleness is current when they reappear.
        foreach (DeviceCardViewModel device in _cardsByDevice.Values)
            device.RefreshStaleness(now);
    }

    private void AddVisibleDevice(DeviceCardViewModel device)
    {
        Devices.Add(device);
        RaisePropertyChanged(nameof(HasDevices));
        _clearDevicesCommand?.RaiseCanExecuteChanged();
    }
}
