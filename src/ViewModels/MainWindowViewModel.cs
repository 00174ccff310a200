/*
 * Keeps one status bar line in step with two sensors' port and open state. The constructor
 * subscribes to both sensors' change notifications, and each notification rebuilds the whole line,
 * so both sensors always appear side by side. Monitoring state is read from the dashboard on each
 * access, not stored here.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel;
using System.Text;

namespace dradavio.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    private readonly SerialPortsViewModel _serialPortsViewModel;
    public readonly DashboardViewModel _dashboardViewModel;

    /// <summary>
    /// Yields false instead of throwing when no dashboard is set.
    /// </summary>
    public bool IsMonitoring => _dashboardViewModel?.IsMonitoring ?? false;
    [ObservableProperty]
    private string statusBarText = string.Empty;

    public MainWindowViewModel(SerialPortsViewModel serialPortsViewModel, DashboardViewModel dashboardViewModel)
    {
        _serialPortsViewModel = serialPortsViewModel;
        _dashboardViewModel = dashboardViewModel;

        // Any property change on either sensor triggers a full rebuild, not only port or
        // open-state changes.
        _serialPortsViewModel.Sensor1.PropertyChanged += OnSensorStatusChanged;
        _serialPortsViewModel.Sensor2.PropertyChanged += OnSensorStatusChanged;

        // Fills the bar at once, before any sensor raises a change.
        UpdateStatusBarText();
    }

    private void OnSensorStatusChanged(object? sender, PropertyChangedEventArgs e)
    {
        UpdateStatusBarText();
    }

    private void UpdateStatusBarText()
    {
        var sb = new StringBuilder();
        sb.Append(FormatSensorStatus(_serialPortsViewModel.Sensor1));
        sb.Append(" | ");
        sb.Append(FormatSensorStatus(_serialPortsViewModel.Sensor2));
        StatusBarText = sb.ToString();
    }

    private string FormatSensorStatus(SensorStatusViewModel sensor)
    {
        // A null or empty port shows as N/A, so a closed sensor without a port reads "<name>: N/A
        // ✖ Disconnected".
        string port = string.IsNullOrEmpty(sensor.SelectedPort) ? "N/A" : sensor.SelectedPort;
        return sensor.IsOpen ? $"{sensor.Name}: {port} ✔ Connected" : $"{sensor.Name}: {port} ✖ Disconnected";
    }
}
