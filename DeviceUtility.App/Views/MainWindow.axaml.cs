/*
 * Starts the main view model when the window opens, disposes it asynchronously when it closes, and
 * toggles a device card's expanded state on double-tap.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using DeviceUtility.App.ViewModels;

namespace DeviceUtility.App.Views;

public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Start runs only if the DataContext is already a MainViewModel when the window opens.
        Opened += (_, _) => (DataContext as MainViewModel)?.Start();
        Closed += OnClosed;
    }

    private async void OnClosed(object? sender, EventArgs eventArgs)
    {
        if (DataContext is MainViewModel viewModel)
            await viewModel.DisposeAsync();
    }

    private static void OnDeviceDoubleTapped(object? sender, TappedEventArgs eventArgs)
    {
        // Taps on a button or inside one are skipped, so pressing a card's buttons doesn't also
        // expand or collapse it.
        if (eventArgs.Source is Control control &&
            control is not Button &&
            !control.GetVisualAncestors().OfType<Button>().Any() &&
            control.DataContext is DeviceCardViewModel device)
        {
            device.IsExpanded = !device.IsExpanded;
            eventArgs.Handled = true;
        }
    }
}
