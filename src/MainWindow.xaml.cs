/*
 * The main window: the connection, parameters and dashboard tabs, each bound to its view model, and
 * a status bar bound to MainWindowViewModel.
 */
using System.Windows;
using dradavio.ViewModels;

namespace dradavio;

public partial class MainWindow : Window
{
    public MainWindow(MainWindowViewModel main, SerialPortsViewModel serialPorts, ParametersViewModel parameters)
    {
        InitializeComponent();
        DataContext = main;
        ConnectionTab.DataContext = serialPorts;
        ParametersTab.DataContext = parameters;
        // The dashboard is a public field, which a binding can't reach.
        DashboardTab.DataContext = main._dashboardViewModel;
    }
}
