/*
 * Backs a two-sensor connection panel with a port choice, line settings, open and close commands
 * and identification fields per sensor. Opening awaits the sensor's client with the selected port
 * and line settings, then records the port, marks the sensor open and copies model, serial number and
 * firmware into both the sensor view model and this class. The serial service's StatusChanged
 * event drives the way back: when a recorded port reports closed, that sensor's flag, fields and
 * recorded port are reset. Port list changes and sensor property changes refresh AvailablePorts
 * and the four commands' CanExecute.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using dradavio.Clients;
using dradavio.Services;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.Ports;
using System.Windows;

namespace dradavio.ViewModels
{
    public partial class SerialPortsViewModel : SafeViewModelBase
    {
        /// <inheritdoc />
        public SerialPortsViewModel(Fmss01Client fmss, Fmsc01Client fmsc, ISerialPortService serialService) : base()
        {
            // Sensor1 wraps the Fmss01Client and Sensor2 the Fmsc01Client, the same clients the
            // open commands call.
            Sensor1 = new SensorStatusViewModel(fmss, fmss.ExpectedModel);
            Sensor2 = new SensorStatusViewModel(fmsc, fmsc.ExpectedModel);

            BaudRates = Array.AsReadOnly([9600, 19200, 57600, 115200]);
            DataBitsOptions = Array.AsReadOnly([7, 8]);
            // Both sensors start at 9600 baud, no parity, 8 data bits and one stop bit; each
            // default appears in its option list.
            Sensor1BaudRate = 9600;
            Sensor2BaudRate = 9600;
            Sensor1Parity = Parity.None;
            Sensor2Parity = Parity.None;
            Sensor1DataBits = 8;
            Sensor2DataBits = 8;
            Sensor1StopBits = StopBits.One;
            Sensor2StopBits = StopBits.One;


            // Assignment of mandatory services
            _fmsc = fmsc;
            _fmss = fmss;
            _serialService = serialService;

            // Auto-scanning of connected ports
            _portWatcher = new SerialPortWatcher(_serialService);
            // Fills the list once up front, since the handler below only reacts to later changes;
            // this needs _portWatcher assigned just above.
            AddAvailablePorts();

            // Whichever thread raises the change, the rebuild runs on the UI thread, and Invoke
            // waits for it to finish.
            _portWatcher.Ports.CollectionChanged += (_, __) =>
                Application.Current.Dispatcher.Invoke(() => AddAvailablePorts());

            // SerialPort's status has changed.
            _serialService.StatusChanged += OnPortStatusChanged;

            // Registration for sensor status changes for updating command states
            Sensor1.PropertyChanged += OnSensorPropertyChanged;
            // Any property change on either sensor, not only IsOpen, refreshes all four commands.
            Sensor2.PropertyChanged += OnSensorPropertyChanged;
        }

        private readonly Clients.Fmss01Client _fmss;
        private readonly Clients.Fmsc01Client _fmsc;
        private readonly ISerialPortService _serialService;
        private readonly Services.SerialPortWatcher _portWatcher;

        // Current port has opened
        public string CurrentPort1 { get; private set; } = null!;
        /// <summary>
        /// Null until an open succeeds and again after the port reports closed; OnPortStatusChanged
        /// compares event port names against these two.
        /// </summary>
        public string CurrentPort2 { get; private set; } = null!;

        // Lists for UI
        public ReadOnlyCollection<int> BaudRates { get; }
        public ReadOnlyCollection<int> DataBitsOptions { get; }

        // Specific view models for each sensor
        public SensorStatusViewModel Sensor1 { get; }
        public SensorStatusViewModel Sensor2 { get; }


        #region --Sensor 1 related data--

        /// <summary>List of available SerialPorts in the system</summary>
        public ObservableCollection<string> AvailablePorts { get; } = [];

        [ObservableProperty] private bool isConnected;

        /// <summary>
        /// Sensor 1 identification, written by OpenSensor1Async and cleared by
        /// ClearInformationModel and CloseSensor1.
        /// </summary>
        [ObservableProperty]
        private string model = String.Empty;

        [ObservableProperty]
        private string serialNumber = String.Empty;

        [ObservableProperty]
        private string firmware = String.Empty;

        #endregion

        #region --Sensor 2 related data--

        // Lists for UI
        public ReadOnlyCollection<Parity> ParityOptions { get; } =
            new ReadOnlyCollection<Parity>(Enum.GetValues(typeof(Parity)).Cast<Parity>().ToList());
        /// <summary>
        /// Both option lists hold every enum member, ordered by underlying value as Enum.GetValues
        /// returns them.
        /// </summary>
        public ReadOnlyCollection<StopBits> StopBitsOptions { get; } = new ReadOnlyCollection<StopBits>(
            Enum.GetValues(typeof(StopBits)).Cast<StopBits>().ToList());

        [ObservableProperty]
        private string model2 = String.Empty;

        [ObservableProperty]
        private string serialNumber2 = String.Empty;

        [ObservableProperty]
        private string firmware2 = String.Empty;



        [ObservableProperty]
        private int sensor1BaudRate;

        [ObservableProperty]
        private Parity sensor1Parity;

        [ObservableProperty]
        private int sensor1DataBits;

        [ObservableProperty]
        private StopBits sensor1StopBits;

        [ObservableProperty]
        private int sensor2BaudRate;

        [ObservableProperty]
        private Parity sensor2Parity;

        [ObservableProperty]
        private int sensor2DataBits;

        [ObservableProperty]
        private StopBits sensor2StopBits;

        #endregion

        // Initialize the list with actual port names
        private void AddAvailablePorts()
        {
            // Rebuilds the list as a full copy of the watcher's Ports in their order, so removed
            // ports disappear.
            AvailablePorts.Clear();
            foreach (var port in _portWatcher.Ports)
            {
                AvailablePorts.Add(port);
            }
        }

        // Called when the services says: “a port has opened/closed”
        private void OnPortStatusChanged(object? sender, SerialPortEventArgs e)
        {
            // Marshals to the UI thread; both sensors are checked, so one event updates whichever
            // sensor has that port recorded.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // For the sensor 1
                if (e.PortName == CurrentPort1)
                {
                    Sensor1.IsOpen = e.IsOpen;
                    // Only a close clears identification and forgets the port; an open event just
                    // sets the flag.
                    if (!e.IsOpen)
                    {
                        ClearInformationModel();
                        // With the port forgotten, later events for it are ignored until sensor 1
                        // opens again.
                        CurrentPort1 = null!;
                    }
                }

                // For the sensor 2
                if (e.PortName == CurrentPort2)
                {
                    Sensor2.IsOpen = e.IsOpen;
                    if (!e.IsOpen)
                    {
                        ClearInformationModel2();
                        CurrentPort2 = null!;
                    }
                }
            });
        }

        /// <summary>
        /// Called when a sensor's property has changed (usually IsOpen status).
        /// Notifies the UI that the commands should be re-evaluated.
        /// </summary>
        private void OnSensorPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Notifies that commands should be re-evaluated
            OpenSensor1Command.NotifyCanExecuteChanged();
            CloseSensor1Command.NotifyCanExecuteChanged();
            OpenSensor2Command.NotifyCanExecuteChanged();
            CloseSensor2Command.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Clear the Sensor1 information model
        /// </summary>
        private void ClearInformationModel()
        {
            Model = string.Empty;
            SerialNumber = string.Empty;
            Firmware = string.Empty;
        }

        /// <summary>
        /// Clear the Sensor2 information model
        /// </summary>
        private void ClearInformationModel2()
        {
            Model2 = string.Empty;
            SerialNumber2 = string.Empty;
            Firmware2 = string.Empty;
        }

        [RelayCommand(CanExecute = nameof(CanOpenSensor1))]
        private Task OpenSensor1Async() => ExecuteSafeAsync(async () =>
        {
            // Statements after the await run only when the open and identification read complete
            // without throwing.
            var (model, serial, fw) = await _fmss.OpenAndReadIdentificationAsync(Sensor1.SelectedPort!, Sensor1BaudRate, Sensor1Parity, Sensor1DataBits, Sensor1StopBits);

            // CurrentPort1 is updated only after success, so a failed open leaves it as it was.
            CurrentPort1 = Sensor1.SelectedPort!;

            // An successful open operation is informed here because of the timing issue
            Sensor1.IsOpen = true;

            // Update ViewModel of Sensor1 model
            Model = Sensor1.Model = model;
            // Chained assignments set the Sensor1 property first, then the matching property here
            // to the same value.
            SerialNumber = Sensor1.Serial = serial;
            Firmware = Sensor1.Firmware = fw;
        }, onIoError: () =>
        {
            // Failure handler that marks Sensor1 closed and blanks its identification.
            Sensor1.IsOpen = false;
            Sensor1.Model = Sensor1.Serial = Sensor1.Firmware = "";
        });

        /// <summary>
        /// Needs a selected port, sensor 1 closed, and no clash with an open sensor 2: COM3
        /// selected while sensor 2 is open on COM3 gives false, and true once sensor 2 closes.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Major Code Smell", "S2325:Methods and properties that don't access instance data should be static", Justification = "~")]
        private bool CanOpenSensor1() =>
            !String.IsNullOrEmpty(Sensor1.SelectedPort) && !Sensor1.IsOpen &&
            (!Sensor2.IsOpen || Sensor1.SelectedPort != CurrentPort2);

        [RelayCommand(CanExecute = nameof(CanCloseSensor1))]
        private void CloseSensor1()
        {
            // Neither Sensor1.IsOpen nor CurrentPort1 changes here; they reset when the service
            // reports this port closed through StatusChanged.
            _serialService.Close(CurrentPort1);

            ClearInformationModel();
        }

        /// <summary>
        /// Closing is offered exactly while sensor 1 is flagged open.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Major Code Smell", "S2325:Methods and properties that don't access instance data should be static", Justification = "~")]
        private bool CanCloseSensor1() => Sensor1.IsOpen;

        [RelayCommand(CanExecute = nameof(CanOpenSensor2))]
        private Task OpenSensor2Async() => ExecuteSafeAsync(async () =>
        {
            // Same sequence as OpenSensor1Async, using the Fmsc01Client, Sensor2's port and line
            // settings, and the Model2, SerialNumber2 and Firmware2 properties.
            var (model, serial, fw) = await _fmsc.OpenAndReadIdentificationAsync(Sensor2.SelectedPort!, Sensor2BaudRate, Sensor2Parity, Sensor2DataBits, Sensor2StopBits);

            CurrentPort2 = Sensor2.SelectedPort!;

            // An successful open operation is informed here because of the timing issue
            Sensor2.IsOpen = true;

            // Update ViewModel Sensor2 fields
            Model2 = Sensor2.Model = model;
            SerialNumber2 = Sensor2.Serial = serial;
            Firmware2 = Sensor2.Firmware = fw;
        }, onIoError: () =>
        {
            Sensor2.IsOpen = false;
            Sensor2.Model = Sensor2.Serial = Sensor2.Firmware = "";
        });


        /// <summary>
        /// Mirror of CanOpenSensor1: sensor 2 may not open on the port sensor 1 has opened.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Major Code Smell", "S2325:Methods and properties that don't access instance data should be static", Justification = "~")]
        private bool CanOpenSensor2() =>
            !String.IsNullOrEmpty(Sensor2.SelectedPort) && !Sensor2.IsOpen &&
            (!Sensor1.IsOpen || Sensor2.SelectedPort != CurrentPort1);

        [RelayCommand(CanExecute = nameof(CanCloseSensor2))]
        private void CloseSensor2()
        {
            // As in CloseSensor1, the open flag and CurrentPort2 wait for the service's close
            // event.
            _serialService.Close(CurrentPort2);

            ClearInformationModel2();
        }

        /// <summary>
        /// Closing is offered exactly while sensor 2 is flagged open.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Major Code Smell", "S2325:Methods and properties that don't access instance data should be static", Justification = "~")]
        private bool CanCloseSensor2() => Sensor2.IsOpen;
    }
}
