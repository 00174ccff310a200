/*
 * Keeps the Ports collection equal to the system's serial port names. It refreshes the collection
 * at startup and on every WMI device arrival (EventType 2) or removal (EventType 3). On a removal
 * it also compares the service's open ports with the current names and closes each one that has
 * vanished, showing a dialog message first. Both watchers run until Dispose stops them.
 */
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Management;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using dradavio.ViewModels;
using Serilog;

namespace dradavio.Services;

/// <summary>
/// Watches the availability of serial ports using WMI device change events.
/// </summary>
public class SerialPortWatcher : IDisposable
{
    /// <summary>
    /// The list of available serial ports.
    /// </summary>
    public ObservableCollection<string> Ports { get; private set; } = [];

    /// <summary>
    /// WMI raises EventArrived on its own threads, which is why RefreshPorts goes through the
    /// dispatcher.
    /// </summary>
    private ManagementEventWatcher? _insertWatcher;
    private ManagementEventWatcher? _removeWatcher;
    private readonly ISerialPortService _serialService;
    /// <summary>
    /// Constructor.
    /// It refresh the inital ports and it initializes
    /// the WMI event watchers.
    /// </summary>
    public SerialPortWatcher (ISerialPortService serialService)
    {
        _serialService = serialService;

        // Initial population of the port list
        RefreshPorts();

        // Subscribe to WMI events for the insert and remove of USB ports
        _insertWatcher = new ManagementEventWatcher(
            "SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2");
        // Any device arrival triggers a full refresh, not only the arrival of serial adapters.
        _insertWatcher.EventArrived += (s, e) => RefreshPorts();
        _insertWatcher.Start();

        _removeWatcher = new ManagementEventWatcher(
            "SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 3");
        _removeWatcher.EventArrived += (s, e) =>
        {
            RefreshPorts();
            CheckDisconnectedPorts();
        };
        _removeWatcher.Start();
    }
    /// <summary>
    /// Called when the physical port is removed.
    /// If the port is open, it closes it and it shows a notification message.
    /// </summary>
    private void CheckDisconnectedPorts()
    {
        var openPortNames = _serialService.OpenPorts;
        var currentPorts = SerialPort.GetPortNames();
        // Names are matched ignoring case: if "COM5" is open and the system lists only "COM3",
        // COM5 is closed. ToList takes a snapshot before Close removes entries from OpenPorts.
        var disconnectedPorts = openPortNames
            .Where(p => !Enumerable.Contains(currentPorts, p, StringComparer.OrdinalIgnoreCase))
            .ToList();

        foreach (var disconnected in disconnectedPorts)
        {
            WeakReferenceMessenger.Default.Send(new ShowDialogMessage($"Port {disconnected} is physically removed. Closing the connection.", "Serial Port", MessageBoxImage.Error));
            Log.Error("Port {Port} is physycall removed. Close the connection...", disconnected);

            // A failing Close is logged, and the loop goes on to the next port.
            try
            {
                _serialService.Close(disconnected);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error during close the connection {Port}", disconnected);
            }
 
        }
    }
    /// <summary>
    /// Refresh the ports list.
    /// Retrieves the current list of ports from the system.
    /// and updates the ObservableCollection to reflect the current state.
    ///</summary>
    private void RefreshPorts ()
    {

        // Names are read off the UI thread. The blocking Invoke then replaces the collection
        // contents, in the order the system returns them.
        var currentPorts = SerialPort.GetPortNames();

        // Update the ObservableCollection on the UI thread
        App.Current.Dispatcher.Invoke(() =>
        {
            Ports.Clear();
            foreach (var port in currentPorts)
                Ports.Add(port);
        });
    }

    /// <summary>
    /// Release resources (WMI watchers).
    /// </summary>
    public void Dispose ()
    {
        // Each watcher is stopped before it is disposed, so event delivery ends first.
        _insertWatcher?.Stop();
        _insertWatcher?.Dispose();
        _removeWatcher?.Stop();
        _removeWatcher?.Dispose();
    }
}
