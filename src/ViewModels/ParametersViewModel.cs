/*
 * Backs the parameters screen for two serial sensors. One sensor reports humidity and temperature
 * through the Fmss01 client; the other holds particle-counting settings reached through the Fmsc01
 * client. Port-open flags and a monitoring flag decide whether each sensor's controls are enabled,
 * and a sensor's fields are refreshed automatically when its port opens. Each command writes,
 * resets or restores settings and then reads them back, running inside ExecuteSafeAsync with a
 * callback that closes that sensor's client. Log download runs outside that wrapper, with its own
 * cancellation source, progress reporting and result dialogs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using dradavio.Clients;
using dradavio.Models;
using dradavio.Protocol;
using dradavio.Services;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Windows;

namespace dradavio.ViewModels {
    public partial class ParametersViewModel : SafeViewModelBase {
        /// <summary>
        /// Every FMSS01 command goes through this client and every FMSC01 command through the next
        /// one; each command's close callback targets only its own client.
        /// </summary>
        private readonly Fmss01Client _fmss01client;
        private readonly Fmsc01Client _fmsc01client;
        /// <summary>
        /// Sensor1 supplies the FMSS01 port state and Sensor2 the FMSC01 port state, and their
        /// selected ports are matched against port-status messages to pick which device to read.
        /// </summary>
        private readonly SerialPortsViewModel _serialPortsViewModel;
        /// <summary>
        /// Non-null only while DownloadLogAsync is running; StopDownload cancels through it, and
        /// the finally block clears it so a later stop request does nothing.
        /// </summary>
        private CancellationTokenSource? _ctsDownload;

        // Properties:
        [ObservableProperty]
        private bool isDownloading = false;
        [ObservableProperty]
        private string statusText = string.Empty;
        [ObservableProperty]
        private string estimatedTime = string.Empty;
        [ObservableProperty]
        private double downloadProgress;
        [ObservableProperty]
        private bool isFmss01Open;
        [ObservableProperty]
        private bool isFmsc01Open;
        [ObservableProperty]
        private bool isMonitoring;

        /// <summary>
        /// These are computed, so bindings learn of changes only through the explicit notifications
        /// raised by the partial change hooks below.
        /// </summary>
        public bool IsFmss01Enabled => IsFmss01Open && !IsMonitoring;
        public bool IsFmsc01Enabled => IsFmsc01Open && !IsMonitoring;
        public bool IsInteractionEnabled => IsFmss01Open && !IsMonitoring;

        /// <summary>
        /// The toolkit raises a change only for IsFmss01Open itself, so the dependent enabled flags
        /// must be announced here or bound controls would stay stale.
        /// </summary>
        partial void OnIsFmss01OpenChanged(bool value) {
            OnPropertyChanged(nameof(IsFmss01Enabled));
            OnPropertyChanged(nameof(IsInteractionEnabled));
        }

        partial void OnIsFmsc01OpenChanged(bool value) => OnPropertyChanged(nameof(IsFmsc01Enabled));

        /// <summary>
        /// Monitoring blocks both sensors, so every enabled flag is re-announced.
        /// </summary>
        partial void OnIsMonitoringChanged(bool value) {
            OnPropertyChanged(nameof(IsFmss01Enabled));
            OnPropertyChanged(nameof(IsFmsc01Enabled));
            OnPropertyChanged(nameof(IsInteractionEnabled));
        }



        //Lists:
        public List<AnalogOutputItem> AnalogOutputOptions { get; }
        public List<StandardItem> Standards { get; }
        public List<StartMonitorModeItem> StartMonitorModes { get; }
        public List<ParticleAnalogOutputItem> AnalogOutputs { get; }
        public List<ParticleRs232AutoOutputItem> Rs232AutoOutputs { get; }
        public List<ParticleCommunicationTypeItem> CommunicationType { get; }
        public List<ParticleRs232BaudItem> Rs232Baud { get; }
        public List<ParticleCANSchedulingItem> CANScheduling { get; }
        public List<ParticleCANBaudrateItem> CANBaud { get; }
        public List<ParticleCANAutoDefaultItem> CANAutoDefault { get; }

        public List<AlarmModeItem> AlarmModes { get; }

        [ObservableProperty]
        private AnalogOutputItem selectedAO1Signal;
        [ObservableProperty]
        private AnalogOutputItem selectedAO2Signal;

        /// <summary>
        /// These objects hold the values bound to the screen: reads overwrite them and writes send
        /// whatever they currently contain.
        /// </summary>
        [ObservableProperty]
        private Fmss01SensorViewModel _fmss01S0 = new();
        [ObservableProperty]
        private Fmsc01SensorViewModel _fmsc01S0 = new();

        public ParametersViewModel(Fmss01Client fmss01client, Fmsc01Client fmsc01client, SerialPortsViewModel serialPortsViewModel) {
            _fmss01client = fmss01client;
            _fmsc01client = fmsc01client;
            _serialPortsViewModel = serialPortsViewModel;
            IsDownloading = false;
            // Each list pairs display text with an enum value, and reads map device values back to
            // these items by value with Find.
            AnalogOutputOptions = [
                new AnalogOutputItem("Temperature (T)", AnalogOutput.Temperature),
                new AnalogOutputItem("Relative humidity (RH)", AnalogOutput.RelativeHumidity),
                new AnalogOutputItem("Fixed 4 mA", AnalogOutput.Fixed4mA),
                new AnalogOutputItem("Fixed 12 mA", AnalogOutput.Fixed12mA),
                new AnalogOutputItem("Fixed 20 mA", AnalogOutput.Fixed20mA),
            ];
            Standards = [
                new StandardItem("ISO 4406",ParticleStandard.ISO4406),
                new StandardItem("SAE AS4059",ParticleStandard.SAE_AS4059),
                new StandardItem("NAS 1638", ParticleStandard.NAS1638),
                new StandardItem("GOST", ParticleStandard.GOST),
            ];
            StartMonitorModes = [
                new StartMonitorModeItem("Time Controlled",StartMonitorMode.TimeControlled),
                new StartMonitorModeItem("Digital Input",StartMonitorMode.DigitalInput),
                new StartMonitorModeItem("Rs232",StartMonitorMode.Rs232),
                new StartMonitorModeItem("Automatic",StartMonitorMode.Automatic),
            ];
            AnalogOutputs = [
                new ParticleAnalogOutputItem("Deactivated",ParticleAnalogOutput.Deactivated),
                new ParticleAnalogOutputItem("ISO/SAE 4μm",ParticleAnalogOutput.ISO_SAE_4),
                new ParticleAnalogOutputItem("ISO/SAE 6μm",ParticleAnalogOutput.ISO_SAE_6),
                new ParticleAnalogOutputItem("ISO/SAE 14μm",ParticleAnalogOutput.ISO_SAE_14),
                new ParticleAnalogOutputItem("ISO/SAE 21μm",ParticleAnalogOutput.ISO_SAE_21),
                new ParticleAnalogOutputItem("ISO/SAE Sequential",ParticleAnalogOutput.ISO_SAE_SEQ),
                new ParticleAnalogOutputItem("NAS",ParticleAnalogOutput.NAS),
                new ParticleAnalogOutputItem("GOST",ParticleAnalogOutput.GOST),
            ];
            // Index 0 of this list and the next four lists is an N/A item holding None; reads
            // always select it and the write command skips None, so a setting is sent only after
            // the user picks a real value.
            Rs232AutoOutputs = [
                new ParticleRs232AutoOutputItem("N/A",ParticleRS232AutoOutput.None),
                new ParticleRs232AutoOutputItem("Deactivated",ParticleRS232AutoOutput.Deactivated),
                new ParticleRs232AutoOutputItem("Activated",ParticleRS232AutoOutput.Activated),
            ];
            CommunicationType = [
                new ParticleCommunicationTypeItem("N/A",ParticleCommunicationType.None),
                new ParticleCommunicationTypeItem("RS232",ParticleCommunicationType.Rs232),
                new ParticleCommunicationTypeItem("CAN OPEN",ParticleCommunicationType.CANOpen),
                new ParticleCommunicationTypeItem("AutoDetect",ParticleCommunicationType.AutoDetect),
                new ParticleCommunicationTypeItem("CAN J1939",ParticleCommunicationType.CAN_J1939),
            ];
            Rs232Baud = [
                new ParticleRs232BaudItem("N/A",ParticleRS232Baudrate.None),
                new ParticleRs232BaudItem("9600",ParticleRS232Baudrate._9600),
                new ParticleRs232BaudItem("19200",ParticleRS232Baudrate._19200),
                new ParticleRs232BaudItem("57600",ParticleRS232Baudrate._57600),
                new ParticleRs232BaudItem("115200",ParticleRS232Baudrate._115200),
            ];
            CANScheduling = [
                new ParticleCANSchedulingItem("N/A",ParticleCANScheduling.None),
                new ParticleCANSchedulingItem("Deactivated",ParticleCANScheduling.Deactivated),
                new ParticleCANSchedulingItem("Activated",ParticleCANScheduling.Activated),
            ];
            CANBaud = [
                new ParticleCANBaudrateItem("N/A",ParticleCANBaudrate.None),
                new ParticleCANBaudrateItem("125K",ParticleCANBaudrate._125K),
                new ParticleCANBaudrateItem("250K",ParticleCANBaudrate._250K),
                new ParticleCANBaudrateItem("500K",ParticleCANBaudrate._500K),
                new ParticleCANBaudrateItem("1000K",ParticleCANBaudrate._1000K),
            ];
            CANAutoDefault = [
                new ParticleCANAutoDefaultItem("N/A",ParticleCANAutoDefault.None),
                new ParticleCANAutoDefaultItem("CAN OPEN",ParticleCANAutoDefault.CANOpen),
                new ParticleCANAutoDefaultItem("CAN J1939",ParticleCANAutoDefault.CAN_J1939),
            ];
            // Falls back to Standard when the device reports an alarm mode not listed here.
            AlarmModes = [
                new AlarmModeItem("Standard",ParticleAlarmMode.Standard),
                new AlarmModeItem("Filter Mode",ParticleAlarmMode.Filter),
            ];
            // Shows Temperature on AO1 and relative humidity on AO2 before the first read; these
            // are the same items used as read fallbacks and sent by the FMSS01 factory restore.
            Fmss01S0 = new Fmss01SensorViewModel {
                SelectedAO1Signal = AnalogOutputOptions[0],
                SelectedAO2Signal = AnalogOutputOptions[1]
            };

            // Both ports feed one handler, which recopies both open flags whatever property
            // changed.
            serialPortsViewModel.Sensor1.PropertyChanged += OnSensorStatusChanged;
            serialPortsViewModel.Sensor2.PropertyChanged += OnSensorStatusChanged;
            // The messenger holds this recipient weakly, and setting IsMonitoring runs the change
            // hook that re-announces both enabled flags.
            WeakReferenceMessenger.Default.Register<MonitoringStatusChangedMessage>(this, (r, m) => {
                IsMonitoring = m.Value;
            });
            WeakReferenceMessenger.Default.Register<SerialPortStatusChangedMessage>(this, (r, m) => {
                // Only openings are handled; comparing the port with each sensor's selected port
                // routes the read to the matching client. The read starts without being awaited,
                // inside ExecuteSafeAsync so a failure is shown; it runs before the open's own
                // identification, which closes the port if the device fails it.
                if (m.Value is var (port, isOpen) && isOpen) {
                    if (port == _serialPortsViewModel.Sensor1.SelectedPort)
                        _= ExecuteSafeAsync(() => ReadFmss01Async());
                    else if (port == _serialPortsViewModel.Sensor2.SelectedPort)
                        _= ExecuteSafeAsync(() => ReadFmsc01Async());
                }
            });


        }

        /// <summary>
        /// ObservableProperty setters raise nothing when the value is unchanged, so recopying both
        /// flags on every property change only notifies real transitions.
        /// </summary>
        private void OnSensorStatusChanged(object? sender, PropertyChangedEventArgs e) {
            IsFmss01Open = _serialPortsViewModel.Sensor1.IsOpen;
            IsFmsc01Open = _serialPortsViewModel.Sensor2.IsOpen;
        }

        // FMSS01: 
        [RelayCommand]
        private Task FMSS01S0ReadConfigAsync(CancellationToken ct)
        => ExecuteSafeAsync(() => ReadFmss01Async(ct),
                            () => _fmss01client.Close());

        /// <summary>
        /// Measured values are read before the analog configuration. The default token lets the
        /// port-open handler call this with no token.
        /// </summary>
        private async Task ReadFmss01Async(CancellationToken ct = default) {
            var read = await _fmss01client.ReadValuesAsync(ct);
            Fmss01S0.RH = read.RelativeHumidity;
            Fmss01S0.Temperature = read.Temperature;
            // For example, 1000.5 hours appears as "1 Month 11 Days 16h 30m".
            Fmss01S0.OperatingTime = FormatOperatingTime(read.Hours);
            var cfg = await _fmss01client.ReadAnalogConfigAsync(ct);
            // An unlisted output code falls back to the constructor defaults: index 0 for AO1 and
            // index 1 for AO2.
            Fmss01S0.SelectedAO1Signal = AnalogOutputOptions.Find(x => x.Value == cfg.AO1) ?? AnalogOutputOptions[0];
            Fmss01S0.SelectedAO2Signal = AnalogOutputOptions.Find(x => x.Value == cfg.AO2) ?? AnalogOutputOptions[1];
            Fmss01S0.AHScal = cfg.AHScal;
        }


        [RelayCommand]
        private async Task DownloadLogAsync() {
            // Checked before the dialog opens, so a click during a running download neither
            // prompts nor interferes.
            if (IsDownloading)
                return;
            var sfd = new System.Windows.Forms.SaveFileDialog {
                Filter = "CSV file|*.csv",
                FileName = $"FMSC01_Log_{DateTime.Now:yyyyMMdd_HHmm}.csv"
            };
            // A cancelled dialog returns before any state changes, so no cleanup is needed.
            if (sfd.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;
            // Created before IsDownloading is raised, so a stop request arriving once the UI shows
            // the download already has a source to cancel.
            _ctsDownload = new CancellationTokenSource();
            IsDownloading = true;
            DownloadProgress = 0;
            StatusText = "Operation in progress...";
            EstimatedTime = "";
            try {
                // A count of zero or less ends here with an information dialog; the return still
                // passes through finally, which resets the download state.
                int total = await _fmsc01client.ReadUsedMemoryAsync(_ctsDownload.Token);
                if (total <= 0) {
                    WeakReferenceMessenger.Default.Send(new ShowDialogMessage("No record found in memory.", "Memory Records", Icon: MessageBoxImage.Information));
                    return;
                }

                // Started after the count is read, so the time-remaining estimate measures only
                // the transfer itself.
                var stopwatch = Stopwatch.StartNew();
                // Progress<T> captures the synchronization context it is created on, so this
                // callback updates bound properties on the UI thread. For example, with total 1000
                // and count 250 after 10 s, progress is 25, time per record is 0.04 s, and 750 ×
                // 0.04 = 30 s gives "~00:30 remaining".
                var progress = new Progress<int>(count => {
                    DownloadProgress = (double)count / total * 100;
                    StatusText = $"Downloaded {count:N0} / {total:N0} record";
                    if (count > 0) {
                        // No estimate appears during the first two seconds; until then
                        // EstimatedTime stays empty.
                        if (stopwatch.Elapsed.TotalSeconds > 2) {
                            double elapsedPerRecord = stopwatch.Elapsed.TotalSeconds / count;
                            double remainingSec = (total - count) * elapsedPerRecord;
                            EstimatedTime = $"~{TimeSpan.FromSeconds(remainingSec):mm\\:ss} remaining";
                        }
                    }
                });
                // The client writes the records to the chosen file and reports running counts
                // through progress. A cancellation or communication error reported as a result
                // value is handled by the switch; thrown exceptions go to the catch block.
                var result = await _fmsc01client.DownloadMemoryLogAsync(sfd.FileName, progress, _ctsDownload.Token);
                switch (result) {
                    case DownloadResult.Completed:
                        WeakReferenceMessenger.Default.Send(new ShowDialogMessage("Download complete!", "Memory Records", Icon: MessageBoxImage.Information));
                        break;
                    case DownloadResult.Canceled:
                        WeakReferenceMessenger.Default.Send(new ShowDialogMessage("Download stopped by user.", "Memory Records", Icon: MessageBoxImage.Warning));
                        break;
                    case DownloadResult.Error:
                        WeakReferenceMessenger.Default.Send(new ShowDialogMessage("Download interrupted due to communication error.", "Memory Records", Icon: MessageBoxImage.Error));
                        break;
                }
            }
            catch (Exception ex) {
                // Also catches failures from ReadUsedMemoryAsync, which sits inside the same try.
                WeakReferenceMessenger.Default.Send(new ShowDialogMessage("Error downloading:\n" + ex.Message, "Memory Records", Icon: MessageBoxImage.Error));
            }
            finally {
                // Runs on every path, including the early return for empty memory.
                // DownloadProgress is not reset, so the bar keeps its last value.
                IsDownloading = false;
                _ctsDownload = null;
                StatusText = "";
                EstimatedTime = "";
            }

        }

        /// <summary>
        /// The null-conditional call makes this a no-op when no download is running.
        /// </summary>
        [RelayCommand]
        private void StopDownload() => _ctsDownload?.Cancel();

        [RelayCommand]
        private Task ResetRecordMemoryAsync(CancellationToken ct)
        => ExecuteSafeAsync(async () => {
            await _fmsc01client.ResetMemoryAsync(ct);
            // Calls the command method rather than ReadFmsc01Async, so the refresh runs through
            // ExecuteSafeAsync a second time, nested inside this one.
            await ReadFmsc01S0ParamsAsync(ct);
        }, () => _fmsc01client.Close());




        //FMSS01:
        [RelayCommand]
        private Task FMSS01S0WriteAOAsync(CancellationToken ct)
        => ExecuteSafeAsync(async () => {
            // AO1 is sent before AO2, then the configuration is read back so the screen shows what
            // the device now holds. An exception from the first write ends the lambda before AO2
            // is sent.
            await _fmss01client.SetAO1Async(Fmss01S0.SelectedAO1Signal.Value, ct);
            await _fmss01client.SetAO2Async(Fmss01S0.SelectedAO2Signal.Value, ct);
            await FMSS01S0ReadConfigAsync(ct);
        }, () => _fmss01client.Close());

        [RelayCommand]
        private Task FMSS01S0ResetOperatingTimeAsync(CancellationToken ct)
        => ExecuteSafeAsync(async () => {
            // Rereads the values so OperatingTime shows the reset counter.
            await _fmss01client.ResetOperatingTimeAsync(ct);
            await ReadFmss01Async(ct);
        }, () => _fmss01client.Close());

        [RelayCommand]
        private Task FMSS01S0RestoreFactoryValuesAsync(CancellationToken ct)
        => ExecuteSafeAsync(async () => {
            // Restoring FMSS01 defaults sets only the two analog outputs, using the same
            // Temperature/RH pairing as the constructor.
            await _fmss01client.SetAO1Async(AnalogOutput.Temperature, ct);
            await _fmss01client.SetAO2Async(AnalogOutput.RelativeHumidity, ct);
            await FMSS01S0ReadConfigAsync(ct);
        }, () => _fmss01client.Close());






        //FMSC01:
        [RelayCommand]
        private Task ReadFmsc01S0ParamsAsync(CancellationToken ct)
        => ExecuteSafeAsync(() => ReadFmsc01Async(ct),
                            () => _fmsc01client.Close());

        /// <summary>
        /// All five reads finish before any field is assigned, so an exception in any read leaves
        /// every displayed field unchanged.
        /// </summary>
        private async Task ReadFmsc01Async(CancellationToken ct = default) {
            var cfg = await _fmsc01client.ReadConfigAsync(ct);
            var values = await _fmsc01client.ReadValuesAsync(ct);
            int autoParts = await _fmsc01client.ReadAutoPartsAsync(ct);
            int canNodeId = await _fmsc01client.ReadCANNodeIdAsync(ct);
            int canJ1939Interval = await _fmsc01client.ReadCANJ1939IntervalAsync(ct);

            // Each selector falls back to its first item when the device reports a value that is
            // not in its list.
            Fmsc01S0.Standard = Standards.Find(x => x.Value == cfg.Standard) ?? Standards[0];
            Fmsc01S0.OperatingMode = StartMonitorModes.Find(x => x.Value == cfg.Mode) ?? StartMonitorModes[0];
            Fmsc01S0.Flow = cfg.Flow;
            Fmsc01S0.AnalogOutput = AnalogOutputs.Find(x => x.Value == cfg.AnalogOutput) ?? AnalogOutputs[0];
            Fmsc01S0.AlarmMode = AlarmModes.Find(x => x.Value == cfg.AlarmMode) ?? AlarmModes[0];
            Fmsc01S0.FilterSetting = cfg.FilterSetting;
            Fmsc01S0.MeasureTime = cfg.MeasureTime;
            Fmsc01S0.HoldTime = cfg.HoldTime;
            Fmsc01S0.Alarm4 = cfg.Alarm4;
            Fmsc01S0.Alarm6 = cfg.Alarm6;
            Fmsc01S0.Alarm14 = cfg.Alarm14;
            Fmsc01S0.Alarm21 = cfg.Alarm21;
            Fmsc01S0.AlarmNas = cfg.AlarmNas;
            Fmsc01S0.AlarmGost = cfg.AlarmGost;
            Fmsc01S0.AlarmTemperature = cfg.AlarmTemperature;
            Fmsc01S0.OperatingTime = FormatOperatingTime(values.TimeHours);
            Fmsc01S0.AutoParts = autoParts;
            // The six communication selectors are always reset to their N/A item instead of being
            // read from the device. Combined with the None checks in the write command, a write
            // after a read leaves those device settings untouched unless the user has chosen new
            // values.
            Fmsc01S0.Rs232AutoOutput = Rs232AutoOutputs[0];
            Fmsc01S0.CommunicationType = CommunicationType[0];
            Fmsc01S0.Rs232Baud = Rs232Baud[0];
            Fmsc01S0.CanScheduling = CANScheduling[0];
            Fmsc01S0.CanBaud = CANBaud[0];
            // Node ID and J1939 interval are plain numbers that are actually read, unlike the
            // selectors around them.
            Fmsc01S0.CanNodeID = canNodeId;
            Fmsc01S0.CanAutoDefault = CANAutoDefault[0];
            Fmsc01S0.CanJ1939Interval = canJ1939Interval;
        }

        [RelayCommand]
        private Task WriteFmsc01S0ParamsAsync(CancellationToken ct)
        => ExecuteSafeAsync(async () => {
            // Settings are sent one at a time in this order, and the first exception ends the
            // lambda, so settings after the failing one are not sent. The alarm-style values share
            // SetAlarmAsync and are told apart by the SensorCommand code.
            await _fmsc01client.SetStandardAsync((int)Fmsc01S0.Standard.Value, ct);
            await _fmsc01client.SetStartModeAsync((int)Fmsc01S0.OperatingMode.Value, ct);
            await _fmsc01client.SetFlowAsync(Fmsc01S0.Flow, ct);
            await _fmsc01client.SetAnalogOutputAsync((int)Fmsc01S0.AnalogOutput.Value, ct);
            await _fmsc01client.SetAlarmAsync(SensorCommand.SetAlarmMode, (int)Fmsc01S0.AlarmMode.Value, ct);
            await _fmsc01client.SetAlarmAsync(SensorCommand.SetFilter, Fmsc01S0.FilterSetting, ct);
            await _fmsc01client.SetAlarmAsync(SensorCommand.SetMeasureTime, Fmsc01S0.MeasureTime, ct);
            await _fmsc01client.SetAlarmAsync(SensorCommand.SetHoldTime, Fmsc01S0.HoldTime, ct);
            await _fmsc01client.SetAlarmAsync(SensorCommand.SetAlarm4, Fmsc01S0.Alarm4, ct);
            await _fmsc01client.SetAlarmAsync(SensorCommand.SetAlarm6, Fmsc01S0.Alarm6, ct);
            await _fmsc01client.SetAlarmAsync(SensorCommand.SetAlarm14, Fmsc01S0.Alarm14, ct);
            await _fmsc01client.SetAlarmAsync(SensorCommand.SetAlarm21, Fmsc01S0.Alarm21, ct);
            await _fmsc01client.SetAlarmAsync(SensorCommand.SetAlarmNas, Fmsc01S0.AlarmNas, ct);
            await _fmsc01client.SetAlarmAsync(SensorCommand.SetAlarmGost, Fmsc01S0.AlarmGost, ct);
            await _fmsc01client.SetAlarmAsync(SensorCommand.SetAlarmTemperature, Fmsc01S0.AlarmTemperature, ct);
            await _fmsc01client.SetAutoPartsAsync(Fmsc01S0.AutoParts, ct);
            // A None item stands for "not read, not chosen", so the setting is skipped rather than
            // sent.
            if (Fmsc01S0.Rs232AutoOutput.Value != ParticleRS232AutoOutput.None) {
                await _fmsc01client.SetRS232AutoOutputAsync((int)Fmsc01S0.Rs232AutoOutput.Value, ct);
            }
            if (Fmsc01S0.CommunicationType.Value != ParticleCommunicationType.None) {
                await _fmsc01client.SetCommunicationTypeAsync((int)Fmsc01S0.CommunicationType.Value, ct);
            }
            if (Fmsc01S0.Rs232Baud.Value != ParticleRS232Baudrate.None) {
                await _fmsc01client.SetRS232BaudrateAsync((int)Fmsc01S0.Rs232Baud.Value, ct);
            }
            if (Fmsc01S0.CanScheduling.Value != ParticleCANScheduling.None) {
                await _fmsc01client.SetCANSchedulingAsync((int)Fmsc01S0.CanScheduling.Value, ct);
            }
            if (Fmsc01S0.CanBaud.Value != ParticleCANBaudrate.None) {
                await _fmsc01client.SetCANTransmissionBaudrateAsync((int)Fmsc01S0.CanBaud.Value, ct);
            }
            // Node ID and J1939 interval have no N/A item, so they are always written with the
            // displayed numbers.
            await _fmsc01client.SetCANNodeIdAsync(Fmsc01S0.CanNodeID, ct);
            if (Fmsc01S0.CanAutoDefault.Value != ParticleCANAutoDefault.None) {
                await _fmsc01client.SetCANAutoDefaultAsync((int)Fmsc01S0.CanAutoDefault.Value, ct);
            }
            await _fmsc01client.SetCANJ1939IntervalAsync(Fmsc01S0.CanJ1939Interval, ct);
            // The readback also returns every communication selector to N/A.
            await ReadFmsc01S0ParamsAsync(ct);
        }, () => _fmsc01client.Close());

        [RelayCommand]
        private Task FMSC01S0ResetOperatingTimeAsync(CancellationToken ct)
        => ExecuteSafeAsync(async () => {
            // Only the operating-time counter changes, but the full read refreshes every FMSC01
            // field.
            await _fmsc01client.ResetOperatingTimeAsync(ct);
            await ReadFmsc01S0ParamsAsync(ct);
        }, () => _fmsc01client.Close());

        [RelayCommand]
        private Task FMSC01S0RestoreFactoryValuesAsync(CancellationToken ct)
        => ExecuteSafeAsync(async () => {
            //FMSC01 S0 Operational Parameters Factory Defaults:
            await _fmsc01client.SetStandardAsync(0, ct);
            // Raw integers are sent here instead of the enum items the write command uses, in the
            // same order as that command.
            await _fmsc01client.SetStartModeAsync(0, ct);
            await _fmsc01client.SetFlowAsync(0, ct);
            await _fmsc01client.SetAnalogOutputAsync(5, ct);
            await _fmsc01client.SetAlarmAsync(SensorCommand.SetAlarmMode, 0, ct);
            await _fmsc01client.SetAlarmAsync(SensorCommand.SetFilter, 1, ct);
            await _fmsc01client.SetAlarmAsync(SensorCommand.SetMeasureTime, 60, ct);
            await _fmsc01client.SetAlarmAsync(SensorCommand.SetHoldTime, 10, ct);
            await _fmsc01client.SetAlarmAsync(SensorCommand.SetAlarm4, 0, ct);
            await _fmsc01client.SetAlarmAsync(SensorCommand.SetAlarm6, 0, ct);
            await _fmsc01client.SetAlarmAsync(SensorCommand.SetAlarm14, 0, ct);
            await _fmsc01client.SetAlarmAsync(SensorCommand.SetAlarm21, 0, ct);
            await _fmsc01client.SetAlarmAsync(SensorCommand.SetAlarmNas, 0, ct);
            await _fmsc01client.SetAlarmAsync(SensorCommand.SetAlarmGost, 0, ct);
            await _fmsc01client.SetAlarmAsync(SensorCommand.SetAlarmTemperature, 0, ct);
            await _fmsc01client.SetAutoPartsAsync(200, ct);
            //FMSC01 S0 Communications Parameters Factory Defaults:
            await _fmsc01client.SetRS232AutoOutputAsync(0, ct);
            // Unlike the write command, these communication settings are sent without the None
            // checks.
            await _fmsc01client.SetRS232BaudrateAsync(0, ct);
            await _fmsc01client.SetCANSchedulingAsync(0, ct);
            await _fmsc01client.SetCANTransmissionBaudrateAsync(4, ct);
            await _fmsc01client.SetCANNodeIdAsync(10, ct);
            await _fmsc01client.SetCANAutoDefaultAsync(0, ct);
            await _fmsc01client.SetCANJ1939IntervalAsync(10, ct);
            // The readback shows the restored operational values, while the communication
            // selectors return to N/A.
            await ReadFmsc01S0ParamsAsync(ct);
        }, () => _fmsc01client.Close());





        /// <summary>
        /// NaN or a negative value gives an empty string. The breakdown uses fixed units: 365-day
        /// years and 30-day months.
        /// </summary>
        public static string FormatOperatingTime(double hours) {
            if (double.IsNaN(hours) || hours < 0)
                return string.Empty;
            double totalSeconds = hours * 3600;
            // Math.Round without a mode rounds halves to even, and whole seconds are used from
            // here on. For example, 0.0001 h is 0.36 s, which rounds to 0.
            long sec = (long)Math.Round(totalSeconds);


            // Each unit takes the quotient and leaves the remainder for the next unit. For
            // example, 3601800 s gives 0 years, 1 month with 1009800 s left, 11 days with 59400 s
            // left, 16 h and 30 m.
            long year = sec / 31536000; sec %= 31536000;
            long months = sec / 2592000; sec %= 2592000;
            long days = sec / 86400; sec %= 86400;
            long hrs = sec / 3600; sec %= 3600;
            long min = sec / 60; sec %= 60;

            // Zero-valued units are left out, so gaps are possible: one year plus five days
            // appears as "1 Year 5 Days".
            var parts = new List<string>();
            if (year > 0)
                parts.Add($"{year} Year{(year > 1 ? "s" : "")}");
            if (months > 0)
                parts.Add($"{months} Month{(months > 1 ? "s" : "")}");
            if (days > 0)
                parts.Add($"{days} Day{(days > 1 ? "s" : "")}");
            if (hrs > 0)
                parts.Add($"{hrs}h");
            if (min > 0)
                parts.Add($"{min}m");
            if (sec > 0)
                parts.Add($"{sec}s");

            // Reached for zero hours or anything that rounds to under one second.
            if (parts.Count == 0)
                return "0s";

            return string.Join(" ", parts);
        }



    }
}
