/*
 * Runs one monitoring session for a moisture sensor and a particle counter, and exports or
 * re-imports its results. StartAsync clears the charts and starts two loops without awaiting them,
 * both on one cancellation token. The sample loop reads the sensors, adds points to two OxyPlot
 * models and waits ChartsTime minutes between samples. The health loop re-reads every 5 seconds
 * but plots nothing. Any read failure or lost port goes through StopDueToFaultAsync; reaching
 * ChartsTotalMeasurement samples stops and exports. Exports read values back from the chart series
 * by index, and import rebuilds those series with the same x formula: sample n sits at
 * n*ChartsMeasureSensorTime + (n-1)*ChartsTime minutes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using FastReport.Data;
using FastReport.Export.Pdf;
using FastReport.Table;
using dradavio.Clients;
using dradavio.Models;
using dradavio.Services;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using Serilog;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace dradavio.ViewModels
{
    /// <summary>
    /// Presenta in modo sintetico i dati di temperatura, umidità e
    /// contaminazione in angolo in top del main shell.
    /// </summary>
    public partial class DashboardViewModel : ObservableObject
    {
        // riga delle misure particle counter per il report FastReport
        public class ParticleRow
        {
            /// <summary>
            /// Set from the sample's x position in minutes, truncated to int; the PDF export adds
            /// it as a minute offset to the computed start time.
            /// </summary>
            public int Index { get; set; }
            /// <summary>
            /// Wall-clock time of the UI update for this sample, used only to sort the rows for the
            /// PDF.
            /// </summary>
            public DateTime Timestamp { get; set; }
            /// <summary>
            /// Raw concentration counts copied from the Particles* properties, which already
            /// truncated the reading to long.
            /// </summary>
            public long Particles4um { get; set; }
            public long Particles6um { get; set; }
            public long Particles14um { get; set; }
            public long Particles21um { get; set; }
        }

        // Lock per serializzare l'accesso seriale tra acquisizione e health-check (granularità fine)
        private readonly SemaphoreSlim _ioLock = new(1, 1);

        // misure particle counter da salvare
        private readonly List<ParticleRow> _particleTable = new();

        /// <summary>
        /// Cleared by every stop path. Both loops test it before each iteration, and its change
        /// handler refreshes the Start and Stop command states.
        /// </summary>
        [ObservableProperty] private bool _isMonitoring;
        /// <summary>
        /// Only the four strings compared in UpdateSeriesForStandard and AppendRealDataAsync have
        /// an effect; any other value adds no contamination points and changes no series.
        /// </summary>
        [ObservableProperty] private string _selectedStandard = "ISO 4406";
        /// <summary>
        /// Class strings rebuilt from each particle reading; the ISO string holds the 4, 6 and 14
        /// µm codes only.
        /// </summary>
        [ObservableProperty] private string _contaminationClassIso = "N/A";
        [ObservableProperty] private string _contaminationClassSae = "N/A";
        [ObservableProperty] private string _contaminationClassNas = "N/A";
        [ObservableProperty] private string _contaminationClassGost = "N/A";
        /// <summary>
        /// Latest moisture reading; the CSV temperature and humidity warnings look only at these
        /// two values.
        /// </summary>
        [ObservableProperty] private double _temperature;
        [ObservableProperty] private double _humidity;
        /// <summary>
        /// A limit of 0 means no limit: every check against these values first tests for != 0.
        /// </summary>
        [ObservableProperty] private long _tempHigh;
        [ObservableProperty] private long _tempLow;
        /// <summary>
        /// Defaults to 50, so humidity above 50 % gets a warning star until the user changes it.
        /// </summary>
        [ObservableProperty] private long _humHigh = 50;
        [ObservableProperty] private long _humLow;
        /// <summary>
        /// Compared with whatever series 0 holds for the selected standard: the ISO code, SAE
        /// class, NAS or GOST value. For NAS and GOST it is the only limit checked while
        /// monitoring.
        /// </summary>
        [ObservableProperty] private long _limit4;
        [ObservableProperty] private long _limit6;
        [ObservableProperty] private long _limit14;
        [ObservableProperty] private long _limit21;
        /// <summary>
        /// Raw concentrations from the last reading, truncated to long and copied into
        /// _particleTable for the PDF.
        /// </summary>
        [ObservableProperty] private long _particles4um;
        [ObservableProperty] private long _particles6um;
        [ObservableProperty] private long _particles14um;
        [ObservableProperty] private long _particles21um;
        /// <summary>
        /// Coarse 0–100 value from MapFlowToProgress, in steps of 20.
        /// </summary>
        [ObservableProperty] private long _flow;
        [ObservableProperty] private string _flowStatus = string.Empty;
        [ObservableProperty] private long _chartsTime = 1;                   // intervallo in minuti tra due scansioni consecutive
        [ObservableProperty] private long _chartsMeasureSensorTime = 1;      // durata in minuti della scansione del sensore FMSC01S0 (min 0.1)
        [ObservableProperty] private long _chartsTotalMeasurement = 1;       // numero totale di scansioni da eseguire
        /// <summary>
        /// Recomputed from the three timing values whenever one of them changes, and written to the
        /// CSV and PDF as text.
        /// </summary>
        [ObservableProperty] private string _chartsTotalDuration = "1m";
        /// <summary>
        /// Updated once a second by TickCountdown and set to "0s" by every stop.
        /// </summary>
        [ObservableProperty] private string _remainingTime = "0s";
        /// <summary>
        /// Written to both exports; on import it is cut to 100 characters, and ReportNotes to 2500.
        /// </summary>
        [ObservableProperty] private string _reportName = "-";
        [ObservableProperty] private string _reportNotes = "-";

        /// <summary>
        /// A DispatcherTimer raises Tick on the UI thread, so TickCountdown can set RemainingTime
        /// directly.
        /// </summary>
        private readonly DispatcherTimer _remainingTimer;
        /// <summary>
        /// Replaced on each start. Both loops get its token, and every stop path cancels it.
        /// </summary>
        private CancellationTokenSource _monitoringData;

        // Lock separati per FMSS01S0 e FMSC01S0: evitano deadlock e latenze tra acquisizioni e health-check
        private readonly SemaphoreSlim _moistureLock = new(1, 1);
        /// <summary>
        /// Keeps particle-counter commands from the sample loop, the health loop and StopAsync from
        /// overlapping. Each call takes and releases it separately, so it is not held during the
        /// long scan wait.
        /// </summary>
        private readonly SemaphoreSlim _particleLock = new(1, 1);

        /// <summary>
        /// A successful read resets the miss counter to 0, so a higher value would allow that many
        /// timeouts in a row.
        /// </summary>
        private const int MaxMisses = 1;        // una sola lettura KO causa lo stop (fault-fast)
        /// <summary>
        /// Delay before each health-loop read, in milliseconds.
        /// </summary>
        private const int CheckIntervalMs = 5000; // 5 s di intervallo tra health-check indipendenti

        /// <summary>
        /// Milliseconds by which saving reads overran their expected time. AppendRealDataAsync adds
        /// to it with Interlocked, and the sample loop takes and zeroes it to move _endAcquisition
        /// later.
        /// </summary>
        private long _appendOverheadMs;
        private int _moistureMisses;
        private int _particleMisses;

        /// <summary>
        /// Countdown target. StartCountdown sets it to now plus the planned duration, and the
        /// sample loop moves it later by the measured overhead.
        /// </summary>
        private DateTime _endAcquisition = DateTime.MinValue;
        /// <summary>
        /// Set only on import, so the countdown label shows the planned duration of the imported
        /// run.
        /// </summary>
        private TimeSpan _remainingSpan = TimeSpan.Zero;
        /// <summary>
        /// Number of samples already plotted in this run, which is also the 0-based index of the
        /// next sample. Reset by StartAsync and by import; reaching ChartsTotalMeasurement ends the
        /// run.
        /// </summary>
        private int _sampleIndex;
        /// <summary>
        /// Captured once at start from IsConnected; a sensor that was not connected then is skipped
        /// by AppendRealDataAsync for the whole run.
        /// </summary>
        private bool _monitorMoisture;
        private bool _monitorParticle;

        /// <summary>
        /// Nullable even though the constructor takes non-null clients, and every use checks for
        /// null.
        /// </summary>
        private readonly Fmss01Client? _moistureClient;
        private readonly Fmsc01Client? _particleClient;
        /// <summary>
        /// Source of the port open state; StopDueToFaultAsync also closes ports through its
        /// commands.
        /// </summary>
        private readonly SerialPortsViewModel _serialPortsViewModel;

        /// <summary>
        /// Copies of Sensor1.IsOpen and Sensor2.IsOpen, refreshed on any property change of either
        /// sensor; CanStart needs at least one of them true.
        /// </summary>
        [ObservableProperty] private bool isFmss01Open;
        [ObservableProperty] private bool isFmsc01Open;

        /// <summary>
        /// Builds both plot models before the timer and handlers are wired, because RefreshXAxis at
        /// the end changes their bottom axes. Any property change on either sensor then runs
        /// OnSensorStatusChanged.
        /// </summary>
        public DashboardViewModel(Fmss01Client moistureClient, Fmsc01Client particleClient, SerialPortsViewModel serialPortsViewModel)
        {
            _moistureClient = moistureClient;
            _particleClient = particleClient;
            _serialPortsViewModel = serialPortsViewModel;

            // The axes are built from the default timing values 1, 1, 1; RefreshXAxis later
            // replaces the step and label settings.
            TemperatureHumidityModel = BuildTempHumModel();
            ContaminationModel = BuildContaminationModel();

            // The one-second tick drives TickCountdown. The timer runs only from StartCountdown
            // until a stop or until the countdown reaches zero.
            _remainingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _remainingTimer.Tick += (_, __) => TickCountdown();

            serialPortsViewModel.Sensor1.PropertyChanged += OnSensorStatusChanged;
            serialPortsViewModel.Sensor2.PropertyChanged += OnSensorStatusChanged;

            UpdateChartsTotalDuration();
            RefreshXAxis();
        }

        /// <summary>
        /// Runs for any property change of either sensor, not only IsOpen. It refreshes the
        /// open-state copies and command states. While monitoring, a closed port stops the run only
        /// if that sensor is being read, and the stop always asks to close both ports.
        /// </summary>
        private void OnSensorStatusChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            IsFmss01Open = _serialPortsViewModel.Sensor1.IsOpen;
            IsFmsc01Open = _serialPortsViewModel.Sensor2.IsOpen;
            StartCommand.NotifyCanExecuteChanged();
            StopCommand.NotifyCanExecuteChanged();

            if (IsMonitoring)
            {
                // The both-closed case is tested first so that its message is used instead of one
                // of the single-port messages.
                if (!IsFmss01Open && !IsFmsc01Open)
                {
                    _ = StopDueToFaultAsync("Lost connection on serial ports", true, true);
                    return;
                }
                if (_monitorMoisture && !IsFmss01Open)
                {
                    _ = StopDueToFaultAsync("Lost connection on FMSS01S0.", true, true);
                    return;
                }
                if (_monitorParticle && !IsFmsc01Open)
                {
                    _ = StopDueToFaultAsync("Lost connection on FMSC01S0.", true, true);
                }
            }
        }

        /// <summary>
        /// Dispatcher.Invoke puts the CanExecute refresh on the UI thread whichever thread changed
        /// IsMonitoring, and blocks that thread until the refresh has run.
        /// </summary>
        partial void OnIsMonitoringChanged(bool value)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                StartCommand.NotifyCanExecuteChanged();
                StopCommand.NotifyCanExecuteChanged();
                StopAndExportCommand.NotifyCanExecuteChanged();
            });
        }

        /// <summary>
        /// Only retitles or hides series; points already plotted under the previous standard stay
        /// unchanged.
        /// </summary>
        partial void OnSelectedStandardChanged(string value) => UpdateSeriesForStandard();

        /// <summary>
        /// A change to any of the three timing values rescales both x axes and recomputes
        /// ChartsTotalDuration.
        /// </summary>
        partial void OnChartsTimeChanged(long value) => RefreshXAxis();

        partial void OnChartsMeasureSensorTimeChanged(long value) => RefreshXAxis();

        partial void OnChartsTotalMeasurementChanged(long value) => RefreshXAxis();

        /// <summary>
        /// Called at start, in StopAsync and at the end of StopDueToFaultAsync, so a new run starts
        /// with no counted timeouts.
        /// </summary>
        private void ResetMisses() { _moistureMisses = 0; _particleMisses = 0; }

        /// <summary>
        /// Needs only one open port; StartAsync then chooses which sensors to read from
        /// IsConnected.
        /// </summary>
        private bool CanStart() => !IsMonitoring && (IsFmss01Open || IsFmsc01Open);
        private bool CanStop() => IsMonitoring;
        /// <summary>
        /// Tells AppendRealDataAsync how to handle the particle counter and the result. NewDataSave
        /// runs a full timed scan. The other two only read the counter's current values.
        /// OldDataNoSave also skips every property, chart and counter update.
        /// </summary>
        public enum AppendRealDataOption
        {
            NewDataSave,      // il plot e il datagrid sono aggiornati e tengono il dato appena acquisito
            OldDataSave,      // legge l'ultimo dato senza nuova scansione e lo aggiunge ai grafici
            OldDataNoSave     // il plot e il datagrid NON sono aggiornati
        }

        /// <summary>
        /// Both models are built once in the constructor and never replaced; exports, import and
        /// live plotting reach their series by index.
        /// </summary>
        public PlotModel TemperatureHumidityModel { get; }
        public PlotModel ContaminationModel { get; }

        /// <summary>
        /// Esporta i dati di monitoraggio in CSV e PDF con un unico timestamp.
        /// </summary>
        [RelayCommand]
        private async Task ExportAsync()
        {
            // One timestamp for both files, so CSV and PDF share the same name and end time. The
            // CSV is awaited first: a CSV write exception propagates and the PDF is not made,
            // while PDF errors are caught inside ExportPdf.
            var timestamp = DateTime.Now;
            await ExportCsvAsync(timestamp);
            ExportPdf(timestamp);
        }

        /// <summary>
        /// Esporta un CSV con grafici e misure per il periodo corrente.
        /// </summary>
        [RelayCommand]
        private async Task ExportCsvAsync(DateTime timestamp)
        {
            // Salva sempre in My Documents del user Windows, che é sicuro a livello omologazione
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Valbero DRADAVIO Reports");
            // CreateDirectory does nothing when the folder already exists, so every export can
            // call it.
            Directory.CreateDirectory(folder);
            // Dots stand in for colons, which Windows file names do not allow; ExportPdf builds
            // its name from the same timestamp.
            string filename = $"DRADAVIO_{timestamp:dd-MM-yyyy HH.mm.ss}.csv";
            string filePath = Path.Combine(folder, filename);

            var sb = new StringBuilder();

            // serie di dati dei grafici
            var temp = (LineSeries)TemperatureHumidityModel.Series[0];
            // These casts rely on the series order set in BuildTempHumModel and
            // BuildContaminationModel.
            var hum = (LineSeries)TemperatureHumidityModel.Series[1];
            var cont4 = (LineSeries)ContaminationModel.Series[0];
            var cont6 = (LineSeries)ContaminationModel.Series[1];
            var cont14 = (LineSeries)ContaminationModel.Series[2];
            var cont21 = (LineSeries)ContaminationModel.Series[3];

            sb.AppendLine("Valbero SpA - Hydraulic Contamination Analysis Monitor Report");

            // Report Name
            sb.AppendLine($"Report Name: {ReportName}");

            // Report Notes
            sb.AppendLine($"Report Notes: {ReportNotes}");

            // Date Time inizio e fine misurazioni
            sb.AppendLine($"Start acquisition: {timestamp.AddMinutes(-calculateTotalChartsTime()):dd-MM-yyyy HH.mm.ss}");
            // The start line above is the export time minus the planned duration from
            // calculateTotalChartsTime. For example, 3 measurements of 2 min with 5 min gaps give
            // 3*2 + 2*5 = 16 min before the export time.
            sb.AppendLine($"End acquisition: {timestamp:dd-MM-yyyy HH.mm.ss}");


            sb.AppendLine();
            // ImportCsvAsync looks for the exact lines [SETTINGS] and [DATA], and the text before
            // each colon here must match its switch cases, including the Δ and µ characters.
            // Renaming a label stops that setting from being re-imported.
            sb.AppendLine("[SETTINGS]");
            sb.AppendLine($"Cleanliness Standard: {SelectedStandard}");
            sb.AppendLine($"Temperature Low: {TempLow}");
            sb.AppendLine($"Temperature High: {TempHigh}");
            sb.AppendLine($"Humidity Low: {HumLow}");
            sb.AppendLine($"Humidity High: {HumHigh}");
            sb.AppendLine($"Limit 4µm: {Limit4}");
            sb.AppendLine($"Limit 6µm: {Limit6}");
            sb.AppendLine($"Limit 14µm: {Limit14}");
            sb.AppendLine($"Limit 21µm: {Limit21}");
            sb.AppendLine($"ΔTime Particle Counter Measure [min]: {ChartsMeasureSensorTime}");
            sb.AppendLine($"ΔTime Interval [min]: {ChartsTime}");
            sb.AppendLine($"N. Measurements: {ChartsTotalMeasurement}");
            // durata di tutta la monitoraggio
            sb.AppendLine($"Total Duration: {ChartsTotalDuration}");


            // WARNINGS
            sb.AppendLine();
            sb.AppendLine("[WARNINGS]");
            // The temperature and humidity warnings test only the latest reading; the
            // contamination warnings below scan every plotted point.
            sb.AppendLine(($"Warning Humidity: {((HumHigh != 0 && Humidity > HumHigh) || (HumLow != 0 && Humidity < HumLow) ? $"YES, limits exceeded [{HumLow}, {HumHigh}] %" : "NO")}"));
            sb.AppendLine(($"Warning Temperature: {((TempHigh != 0 && Temperature > TempHigh) || (TempLow != 0 && Temperature < TempLow) ? $"YES, limits exceeded [{TempLow}, {TempHigh}]" : "NO")}"));
            // A point exceeds the limit only when it is strictly greater; a limit of 0 turns the
            // check off.
            sb.AppendLine($"Warning 4µm: {(Limit4 != 0 && cont4.Points.Any(p => p.Y > Limit4) ? $"YES, contamination exceeded {Limit4}" : "NO")}");
            sb.AppendLine($"Warning 6µm: {(Limit6 != 0 && cont6.Points.Any(p => p.Y > Limit6) ? $"YES, contamination exceeded {Limit6}" : "NO")}");
            sb.AppendLine($"Warning 14µm: {(Limit14 != 0 && cont14.Points.Any(p => p.Y > Limit14) ? $"YES, contamination exceeded {Limit14}" : "NO")}");
            sb.AppendLine($"Warning 21µm: {(Limit21 != 0 && cont21.Points.Any(p => p.Y > Limit21) ? $"YES, contamination exceeded {Limit21}" : "NO")}");

            // SENSORS
            sb.AppendLine();
            // With a null client the null-conditional access gives null, which interpolates as an
            // empty field.
            sb.AppendLine("[SENSORS]");
            sb.AppendLine(($"FMSS01S0\tSN:{_moistureClient?.Serial}\tSW:{_moistureClient?.Firmware}"));
            sb.AppendLine(($"FMSC01S0\tSN:{_particleClient?.Serial}\tSW:{_particleClient?.Firmware}"));


            sb.AppendLine();
            sb.AppendLine("[DATA]");
            // Import starts reading two lines after [DATA], so this header row must stay exactly
            // one line.
            sb.AppendLine("Measurement,Temperature,Humidity,Contamination4,Contamination6,Contamination14,Contamination21");


            // ricavo quale sia la serie più lunga di dati nei grafici, e successivamente esporto quella serie di dati fino alla fine, incremento le liste
            int count = Math.Max(Math.Max(temp.Points.Count, hum.Points.Count), Math.Max(Math.Max(cont4.Points.Count, cont6.Points.Count), Math.Max(cont14.Points.Count, cont21.Points.Count)));

            // Invariant culture keeps '.' as the decimal separator, so the values cannot add
            // commas to the row and ParseDouble reads them back on import. Temperature keeps one
            // decimal; the other columns are rounded to whole numbers.
            string fmtTemp(int i) => i < temp.Points.Count ? $"{temp.Points[i].Y.ToString("0.0", CultureInfo.InvariantCulture)}" : "";
            string fmtHum(int i) => i < hum.Points.Count ? $"{hum.Points[i].Y.ToString("0", CultureInfo.InvariantCulture)}" : "";
            string fmt4(int i) => i < cont4.Points.Count ? $"{cont4.Points[i].Y.ToString("0", CultureInfo.InvariantCulture)}" : "";
            string fmt6(int i) => i < cont6.Points.Count ? $"{cont6.Points[i].Y.ToString("0", CultureInfo.InvariantCulture)}" : "";
            string fmt14(int i) => i < cont14.Points.Count ? $"{cont14.Points[i].Y.ToString("0", CultureInfo.InvariantCulture)}" : "";
            string fmt21(int i) => i < cont21.Points.Count ? $"{cont21.Points[i].Y.ToString("0", CultureInfo.InvariantCulture)}" : "";

            // Rows run to the longest series, and shorter series leave empty fields. With 5
            // temperature points and 3 contamination points, rows 4 and 5 have empty contamination
            // columns.
            for (int i = 0; i < count; i++)
            {
                // The first column is the 1-based measurement number, from which import recomputes
                // the x position; the x values themselves are not written.
                sb.AppendLine($"{i + 1},{fmtTemp(i)},{fmtHum(i)},{fmt4(i)},{fmt6(i)},{fmt14(i)},{fmt21(i)}");
            }


            // Scrittura asincrona
            await File.WriteAllTextAsync(filePath, sb.ToString());
        }

        /// <summary>
        /// Esporta un report PDF dei dati correnti.
        /// </summary>
        [RelayCommand]
        private void ExportPdf(DateTime timestamp)
        {
            // Salva sempre in My Documents del user Windows, che é sicuro a livello omologazione
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Valbero DRADAVIO Reports");
            Directory.CreateDirectory(folder);
            // Same folder and name as the CSV, with only the extension changed.
            string filename = $"DRADAVIO_{timestamp:dd-MM-yyyy HH.mm.ss}.pdf";
            string filePath = Path.Combine(folder, filename);

            // Any exception from loading the template through writing the PDF ends in the message
            // box below, so callers never see a PDF failure.
            try
            {
                // The using declaration disposes the report when the try block ends.
                using var report = new FastReport.Report();
                // Relative path, so it is resolved against the process's current directory. The
                // data source, parameter, table and cell names used below must match objects in
                // this template.
                report.Load("Report/report.frx");
                // ottengo le serie di dati dai grafici
                LineSeries tempSeries = (LineSeries)TemperatureHumidityModel.Series[0];
                LineSeries humSeries = (LineSeries)TemperatureHumidityModel.Series[1];
                LineSeries cont4Series = (LineSeries)ContaminationModel.Series[0];
                LineSeries cont6Series = (LineSeries)ContaminationModel.Series[1];
                LineSeries cont14Series = (LineSeries)ContaminationModel.Series[2];
                LineSeries cont21Series = (LineSeries)ContaminationModel.Series[3];

                // One row per sample index, built from the chart series; values missing from a
                // shorter series become 0 here, where the CSV leaves them blank.
                var table = new DataTable("Measurements");

                table.Columns.Add("Index", typeof(int));
                table.Columns.Add("Timestamp", typeof(DateTime));
                table.Columns.Add("Temperature", typeof(double));
                table.Columns.Add("Humidity", typeof(double));
                table.Columns.Add("Cont4", typeof(double));
                table.Columns.Add("Cont6", typeof(double));
                table.Columns.Add("Cont14", typeof(double));
                table.Columns.Add("Cont21", typeof(double));

                DateTime endAcquisition = timestamp; // questa é la data ora dell'export pdf/csv | creo il dato DateTime adesso prima del loop
                // Planned duration is N scans plus N-1 gaps, and Math.Max keeps N = 0 from
                // subtracting a gap. For example, N = 3, scan 2 and gap 5 give 16 minutes.
                double totalCHartMinutes = ChartsTotalMeasurement * ChartsMeasureSensorTime + Math.Max(ChartsTotalMeasurement - 1, 0) * ChartsTime;
                DateTime startAcquisition = endAcquisition.AddMinutes(-totalCHartMinutes);

                // riempio temporary table con i valori dei grafici
                int len = Enumerable.Max(
                            new[] {
                                    tempSeries.Points.Count,
                                    humSeries.Points.Count,
                                    cont4Series.Points.Count,
                                    cont6Series.Points.Count,
                                    cont14Series.Points.Count,
                                    cont21Series.Points.Count
                            });

                // The timing is read when the export runs, so the row times follow the current
                // settings.
                double step = ChartsTime;
                double msr = ChartsMeasureSensorTime;

                for (int i = 0; i < len; i++)
                {
                    // Each row is stamped at the end of its scan. With scan 2 and gap 5, rows 0, 1
                    // and 2 fall at start + 2, + 9 and + 16 minutes, the last being the end time.
                    double pointMinutes = (i + 1) * msr + i * step; // punto osservazione
                    DateTime rowTime = startAcquisition.AddMinutes(pointMinutes);

                    table.Rows.Add(
                                    i + 1,
                                    rowTime,
                                    i < tempSeries.Points.Count ? tempSeries.Points[i].Y : 0,
                                    i < humSeries.Points.Count ? humSeries.Points[i].Y : 0,
                                    i < cont4Series.Points.Count ? cont4Series.Points[i].Y : 0,
                                    i < cont6Series.Points.Count ? cont6Series.Points[i].Y : 0,
                                    i < cont14Series.Points.Count ? cont14Series.Points[i].Y : 0,
                                    i < cont21Series.Points.Count ? cont21Series.Points[i].Y : 0
                                  );
                }

                // FASTREPORT registra la tabella Particle
                var particlesTable = new DataTable("Particles");
                particlesTable.Columns.Add("Index", typeof(int));
                particlesTable.Columns.Add("Timestamp", typeof(DateTime));
                particlesTable.Columns.Add("Particles4um", typeof(long));
                particlesTable.Columns.Add("Particles6um", typeof(long));
                particlesTable.Columns.Add("Particles14um", typeof(long));
                particlesTable.Columns.Add("Particles21um", typeof(long));

                // Rows are renumbered 1..n in timestamp order. Their time is start plus row.Index
                // minutes, so a sample plotted at x = 9 is stamped start + 9.
                int idx = 1;
                foreach (var row in _particleTable.OrderBy(r => r.Timestamp))
                {
                    DateTime rowTime = startAcquisition.AddMinutes(row.Index);
                    particlesTable.Rows.Add(
                        idx++,
                        rowTime,
                        row.Particles4um,
                        row.Particles6um,
                        row.Particles14um,
                        row.Particles21um
                    );
                }

                // Each table is registered and then explicitly enabled so the template's bands can
                // bind to it.
                report.RegisterData(particlesTable, "Particles");
                // Abilita DataSource
                report.GetDataSource("Particles").Enabled = true;


                // FASTREPORTS register
                report.RegisterData(table, "Measurements");
                // Abilita DataSource
                report.GetDataSource("Measurements").Enabled = true;

                // Parameter names must match the parameters declared in the template.
                report.SetParameterValue("ReportName", ReportName);

                // Report Notes
                report.SetParameterValue("ReportNotes", ReportNotes);

                // Date Time inizio e fine misurazioni
                report.SetParameterValue("StartAcq", startAcquisition);
                report.SetParameterValue("EndAcq", endAcquisition);

                // Soglie e standard
                report.SetParameterValue("Standard", SelectedStandard);
                report.SetParameterValue("TempLow", TempLow);
                report.SetParameterValue("TempHigh", TempHigh);
                report.SetParameterValue("HumLow", HumLow);
                report.SetParameterValue("HumHigh", HumHigh);
                report.SetParameterValue("Limit4", Limit4);
                report.SetParameterValue("Limit6", Limit6);
                report.SetParameterValue("Limit14", Limit14);
                report.SetParameterValue("Limit21", Limit21);

                // Info acquisizione
                report.SetParameterValue("ChartsMeasureSensorTime", ChartsMeasureSensorTime);
                report.SetParameterValue("ChartsTime", ChartsTime);
                report.SetParameterValue("ChartsTotalMeasurement", ChartsTotalMeasurement);
                report.SetParameterValue("ChartsTotalDuration", ChartsTotalDuration);

                // Sensori
                report.SetParameterValue("Fmss_sn", _moistureClient?.Serial);
                report.SetParameterValue("Fmss_sw", _moistureClient?.Firmware);
                report.SetParameterValue("Fmsc_sn", _particleClient?.Serial);
                report.SetParameterValue("Fmsc_sw", _particleClient?.Firmware);

                // Forza un aggiornamento del layout dei grafici prima dell'export

                TemperatureHumidityModel.Padding = new OxyThickness(60, 20, 20, 40); // solo se serve!
                // Each chart goes into the report as PNG bytes, rendered off-screen at 2480x1169
                // pixels and 300 dpi. Each one is wrapped in a one-row source with a single
                // Grafico field for the template to bind.
                byte[] tempHumElements;
                using (var ms = new MemoryStream())
                {
                    var exporter = new PngExporter
                    {
                        Width = 2480,
                        Height = 1169,
                        Resolution = 300
                    };
                    exporter.Export(TemperatureHumidityModel, ms);
                    tempHumElements = ms.ToArray();
                }

                report.RegisterData(new[] { new { Grafico = tempHumElements } }, "TempHumidity");
                // Redraws the on-screen view after the off-screen export used the same model.
                TemperatureHumidityModel.InvalidatePlot(true);

                byte[] cont4_6_14_21Elements;
                using (var ms = new MemoryStream())
                {
                    var exporter = new PngExporter
                    {
                        Width = 2480,
                        Height = 1169,
                        Resolution = 300
                    };
                    exporter.Export(ContaminationModel, ms);
                    cont4_6_14_21Elements = ms.ToArray();
                }
                report.RegisterData(new[] { new { Grafico = cont4_6_14_21Elements } }, "Contamination");
                ContaminationModel.InvalidatePlot(true);

                // Nella pagina uno, adatto la tabella per gli Import / export
                if (report.Pages[1] is FastReport.ReportPage page1)
                {
                    // tabella 4 (2 colonne visibili)
                    var table4 = page1.AllObjects.OfType<TableObject>().FirstOrDefault(t => t.Name == "Table4");
                    // Trova le altre celle se serve
                    var cell66 = page1.AllObjects.OfType<TableCell>().FirstOrDefault(c => c.Name == "Cell66");
                    var cell67 = page1.AllObjects.OfType<TableCell>().FirstOrDefault(c => c.Name == "Cell67");
                    var cell68 = page1.AllObjects.OfType<TableCell>().FirstOrDefault(c => c.Name == "Cell68");
                    var cell69 = page1.AllObjects.OfType<TableCell>().FirstOrDefault(c => c.Name == "Cell69");


                    // Columns 4–7 of Table4 are the size columns, and Cell66–Cell69 get their
                    // header texts. NAS and GOST show only column 4 and move the table 100 units
                    // right. A standard matching no branch leaves the template's layout.
                    if (SelectedStandard == "ISO 4406" || SelectedStandard == "SAE AS 4059E")
                    {
                        if (cell66 != null) cell66.Text = "4µm";
                        if (cell67 != null) cell67.Text = "6µm";
                        if (cell68 != null) cell68.Text = "14µm";
                        if (cell69 != null) cell69.Text = "21µm";

                        if (table4 != null)
                        {
                            // Quattro colonne visibili per ISO e SAE
                            table4.Columns[4].Visible = true;
                            table4.Columns[5].Visible = true;
                            table4.Columns[6].Visible = true;
                            table4.Columns[7].Visible = true;
                            table4.Left = 0; // Nessun offset
                        }
                    }
                    else if (SelectedStandard == "NAS 1638")
                    {
                        // Mostra solo una colonna centrata
                        if (cell66 != null) cell66.Text = "NAS";

                        if (table4 != null)
                        {
                            table4.Columns[4].Visible = true;
                            table4.Columns[5].Visible = false;
                            table4.Columns[6].Visible = false;
                            table4.Columns[7].Visible = false;
                            table4.Left = 100; // Offset per centrare
                        }
                    }
                    else if (SelectedStandard == "GOST 17216")
                    {
                        if (cell66 != null) cell66.Text = "GOST";

                        if (table4 != null)
                        {
                            table4.Columns[4].Visible = true;
                            table4.Columns[5].Visible = false;
                            table4.Columns[6].Visible = false;
                            table4.Columns[7].Visible = false;
                            table4.Left = 100; // Offset per centrare
                        }
                    }


                    // tabella 3 logica di visualizzazione a seconda del monitoring standard
                    var table3 = page1.AllObjects.OfType<TableObject>().FirstOrDefault(t => t.Name == "Table3");
                    // Trova le altre celle se serve
                    var cell28 = page1.AllObjects.OfType<TableCell>().FirstOrDefault(c => c.Name == "Cell28");
                    var cell29 = page1.AllObjects.OfType<TableCell>().FirstOrDefault(c => c.Name == "Cell29");
                    var cell30 = page1.AllObjects.OfType<TableCell>().FirstOrDefault(c => c.Name == "Cell30");



                    // Table3 keeps four columns only for ISO; SAE matches neither branch here and
                    // keeps the template's layout.
                    if (SelectedStandard == "ISO 4406")
                    {
                        if (table3 != null)
                        {
                            // Quattro colonne visibili
                            table3.Columns[4].Visible = true;
                            table3.Columns[5].Visible = true;
                            table3.Columns[6].Visible = true;
                            table3.Columns[7].Visible = true;
                            table3.Left = 0; // Nessun offset
                        }
                    }
                    else if (SelectedStandard == "NAS 1638" || SelectedStandard == "GOST 17216")
                    {
                        // Mostra solo una colonna centrata

                        if (table3 != null)
                        {
                            table3.Columns[4].Visible = true;
                            table3.Columns[5].Visible = false;
                            table3.Columns[6].Visible = false;
                            table3.Columns[7].Visible = false;
                            table3.Left = 100; // Offset per centrare
                        }
                    }
                }


                // Prepare must run after all data, parameter and layout changes, because it builds
                // the pages from them.
                report.Prepare();

                // Pictures are embedded as JPEG at quality 40. The using declaration disposes the
                // exporter with the report at the end of the try block.
                using var pdfExport = new PDFExport()
                {
                    Compressed = true,
                    Creator = "Valbero S.p.A.",
                    Author = "Valbero S.p.A.",
                    JpegCompression = true,
                    JpegQuality = 40,
                    PrintOptimized = true
                };

                report.Export(pdfExport, filePath);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Errore durante l'esportazione PDF:\n{ex.Message}", "Export PDF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #region UTILITIES

        /// <summary>
        /// Accepts any numeric style in invariant culture and returns 0 for empty or malformed
        /// text, so blank CSV cells import as 0.
        /// </summary>
        internal static double ParseDouble(string s) => double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0;

        /// <summary>
        /// Strict comparison against the raw limit, with no special case for 0.
        /// </summary>
        private bool AboveLimit4(DataPoint p) => p.Y > Limit4;
        private bool AboveLimit6(DataPoint p) => p.Y > Limit6;
        private bool AboveLimit14(DataPoint p) => p.Y > Limit14;
        private bool AboveLimit21(DataPoint p) => p.Y > Limit21;

        private void UpdateChartsTotalDuration() => ChartsTotalDuration = ComputeDurationString();

        // questa funzione restituisce un nuovo indice compreso da 0 e 100 
        private static long MapFlowToProgress(double flow)
        {
            // Buckets 68000 wide starting at 60000. For example, 150000 falls in [128000, 196000)
            // and gives 40; 332000 and above give 100.
            if (flow < 60000) return 0;
            if (flow < 128000) return 20;
            if (flow < 196000) return 40;
            if (flow < 264000) return 60;
            if (flow < 332000) return 80;
            return 100;
        }


        /// <summary>
        /// Mappa i range corretti di FIndex per ogni stato: 
        /// LOW restituisce &lt; 60000
        /// NORMAL restituisce da 60000 a 400000(incluso)
        /// HIGH restituisce &gt; 400000
        /// </summary>
        private static string MapFlowToStatus(double flow)
        {

            // At the boundaries, 59999 is LOW, 60000 and 400000 are NORMAL, and 400001 is HIGH.
            // Progress is already 100 from 332000, so the bar can be full while the status still
            // says NORMAL.
            if (flow < 60000)
                return "LOW";
            if (flow <= 400000)
                return "NORMAL";
            return "HIGH";

        }

        /// <summary>
        /// Integer minutes. For example, scan 2, gap 5 and 3 measurements give 2*3 + 5*2 = 16,
        /// formatted as "16m 0s". With 0 measurements both terms are 0 and the result is "0m 0s".
        /// </summary>
        private string ComputeDurationString()
        {
            long totalMin = ChartsMeasureSensorTime * ChartsTotalMeasurement + ChartsTime * Math.Max(ChartsTotalMeasurement - 1, 0);
            var ts = TimeSpan.FromMinutes(totalMin);
            return FormatTimeSpan(ts);
        }

        /// <summary>
        /// Drops zero days and hours, drops zero minutes unless there are no days or hours, and
        /// always adds seconds. So 1 h 0 m 5 s prints "1h 5s", 90 s prints "1m 30s", and 1 d 2 h
        /// prints "1d 2h 0s". Fractions of a second are dropped.
        /// </summary>
        private static string FormatTimeSpan(TimeSpan span)
        {
            var parts = new List<string>();
            if (span.Days > 0) parts.Add($"{span.Days}d");
            if (span.Hours > 0) parts.Add($"{span.Hours}h");
            if (span.Minutes > 0 || (span.Days == 0 && span.Hours == 0)) parts.Add($"{span.Minutes}m");
            parts.Add($"{span.Seconds}s");
            return string.Join(" ", parts);
        }

        #endregion

        #region CHARTS FUNCTION INIZIALIZATION & EXTEND CHARTS


        /// <summary>
        /// Reads the timing values at construction time, when they still hold their defaults.
        /// RefreshXAxis, run at the end of the constructor and on every timing change, later
        /// replaces the step and label formatter set here.
        /// </summary>
        private PlotModel BuildTempHumModel()
        {
            var model = new PlotModel
            {
                PlotAreaBorderThickness = new OxyThickness(0),
                IsLegendVisible = true
            };
            model.Legends.Add(new OxyPlot.Legends.Legend { LegendPosition = OxyPlot.Legends.LegendPosition.RightTop });

            // asse X in minuti
            double measure = ChartsMeasureSensorTime; // durata scansione FMSC01S0
            double interval = ChartsTime;                // durata intervallo attesa FMSC01S0
            double majorStep = measure + interval;
            // With the defaults 1, 1, 1 this gives a 1-minute axis with a 2-minute major step.
            double totalMinutes = ChartsTotalMeasurement * measure + Math.Max(ChartsTotalMeasurement - 1, 0) * interval;
            model.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Bottom,
                AbsoluteMinimum = 0,
                Minimum = 0,
                Maximum = totalMinutes,
                MajorStep = majorStep,
                Title = "Time [min]",
                LabelFormatter = d => $"{d:0}m",
                Angle = 90,
                AxisTickToLabelDistance = 8,
                MajorGridlineStyle = OxyPlot.LineStyle.Dash
            });

            // asse Temperatura a sinistra
            model.Axes.Add(BuildYAxis("TempAxis", "Temperature [°C]", 0xB200A64E, AxisPosition.Left));

            // asse Humidity a destra
            model.Axes.Add(BuildYAxis("HumAxis", "Humidity [%]", 0xB2004F9C, AxisPosition.Right));


            // serie temperatura sull’asse TempAxis
            model.Series.Add(BuildLineSeries("Temperature [°C]", "TempAxis", 0xB200A64E));

            // serie humidity sull’asse HumAxis
            model.Series.Add(BuildLineSeries("Humidity [%]", "HumAxis", 0xB2004F9C));

            return model;
        }


        /// <summary>
        /// Same x-axis setup as the temperature chart. One shared left axis carries all four size
        /// series, and only series 0 is used for NAS or GOST.
        /// </summary>
        private PlotModel BuildContaminationModel()
        {

            var model = new PlotModel
            {
                PlotAreaBorderThickness = new OxyThickness(0),
                IsLegendVisible = true
            };
            model.Legends.Add(new OxyPlot.Legends.Legend { LegendPosition = OxyPlot.Legends.LegendPosition.RightTop });

            // asse X in minuti
            double measure = ChartsMeasureSensorTime; // durata scansione FMSC01S0
            double interval = ChartsTime;                // durata intervallo attesa FMSC01S0
            double majorStep = measure + interval;
            double totalMinutes = ChartsTotalMeasurement * measure + Math.Max(ChartsTotalMeasurement - 1, 0) * interval;
            model.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Bottom,
                AbsoluteMinimum = 0,
                Minimum = 0,
                Maximum = totalMinutes,
                MajorStep = majorStep,
                Title = "Time [min]",
                LabelFormatter = d => $"{d:0}m",
                Angle = 90,
                AxisTickToLabelDistance = 8,
                MajorGridlineStyle = OxyPlot.LineStyle.Dash
            });


            // Asse contaminazione
            var cont = new OxyPlot.Axes.LinearAxis
            {
                Position = AxisPosition.Left,
                Key = "ContaminationAxis",
                Title = "Contamination Class",
                AbsoluteMinimum = 0,
                Minimum = 0,
                Maximum = 30,   // piú che sufficiente per il 23/* dei tuoi valori
                MajorStep = 5,
                MajorGridlineStyle = OxyPlot.LineStyle.Dash, // griglia asse Y
                TitleColor = OxyColors.DarkSlateGray,
                TextColor = OxyColors.DarkSlateGray
            };
            // The y range is fixed at 0–30 in steps of 5, so values above 30 are drawn outside the
            // visible area.
            model.Axes.Add(cont);

            // serie contaminazione sull’asse ContaminationAxis
            model.Series.Add(BuildLineSeries("4μm", "ContaminationAxis", 0xFFDC143C));
            // The order 0..3 = 4, 6, 14, 21 µm is relied on by UpdateSeriesForStandard, live
            // plotting, both exports and import.
            model.Series.Add(BuildLineSeries("6μm", "ContaminationAxis", 0xFFFE31CB));
            model.Series.Add(BuildLineSeries("14μm", "ContaminationAxis", 0xFF800080));
            model.Series.Add(BuildLineSeries("21μm", "ContaminationAxis", 0xFFA52A2A));

            return model;
        }

        /// <summary>
        /// Series and annotations reach this axis through the key; line, labels and title share one
        /// colour so each axis matches its series.
        /// </summary>
        private static LinearAxis BuildYAxis(string key, string title, uint color, AxisPosition pos = AxisPosition.Left)
        {
            // Both y axes are fixed at 0–100, and AbsoluteMinimum 0 keeps the user from panning
            // below zero.
            return new LinearAxis
            {
                Position = pos,
                Key = key,
                Title = title,
                AbsoluteMinimum = 0,
                Minimum = 0,
                Maximum = 100,
                MajorStep = 10,
                AxislineColor = OxyColor.FromUInt32(color),
                TextColor = OxyColor.FromUInt32(color),
                TitleColor = OxyColor.FromUInt32(color),
                MajorGridlineStyle = OxyPlot.LineStyle.Dash
            };
        }

        private LineSeries BuildLineSeries(string title, string yAxisKey, uint color)
        {
            // The series reaches its axis through the YAxisKey string, which must equal a Key
            // given to an axis. With interpolation off, the tracker snaps to real samples instead
            // of values between them.
            return new LineSeries
            {
                Title = title,
                YAxisKey = yAxisKey,      // collega alla y-axis
                Color = OxyColor.FromUInt32(color),
                MarkerType = MarkerType.Circle,
                MarkerSize = 3,
                CanTrackerInterpolatePoints = false
            };
        }

        /// <summary>
        /// Series 0 is reused and retitled for the single NAS or GOST value, while ISO and SAE show
        /// all four. Hidden series keep their points, and the exports still write them out.
        /// </summary>
        private void UpdateSeriesForStandard()
        {
            switch (SelectedStandard)
            {
                case "ISO 4406":
                case "SAE AS 4059E":
                    ContaminationModel.Series[0].Title = "4µm";
                    ContaminationModel.Series[1].IsVisible = true;
                    ContaminationModel.Series[2].IsVisible = true;
                    ContaminationModel.Series[3].IsVisible = true;
                    break;

                case "NAS 1638":
                    ContaminationModel.Series[0].Title = "NAS";
                    ContaminationModel.Series[1].IsVisible = false;
                    ContaminationModel.Series[2].IsVisible = false;
                    ContaminationModel.Series[3].IsVisible = false;
                    break;

                case "GOST 17216":
                    ContaminationModel.Series[0].Title = "GOST";
                    ContaminationModel.Series[1].IsVisible = false;
                    ContaminationModel.Series[2].IsVisible = false;
                    ContaminationModel.Series[3].IsVisible = false;
                    break;
            }
            // false because only the display changed; no points were added or removed.
            ContaminationModel.InvalidatePlot(false);
        }



        // Chiamalo dopo ogni modifica di _chartsTime o _chartsTotalMeasurement
        private void RefreshXAxis()
        {
            // Keeps the duration shown on the dashboard in step with the axis end computed below.
            ChartsTotalDuration = ComputeDurationString(); // dashboard

            // stessa formula del BuildModels per coerenza
            double measure = ChartsMeasureSensorTime; // durata scansione FMSC01S0
            double interval = ChartsTime;                // durata intervallo attesa FMSC01S0
            // The x of the last sample. Scan 2, gap 5 and 3 measurements give 16, the same value
            // AppendRealDataAsync computes for the third sample (3*2 + 2*5).
            double xLast = ChartsTotalMeasurement * measure + Math.Max(ChartsTotalMeasurement - 1, 0) * interval;

            foreach (var model in new[] { TemperatureHumidityModel, ContaminationModel })
            {
                // Only a bottom LinearAxis is changed; each model has exactly one from its Build
                // method.
                if (model.Axes.FirstOrDefault(a => a.Position == AxisPosition.Bottom) is not LinearAxis x) continue;

                // Bind esplicito: niente “default”
                x.AbsoluteMinimum = 0;
                x.Minimum = 0;
                x.Maximum = xLast;

                // Ticks fall every minute, but the formatter below blanks every label except 0,
                // the sample positions and the axis end.
                x.MajorStep = 1;         // tick ogni 1 minuto
                x.MinorStep = 1;
                x.Title = "Time [min]";
                // A label shows where d = measure + k*(measure + interval) for a whole k, which
                // are exactly the sample positions. With scan 2 and gap 5 the labels are 0m, 2m,
                // 9m and 16m. The 1e-6 tolerance absorbs floating-point error.
                x.LabelFormatter = d => Math.Abs(d) < 1e-6 ? "0m"
                                 : (d >= measure - 1e-6 &&
                                    Math.Abs(((d - measure) / (measure + interval)) -
                                             Math.Round((d - measure) / (measure + interval))) < 1e-6)
                                        ? $"{d:0}m"
                                        : (Math.Abs(d - xLast) < 1e-6 ? $"{xLast:0}m" : "");

                // Reset drops any user zoom or pan, and Zoom fixes the visible range to 0..xLast.
                x.Reset();
                x.Zoom(x.Minimum, x.Maximum);
                model.InvalidatePlot(false);
            }
        }

        /// <summary>
        /// Planned run length in minutes, or 0 when no measurements are set. The countdown, the CSV
        /// start time and import all use it.
        /// </summary>
        private double calculateTotalChartsTime()
        {
            if (ChartsTotalMeasurement <= 0) return 0;
            return ChartsMeasureSensorTime * ChartsTotalMeasurement + ChartsTime * Math.Max(ChartsTotalMeasurement - 1, 0.0);
        }

        /// <summary>
        /// Dashboard bindings from FMSS01S0
        /// </summary>
        private async Task AppendRealDataAsync(CancellationToken ct, AppendRealDataOption opt = AppendRealDataOption.NewDataSave)
        {
            // INIZIA nuova iterazione di misurazione: con NewDataSave l'atteso include la durata della scansione FMSC01S0
            bool mustStop = false;
            // Handles one sample. It reads the moisture sensor, then for NewDataSave runs a full
            // particle scan: start, wait ChartsMeasureSensorTime minutes, stop, read. It then
            // updates properties, chart points, warning stars and the sample counter on the UI
            // thread. A sensor failure stops the run through StopDueToFaultAsync and returns
            // before anything is plotted.
            var sw = Stopwatch.StartNew();
            // Only the particle scan time counts as expected; the moisture read and the UI work
            // count as overhead.
            var expected = TimeSpan.Zero;
            try
            {
                // acquisizioni condizionate dalla monitoringSensor1 e monitoringSensor2
                MoistureReading? moist = null;
                ParticleReading? part = null;

                #region FMSS01S0

                // Skipped for the whole run when the sensor was not connected at start.
                if (_monitorMoisture)
                {
                    if (_moistureClient != null && _moistureClient.IsConnected)
                    {
                        try
                        {
                            // The lock wait honours ct, but the read gets CancellationToken.None,
                            // so cancelling does not interrupt a read that already holds the lock.
                            await _moistureLock.WaitAsync(ct);
                            // A successful read resets the miss counter. A timeout or I/O error
                            // stops the run; the particle port is closed too only when that sensor
                            // is also being read. Other exception types propagate to the caller.
                            try { moist = await _moistureClient.ReadValuesAsync(CancellationToken.None); _moistureMisses = 0; }
                            finally { _moistureLock.Release(); }
                        }
                        catch (TimeoutException) { if (++_moistureMisses >= MaxMisses) { await StopDueToFaultAsync("No data from FMSS01S0 (timeout).", true, _monitorParticle); Log.Error("No data from FMSS01S0 (timeout)."); return; } }
                        catch (IOException) { await StopDueToFaultAsync("I/O Error on FMSS01S0.", true, _monitorParticle); Log.Error("I/O Error on FMSS01S0."); return; }
                    }
                    else if (IsMonitoring)
                    {
                        // Reached when the client was connected at start but no longer is; the
                        // IsMonitoring test skips the fault once the run has already ended.
                        await StopDueToFaultAsync("FMSS01S0 is not connected.", true, _monitorParticle);
                        Log.Error("FMSS01S0 is not connected.");
                        return;
                    }
                }

                #endregion

                #region FMSC01S0

                if (_monitorParticle)
                {
                    if (_particleClient != null && _particleClient.IsConnected)
                    {
                        try
                        {
                            // OldDataSave and OldDataNoSave only read the counter's current
                            // values; they never start or stop a scan.
                            if (opt == AppendRealDataOption.NewDataSave)
                            {
                                // Counting the scan time as expected means only time beyond it is
                                // recorded as overhead.
                                expected += TimeSpan.FromMinutes(ChartsMeasureSensorTime);
                                await _particleLock.WaitAsync(ct);
                                // The lock is taken separately for start, stop and read and is
                                // free during the scan wait, so health-loop reads can fall between
                                // them.
                                try { await _particleClient.StartMeasurementAsync(CancellationToken.None); }
                                finally { _particleLock.Release(); }

                                // A stop during this wait throws TaskCanceledException, caught
                                // below, and the method returns without plotting.
                                await Task.Delay(TimeSpan.FromMinutes(ChartsMeasureSensorTime), ct);

                                await _particleLock.WaitAsync(ct);
                                try { await _particleClient.StopMeasurementAsync(CancellationToken.None); }
                                finally { _particleLock.Release(); }

                                await _particleLock.WaitAsync(ct);
                                try { part = await _particleClient.ReadValuesAsync(CancellationToken.None); }
                                finally { _particleLock.Release(); }
                            }
                            else if (opt == AppendRealDataOption.OldDataSave)
                            {
                                await _particleLock.WaitAsync(ct);
                                try { part = await _particleClient.ReadValuesAsync(CancellationToken.None); }
                                finally { _particleLock.Release(); }
                            }
                            else if (opt == AppendRealDataOption.OldDataNoSave)
                            {
                                await _particleLock.WaitAsync(ct);
                                try { part = await _particleClient.ReadValuesAsync(CancellationToken.None); }
                                finally { _particleLock.Release(); }
                            }

                            // Reached for all three options after a successful exchange with the
                            // counter.
                            _particleMisses = 0;
                        }
                        catch (TaskCanceledException)
                        {
                            // Cancellazione cooperativa
                            return;
                        }
                        catch (TimeoutException) { if (++_particleMisses >= MaxMisses) { await StopDueToFaultAsync("No data from FMSC01S0 (timeout).", _monitorMoisture, true); Log.Error("No data from FMSC01S0 (timeout)."); return; } }
                        catch (IOException) { await StopDueToFaultAsync("I/O error on FMSC01S0.", _monitorMoisture, true); Log.Error("I/O error on FMSC01S0."); return; }
                    }
                    else if (IsMonitoring)
                    {
                        await StopDueToFaultAsync("FMSC01S0 is not conncted.", _monitorMoisture, true);
                        Log.Error("FMSC01S0 is not conncted.");
                        return;
                    }
                }

                #endregion

                // With no reading at all, nothing is plotted and _sampleIndex does not advance.
                if (moist == null && part == null) return;

                // Health-loop reads end here and change no properties, charts or counters, so they
                // serve only to detect faults.
                if (opt != AppendRealDataOption.OldDataNoSave)
                {
                    // Calcolo x-axis in minuti reali
                    var i = _sampleIndex + 1; // 1-based

                    // The x of sample i (1-based) is the end of its scan: i scans plus i-1 gaps.
                    // With scan 2 and gap 5 the samples sit at 2, 9 and 16 minutes, matching the
                    // axis labels and the PDF row times.
                    double xMin = i * ChartsMeasureSensorTime + _sampleIndex * ChartsTime;

                    // Invoke runs this block on the UI thread and waits for it, because it changes
                    // bound properties and plot models. mustStop is set inside the block and read
                    // after the finally.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        #region FMSS01S0 - T/RH

                        // Temperature, humidity and particle values of one sample share the same
                        // x. The series stay aligned by index only while every monitored sensor
                        // delivers each time, and the exports pair values by index.
                        if (moist != null)
                        {
                            Temperature = moist.Temperature;
                            Humidity = moist.RelativeHumidity;

                            (TemperatureHumidityModel.Series[0] as LineSeries)!.Points.Add(new DataPoint(xMin, moist.Temperature));
                            (TemperatureHumidityModel.Series[1] as LineSeries)!.Points.Add(new DataPoint(xMin, moist.RelativeHumidity));

                            // Evidenzia a quale punto si é registrato un warning
                            // annotazione su temperatura
                            if ((TempHigh != 0 && moist.Temperature > TempHigh) || (TempLow != 0 && moist.Temperature < TempLow))
                            {
                                // A red star marks a reading outside either limit; each limit is
                                // ignored while it is 0.
                                TemperatureHumidityModel.Annotations.Add(new PointAnnotation
                                {
                                    X = xMin,
                                    Y = moist.Temperature,
                                    YAxisKey = "TempAxis",     // COLLEGA AL VERO ASSE
                                    Shape = MarkerType.Star,
                                    Size = 8,
                                    Fill = OxyColors.Red,
                                    Stroke = OxyColors.Red,
                                    StrokeThickness = 1
                                });
                            }

                            // annotazione su humidity
                            if ((HumHigh != 0 && moist.RelativeHumidity > HumHigh) || (HumLow != 0 && moist.RelativeHumidity < HumLow))
                            {
                                TemperatureHumidityModel.Annotations.Add(new PointAnnotation
                                {
                                    X = xMin,
                                    Y = moist.RelativeHumidity,
                                    YAxisKey = "HumAxis",      // COLLEGA AL VERO ASSE
                                    Shape = MarkerType.Star,
                                    Size = 8,
                                    Fill = OxyColors.Red,
                                    Stroke = OxyColors.Red,
                                    StrokeThickness = 1
                                });
                            }
                            // true so OxyPlot picks up the newly added points.
                            TemperatureHumidityModel.InvalidatePlot(true);
                        }

                        #endregion

                        #region FMSC01S0 - Particle Concentration

                        // Particle readings update the flow values, raw counts, class strings and
                        // chart. This is the only place _particleTable is filled for the PDF.
                        if (part != null)
                        {
                            // flow per sensore flow (se lo vuoi aggiornare sempre)
                            Flow = MapFlowToProgress(part.FIndex);

                            // aggiorna il flow status
                            FlowStatus = MapFlowToStatus(part.FIndex);

                            // Update Particle Counter Data 4 6 14 21
                            Particles4um = (long)part.Conc4um;
                            Particles6um = (long)part.Conc6um;
                            Particles14um = (long)part.Conc14um;
                            Particles21um = (long)part.Conc21um;


                            //  for FastReports particle data
                            _particleTable.Add(new ParticleRow
                            {
                                Index = (int)xMin,
                                Timestamp = DateTime.Now,
                                Particles4um = Particles4um,
                                Particles6um = Particles6um,
                                Particles14um = Particles14um,
                                Particles21um = Particles21um
                            });


                            // ISO codes are truncated to int for plotting and display; the SAE,
                            // NAS and GOST values are used as received.
                            var iso4 = (int)part.Iso4um;
                            var iso6 = (int)part.Iso6um;
                            var iso14 = (int)part.Iso14um;
                            var iso21 = (int)part.Iso21um;

                            var sae4 = part.Sae4um;
                            var sae6 = part.Sae6um;
                            var sae14 = part.Sae14um;
                            var sae21 = part.Sae21um;

                            var nas = part.Nas;
                            var gost = part.Gost;

                            ContaminationClassIso = $"{iso4}/{iso6}/{iso14}";
                            ContaminationClassSae = $"A{sae4}/B{sae6}/C{sae14}/D{sae21}";
                            ContaminationClassNas = $"{nas}";
                            ContaminationClassGost = $"{gost}";

                            // These four values start as the ISO codes and are replaced for SAE
                            // (all four) or NAS and GOST (lastVal only). The limit checks below
                            // compare them, so Limit4..Limit21 are in the units of the selected
                            // standard.
                            long lastVal = iso4;
                            long val6 = iso6;
                            long val14 = iso14;
                            long val21 = iso21;
                            ContaminationModel.InvalidatePlot(true);

                            // Only the selected standard's values are plotted: all four series for
                            // ISO and SAE, series 0 only for NAS and GOST.
                            if (SelectedStandard == "ISO 4406")
                            {
                                (ContaminationModel.Series[0] as LineSeries)!.Points.Add(new DataPoint(xMin, iso4));
                                (ContaminationModel.Series[1] as LineSeries)!.Points.Add(new DataPoint(xMin, iso6));
                                (ContaminationModel.Series[2] as LineSeries)!.Points.Add(new DataPoint(xMin, iso14));
                                (ContaminationModel.Series[3] as LineSeries)!.Points.Add(new DataPoint(xMin, iso21));

                            }
                            else if (SelectedStandard == "SAE AS 4059E")
                            {
                                lastVal = sae4; val6 = sae6; val14 = sae14; val21 = sae21;
                                (ContaminationModel.Series[0] as LineSeries)!.Points.Add(new DataPoint(xMin, sae4));
                                (ContaminationModel.Series[1] as LineSeries)!.Points.Add(new DataPoint(xMin, sae6));
                                (ContaminationModel.Series[2] as LineSeries)!.Points.Add(new DataPoint(xMin, sae14));
                                (ContaminationModel.Series[3] as LineSeries)!.Points.Add(new DataPoint(xMin, sae21));

                            }
                            else if (SelectedStandard == "NAS 1638")
                            {
                                lastVal = nas;
                                (ContaminationModel.Series[0] as LineSeries)!.Points.Add(new DataPoint(xMin, nas));

                            }
                            else if (SelectedStandard == "GOST 17216")
                            {
                                lastVal = gost;
                                (ContaminationModel.Series[0] as LineSeries)!.Points.Add(new DataPoint(xMin, gost));

                            }

                            // for assessment con i limiti dati in input possiamo aggiungere una visualizzazione dei warnings
                            if (SelectedStandard == "ISO 4406" || SelectedStandard == "SAE AS 4059E")
                            {
                                // --- Trasformazioni + Limiti su ogni serie ---
                                if (Limit4 != 0 && lastVal > Limit4)
                                {
                                    // Same star style as the temperature chart, placed at the
                                    // plotted value on the contamination axis.
                                    ContaminationModel.Annotations.Add(new PointAnnotation
                                    {
                                        X = xMin,
                                        Y = lastVal,
                                        YAxisKey = "ContaminationAxis", // COLLEGA ALL’ASSE CORRETTO
                                        Shape = MarkerType.Star,
                                        Size = 8,
                                        Fill = OxyColors.Red,
                                        Stroke = OxyColors.Red,
                                        StrokeThickness = 1
                                    });
                                }
                                if (Limit6 != 0 && val6 > Limit6)
                                {
                                    ContaminationModel.Annotations.Add(new PointAnnotation
                                    {
                                        X = xMin,
                                        Y = val6,
                                        YAxisKey = "ContaminationAxis", // COLLEGA ALL’ASSE CORRETTO
                                        Shape = MarkerType.Star,
                                        Size = 8,
                                        Fill = OxyColors.Red,
                                        Stroke = OxyColors.Red,
                                        StrokeThickness = 1
                                    });
                                }
                                if (Limit14 != 0 && val14 > Limit14)
                                {
                                    ContaminationModel.Annotations.Add(new PointAnnotation
                                    {
                                        X = xMin,
                                        Y = val14,
                                        YAxisKey = "ContaminationAxis", // COLLEGA ALL’ASSE CORRETTO
                                        Shape = MarkerType.Star,
                                        Size = 8,
                                        Fill = OxyColors.Red,
                                        Stroke = OxyColors.Red,
                                        StrokeThickness = 1
                                    });
                                }
                                if (Limit21 != 0 && val21 > Limit21)
                                {
                                    ContaminationModel.Annotations.Add(new PointAnnotation
                                    {
                                        X = xMin,
                                        Y = val21,
                                        YAxisKey = "ContaminationAxis", // COLLEGA ALL’ASSE CORRETTO
                                        Shape = MarkerType.Star,
                                        Size = 8,
                                        Fill = OxyColors.Red,
                                        Stroke = OxyColors.Red,
                                        StrokeThickness = 1
                                    });
                                }
                            }
                            else if (SelectedStandard == "NAS 1638" || SelectedStandard == "GOST 17216")
                            {
                                // NAS and GOST plot a single value, so only Limit4 applies to it.
                                if (Limit4 != 0 && lastVal > Limit4)
                                {
                                    ContaminationModel.Annotations.Add(new PointAnnotation
                                    {
                                        X = xMin,
                                        Y = lastVal,
                                        YAxisKey = "ContaminationAxis", // COLLEGA ALL’ASSE CORRETTO
                                        Shape = MarkerType.Star,
                                        Size = 8,
                                        Fill = OxyColors.Red,
                                        Stroke = OxyColors.Red,
                                        StrokeThickness = 1
                                    });
                                }
                            }

                            ContaminationModel.InvalidatePlot(true);
                        }

                        #endregion

                        // Counted once per saved sample, whichever sensors supplied it. With N =
                        // 3, the third sample brings the count to 3 and ends the run after the
                        // finally block.
                        _sampleIndex++;
                        if (_sampleIndex >= ChartsTotalMeasurement) mustStop = true;
                    });
                }
            }
            finally
            {
                // Telemetria overhead opzionale
                sw.Stop();
                // Overhead is recorded only for saving reads; health-loop reads run every 5
                // seconds and would otherwise keep pushing the countdown end later.
                if (opt == AppendRealDataOption.NewDataSave || opt == AppendRealDataOption.OldDataSave)
                {
                    var actual = sw.Elapsed - expected;
                    // Only a positive overrun is added; Interlocked matches the sample loop's
                    // Interlocked.Exchange. For example, a 2-minute scan that took 2 min 3.5 s
                    // adds 3500 ms.
                    if (actual > TimeSpan.Zero)
                        Interlocked.Add(ref _appendOverheadMs, (long)actual.TotalMilliseconds);
                }
            }
            // FINE iterazione di misura (NewDataSave)

            if (mustStop)
            {
                // Stopping first ends the counter's scan and clears IsMonitoring before the files
                // are written, so the export reads finished series and the loop exits on its next
                // check.
                await StopAsync();

                await ExportAsync();
            }
        }

        /// <summary>
        /// Ciclo del FMSS01S0 e FMSC01S0 con acquisizione misurazioni e timer FastReports 
        /// </summary>
        private async Task MonitoringSampleLoopAsync(CancellationToken ct)
        {
            // Starts the countdown from the planned total, then loops: one sample, a stop check, a
            // wait of ChartsTime minutes, and the countdown end moved by the overhead gathered
            // meanwhile. After the last sample AppendRealDataAsync has already stopped the run, so
            // the check below exits before another wait.
            StartCountdown();

            while (IsMonitoring && !ct.IsCancellationRequested)
            {
                await AppendRealDataAsync(ct); // acquisizione + update UI

                if (!IsMonitoring || ct.IsCancellationRequested) break;

                // Cancelling the token ends this wait by throwing TaskCanceledException, which
                // ends the loop task.
                await Task.Delay(TimeSpan.FromMinutes(ChartsTime), ct);

                // Exchange reads and zeroes the overhead in one step, so nothing added at the same
                // time is lost or counted twice.
                var overhead = Interlocked.Exchange(ref _appendOverheadMs, 0);

                if (overhead > 0)
                {
                    _endAcquisition = _endAcquisition.AddMilliseconds(overhead);
                }
            }
        }

        /// <summary>
        /// Used by every stop path, and by the countdown itself when it reaches zero.
        /// </summary>
        private void StopTickCount()
        {
            // per il count in caso di aborted measurement
            RemainingTime = "0s";
            _remainingTimer.Stop();
        }

        private void StartCountdown()
        {
            // Based only on the planned duration; later the sample loop moves it by the measured
            // overhead.
            _endAcquisition = DateTime.Now.AddMinutes(calculateTotalChartsTime());

            _remainingTimer.Start();
        }

        /// <summary>
        /// Runs on the UI thread every second and stops the timer itself at the end, so the label
        /// stays at "0s".
        /// </summary>
        private void TickCountdown()
        {
            var remaining = _endAcquisition - DateTime.Now;

            if (remaining <= TimeSpan.Zero)
            {
                StopTickCount();
                return;
            }

            RemainingTime = FormatTimeSpan(remaining);
        }


        /// <summary>
        /// Clears IsMonitoring and cancels both loops first, so no new reads start. Then it shows
        /// the reason without waiting for the dialog, tries to stop the particle scan and closes
        /// the requested ports on the UI thread. It always announces that monitoring is off. It
        /// does not export.
        /// </summary>
        private async Task StopDueToFaultAsync(string reason, bool closeSensor1, bool closeSensor2)
        {
            IsMonitoring = false;
            // Cancelling wakes the sample loop's interval or scan wait and any pending lock waits
            // that use the token.
            _monitoringData?.Cancel();
            StopTickCount();

            // Notifica UI
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                // BeginInvoke queues the message and returns, so the stop sequence continues while
                // the dialog is shown.
                WeakReferenceMessenger.Default.Send(new ShowDialogMessage(reason, "Monitoring", MessageBoxImage.Warning));
            });


            try
            {
                // Ferma il FMSC01S0 e chiude le porte dei sensori con seriale corretta
                if (_particleClient != null && _particleClient.IsConnected)
                {
                    // WaitAsync(0) takes the lock only if it is free right now. Otherwise the stop
                    // command is sent without the lock instead of waiting; errors from it are
                    // ignored either way.
                    if (await _particleLock.WaitAsync(0))
                    {
                        try
                        {
                            await _particleClient.StopMeasurementAsync();
                        }
                        catch {; }
                        finally
                        {
                            _particleLock.Release();
                        }
                    }
                    else
                    {
                        try
                        {
                            await _particleClient.StopMeasurementAsync();
                        }
                        catch {; }
                    }
                }

                // Le chiusure dei port vanno fatte a UI thread perché i sensori vengono modificati 
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // If closing raises the sensors' PropertyChanged, OnSensorStatusChanged finds
                    // IsMonitoring already false and only refreshes the copies and command states.
                    if (closeSensor1 && _serialPortsViewModel.Sensor1.IsOpen) _serialPortsViewModel.CloseSensor1Command.Execute(null);
                    if (closeSensor2 && _serialPortsViewModel.Sensor2.IsOpen) _serialPortsViewModel.CloseSensor2Command.Execute(null);

                });
            }
            finally
            {
                // In finally, so listeners learn that monitoring ended even when stopping the
                // counter or closing a port throws.
                WeakReferenceMessenger.Default.Send(new MonitoringStatusChangedMessage(false));
                ResetMisses();
            }
        }

        /// <summary>
        /// Comando di Start Monitoring
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanStart))]
        private async Task StartAsync()
        {
            // Set first, so OnIsMonitoringChanged disables Start before the awaits below let the
            // UI run again.
            IsMonitoring = true;
            // A fresh source for each run; every path that ends a run cancels the previous one.
            _monitoringData = new CancellationTokenSource();

            // assicurarsi che in base a quante sonde siano connesse vengano attivati i flag
            _monitorMoisture = _moistureClient?.IsConnected ?? false;
            _monitorParticle = _particleClient?.IsConnected ?? false;


            ResetMisses();


            // pulisci il grafico
            foreach (var s in TemperatureHumidityModel.Series.Cast<LineSeries>()) s.Points.Clear();
            // Clearing points, annotations and the particle table starts each run empty, so
            // exports describe only this run.
            foreach (var s in ContaminationModel.Series.Cast<LineSeries>()) s.Points.Clear();
            TemperatureHumidityModel.Annotations.Clear();
            ContaminationModel.Annotations.Clear();
            // Clear table measurements per FastReports
            _particleTable.Clear();

            _sampleIndex = 0;
            Application.Current.Dispatcher.Invoke(() =>
            {
                TemperatureHumidityModel.InvalidatePlot(true);
                ContaminationModel.InvalidatePlot(true);
            });

            // setto bi-dir per S232 e ottengo stop se stia già misurando.
            if (_particleClient?.IsConnected == true)
            {
                try
                {
                    // Sets the start mode, sets auto-output to 0 and stops any scan already
                    // running, so the first NewDataSave cycle starts from a stopped counter. No
                    // lock is needed because the loops have not started yet. Failures are only
                    // logged, and monitoring starts anyway.
                    await _particleClient.SetStartModeAsync(StartMonitorMode.Rs232);
                    await _particleClient.SetRS232AutoOutputAsync(0);
                    await _particleClient.StopMeasurementAsync();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error starting FMSC01S0 measurement");
                }
            }

            // Both loops below share one token, so any stop ends both. StartAsync returns as soon
            // as they are launched, so the command is not busy for the length of the run.
            WeakReferenceMessenger.Default.Send(new MonitoringStatusChangedMessage(true));

            // Il ciclo principale "asserisce" la connessione del sensore monitorato,
            _ = MonitoringSampleLoopAsync(_monitoringData.Token);

            // E avvia un health-check periodico indipendente
            _ = MonitoringHealthLoopAsync(_monitoringData.Token);
        }


        /// <summary>
        /// Reads the monitored sensors every 5 s with OldDataNoSave, so a lost or failing sensor
        /// stops the run even during the sample loop's long wait. Its reads wait on the per-sensor
        /// locks behind the sample loop's calls.
        /// </summary>
        private async Task MonitoringHealthLoopAsync(CancellationToken ct)
        {
            while (IsMonitoring && !ct.IsCancellationRequested)
            {
                // 5 s tra due controlli indipendenti
                try
                {
                    await Task.Delay(CheckIntervalMs, ct);

                    // Cancellation during the delay or a lock wait surfaces as
                    // TaskCanceledException and ends the loop.
                    await AppendRealDataAsync(ct, AppendRealDataOption.OldDataNoSave);
                }
                catch (TaskCanceledException)
                {
                    // Cancellazione cooperativa. Manteniamo la latching semantics.
                    break;
                }

            }
        }



        /// <summary>
        /// Used for a user stop and for the end of a run. It waits for the particle lock, so a read
        /// in progress finishes before the stop command is sent; errors from that command are
        /// ignored. Ports stay open and the charts keep their data.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanStop))]
        private async Task StopAsync()
        {
            IsMonitoring = false;
            _monitoringData?.Cancel();
            StopTickCount();

            // Ferma il dispositivo di misura contaminazione
            if (_particleClient?.IsConnected == true)
            {
                await _particleLock.WaitAsync();
                try { await _particleClient.StopMeasurementAsync(); }
                catch {; }
                finally { _particleLock.Release(); }
            }

            WeakReferenceMessenger.Default.Send(new MonitoringStatusChangedMessage(false));
            ResetMisses();
        }


        [RelayCommand(CanExecute = nameof(CanStop))]
        private async Task StopAndExportAsync()
        {
            // Same stop steps as StopAsync, then exports the current series; the charts are not
            // cleared, so the files hold everything plotted so far.
            IsMonitoring = false;
            _monitoringData?.Cancel();
            StopTickCount();

            // Ferma il dispositivo di misura contaminazione
            if (_particleClient?.IsConnected == true)
            {
                await _particleLock.WaitAsync();
                try { await _particleClient.StopMeasurementAsync(); }
                catch {; }
                finally { _particleLock.Release(); }
            }

            WeakReferenceMessenger.Default.Send(new MonitoringStatusChangedMessage(false));
            await ExportAsync();
        }



        [RelayCommand]
        private async Task ImportCsvAsync()
        {
            // Reads a file in the format ExportCsvAsync writes.
            var dlg = new OpenFileDialog { Filter = "CSV files (*.csv)|*.csv" };
            if (dlg.ShowDialog() != true) return;

            var lines = await File.ReadAllLinesAsync(dlg.FileName);
            if (lines.Length == 0) return;


            // localizza le sezioni
            int settIdx = Array.IndexOf(lines, "[SETTINGS]");
            int dataIdx = Array.IndexOf(lines, "[DATA]");
            // Array.IndexOf needs the markers as whole lines, exact and untrimmed; without both,
            // nothing is changed.
            if (settIdx == -1 || dataIdx == -1) return; // file malformato

            // ricavo reportname e reportnotes
            ReportName = lines.FirstOrDefault(l => l.StartsWith("Report Name:"))?.Split(':', 2).Last().Trim() ?? "-";
            // Takes the first line starting with the label anywhere in the file and splits on the
            // first colon only, so colons in the value survive; a missing line gives "-".
            if (ReportName.Length > 100) ReportName = ReportName[..100];

            // ricavo reportnotes
            ReportNotes = lines.FirstOrDefault(l => l.StartsWith("Report Notes:"))?.Split(':', 2).Last().Trim() ?? "-";
            if (ReportNotes.Length > 2500) ReportNotes = ReportNotes[..2500];


            // parsing SETTINGS
            for (int i = settIdx + 1; i < lines.Length && !lines[i].StartsWith("["); i++)
            {
                // Reads key: value lines up to the next line starting with '['. Blank lines and
                // lines without a colon are skipped, and unknown keys are ignored.
                var line = lines[i];
                if (string.IsNullOrWhiteSpace(line)) continue;
                var parts = line.Split(':', 2);
                if (parts.Length < 2) continue;

                var key = parts[0].Trim();
                var val = parts[1].Trim();

                switch (key)
                {
                    case "Cleanliness Standard":
                        // Stored as read, which runs UpdateSeriesForStandard; a name it does not
                        // recognise changes no series.
                        SelectedStandard = val;
                        break;

                    case "Temperature Low":
                        // An invalid number keeps the current value. TryParse into long accepts
                        // "12" or "12.0" but rejects a fraction such as "1.5".
                        if (long.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out var tl)) TempLow = tl;
                        break;
                    case "Temperature High":
                        if (long.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out var th)) TempHigh = th;
                        break;

                    case "Humidity Low":
                        if (long.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out var hl)) HumLow = hl;
                        break;
                    case "Humidity High":
                        if (long.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out var hh)) HumHigh = hh;
                        break;

                    case "Limit 4µm":
                        if (long.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out var l4)) Limit4 = l4;
                        break;
                    case "Limit 6µm":
                        if (long.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out var l6)) Limit6 = l6;
                        break;
                    case "Limit 14µm":
                        if (long.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out var l14)) Limit14 = l14;
                        break;
                    case "Limit 21µm":
                        if (long.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out var l21)) Limit21 = l21;
                        break;

                    case "ΔTime Particle Counter Measure [min]":
                        // Each timing assignment runs RefreshXAxis through its change handler, so
                        // the axes are rescaled as the settings are read.
                        if (long.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out var sensTime)) ChartsMeasureSensorTime = sensTime;
                        break;

                    case "ΔTime Interval [min]":
                        if (long.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out var intMin)) ChartsTime = intMin;
                        break;

                    case "N. Measurements":
                        if (long.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out var totalMeas)) ChartsTotalMeasurement = totalMeas;
                        break;
                }
            }

            ChartsTotalDuration = ComputeDurationString();

            // ---- PULIZIA GRAFICI PRIMA DI RICARICARE DATI ----
            foreach (var ls in TemperatureHumidityModel.Series.Cast<LineSeries>())
            {
                ls.Points.Clear();
            }
            // Removes from a ToList copy, because a collection cannot be changed while it is being
            // enumerated.
            foreach (var annotation in TemperatureHumidityModel.Annotations.ToList())
            {
                TemperatureHumidityModel.Annotations.Remove(annotation);
            }
            foreach (var ls in ContaminationModel.Series.Cast<LineSeries>())
            {
                ls.Points.Clear();
            }
            foreach (var annotation in ContaminationModel.Annotations.ToList())
            {
                ContaminationModel.Annotations.Remove(annotation);
            }

            // ---- RESET CONTATORE E COUNTDOWN ----
            _sampleIndex = 0; // reset sample index
            // Shows the planned duration of the imported run on the countdown label; the timer is
            // not started.
            _remainingSpan = TimeSpan.FromMinutes(calculateTotalChartsTime());
            RemainingTime = FormatTimeSpan(_remainingSpan); // aggiorna la label
            // ---- FINE PULIZIA ----


            // Bind dei campioni nei grafici Parsing DATA con nuovo formato
            for (int i = dataIdx + 2; i < lines.Length; i++)
            {
                // Data rows start two lines after [DATA], skipping the column header. Rows with
                // fewer than 7 fields or a measurement number of 0 or less are skipped, and empty
                // cells become 0.
                var parts = lines[i].Split(',');
                if (parts.Length < 7) continue; // singola linea fault tollerance

                double measurement = ParseDouble(parts[0].Trim()); // da 1 a N
                if (measurement <= 0) continue;


                double temp = ParseDouble(parts[1]);
                double hum = ParseDouble(parts[2]);
                double cont4 = ParseDouble(parts[3]);
                double cont6 = ParseDouble(parts[4]);
                double cont14 = ParseDouble(parts[5]);
                double cont21 = ParseDouble(parts[6]);

                double step = ChartsTime;
                double msr = ChartsMeasureSensorTime;

                // Same x formula as live plotting, using the imported timing: with scan 2 and gap
                // 5, measurement 3 lands at 3*2 + 2*5 = 16. x comes from the row's own number, so
                // a gap in the numbering leaves a gap on the axis.
                var x = measurement * msr + (measurement - 1) * step;

                // Aggiorna grafici
                (TemperatureHumidityModel.Series[0] as LineSeries)!.Points.Add(new DataPoint(x, temp));
                (TemperatureHumidityModel.Series[1] as LineSeries)!.Points.Add(new DataPoint(x, hum));

                (ContaminationModel.Series[0] as LineSeries)!.Points.Add(new DataPoint(x, cont4));
                (ContaminationModel.Series[1] as LineSeries)!.Points.Add(new DataPoint(x, cont6));
                (ContaminationModel.Series[2] as LineSeries)!.Points.Add(new DataPoint(x, cont14));
                (ContaminationModel.Series[3] as LineSeries)!.Points.Add(new DataPoint(x, cont21));

                // Eventuali limiti per ogni contamination
                if ((TempHigh != 0 && temp > TempHigh) || (TempLow != 0 && temp < TempLow))
                {
                    // Stars use the imported limits, because the settings section is applied
                    // before the data rows.
                    TemperatureHumidityModel.Annotations.Add(new PointAnnotation
                    {
                        X = x,
                        Y = temp,
                        YAxisKey = "TempAxis",     // COLLEGA AL VERO ASSE
                        Shape = MarkerType.Star,
                        Size = 8,
                        Fill = OxyColors.Red,
                        Stroke = OxyColors.Red,
                        StrokeThickness = 1
                    });
                }
                if ((HumHigh != 0 && hum > HumHigh) || (HumLow != 0 && hum < HumLow))
                {
                    TemperatureHumidityModel.Annotations.Add(new PointAnnotation
                    {
                        X = x,
                        Y = hum,
                        YAxisKey = "HumAxis",      // COLLEGA AL VERO ASSE
                        Shape = MarkerType.Star,
                        Size = 8,
                        Fill = OxyColors.Red,
                        Stroke = OxyColors.Red,
                        StrokeThickness = 1
                    });
                }
                // Each size column is checked against its own limit, whatever SelectedStandard is.
                if (Limit4 != 0 && cont4 > Limit4) { ContaminationModel.Annotations.Add(MakeStar(x, cont4)); }
                if (Limit6 != 0 && cont6 > Limit6) { ContaminationModel.Annotations.Add(MakeStar(x, cont6)); }
                if (Limit14 != 0 && cont14 > Limit14) { ContaminationModel.Annotations.Add(MakeStar(x, cont14)); }
                if (Limit21 != 0 && cont21 > Limit21) { ContaminationModel.Annotations.Add(MakeStar(x, cont21)); }
            }

            // One redraw after the whole file; the command continues on the UI thread after its
            // await, so no Invoke is needed.
            TemperatureHumidityModel.InvalidatePlot(true);
            ContaminationModel.InvalidatePlot(true);
        }


        // funzione di aiuto per costruire i punti
        private static PointAnnotation MakeStar(double x, double y) => new PointAnnotation
        {
            X = x,
            Y = y,
            YAxisKey = "ContaminationAxis", // COLLEGA ALL’ASSE CORRETTO
            Shape = MarkerType.Star,
            Size = 8,
            Fill = OxyColors.Red,
            Stroke = OxyColors.Red,
            StrokeThickness = 1
        };
        #endregion
    }
}
