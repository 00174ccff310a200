/*
 * Starts the program: creates the serial service, both sensor clients and every view model once,
 * shows the main window with them, and shows each ShowDialogMessage as a message box. On exit the
 * serial service closes its ports.
 */
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using dradavio.Clients;
using dradavio.Services;
using dradavio.ViewModels;

namespace dradavio;

public partial class App : Application
{
    private SerialPortService? _serialPortService;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Registered first, so errors raised while the view models start are shown too.
        WeakReferenceMessenger.Default.Register<ShowDialogMessage>(this, (r, m) =>
            Dispatcher.BeginInvoke(() => MessageBox.Show(m.Text, m.Title, MessageBoxButton.OK, m.Icon)));

        _serialPortService = new SerialPortService();
        var fmss = new Fmss01Client(_serialPortService);
        var fmsc = new Fmsc01Client(_serialPortService);

        var serialPorts = new SerialPortsViewModel(fmss, fmsc, _serialPortService);
        var dashboard = new DashboardViewModel(fmss, fmsc, serialPorts);
        // Created now, so it already listens when a port opens and reads that sensor.
        var parameters = new ParametersViewModel(fmss, fmsc, serialPorts);
        var main = new MainWindowViewModel(serialPorts, dashboard);

        MainWindow = new MainWindow(main, serialPorts, parameters);
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _serialPortService?.Dispose();
        base.OnExit(e);
    }
}
