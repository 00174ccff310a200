/*
 * Wraps one sensor connection behind a serial-port service. Each public method sends one command,
 * either a named SensorCommand through SendAsync or a request built by CommandCatalog.Get through
 * SendCommandAsync. The read methods split the reply on ';' and pick fields out by text prefix.
 * The port name in _port is the state every call shares, so Open or OpenAndReadIdentificationAsync
 * must run before any other command, and Close clears it. DownloadMemoryLogAsync is the one
 * streaming exchange: it writes a header line, then copies each MessageReceived line to a file
 * until the sensor says finished, the token is cancelled, or a watchdog sees a silent period.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using dradavio.Models;
using dradavio.Protocol;
using dradavio.Services;

namespace dradavio.Clients;

/// <summary>
/// Modelo de alto nível para o sensor FMSC01S0.
/// </summary>
public class Fmsc01Client : ISensorClient
{
    /// <summary>
    /// Serial-port service used for every exchange; each call is keyed by the port name held in
    /// _port.
    /// </summary>
    private readonly ISerialPortService _sp;

    /// <summary>
    /// Port name passed to every service call and used by the download handler to ignore other
    /// ports; set to null by Close and by a failed identification.
    /// </summary>
    private string _port = string.Empty;

    //Identification
    public string Model { get; private set; } = "";
    /// <summary>
    /// Serial and Firmware, like Model, are filled only by OpenAndReadIdentificationAsync after the
    /// model check passes; ReadIdentificationAsync returns values without storing them.
    /// </summary>
    public string Serial { get; private set; } = "";
    public string Firmware { get; private set; } = "";

    public Fmsc01Client(ISerialPortService sp) => _sp = sp;
    /// <summary>
    /// True only when a port name is set and the service reports that port open; unlike IsOpen it
    /// asks the service on each read.
    /// </summary>
    public bool IsConnected => !string.IsNullOrEmpty(_port) && _sp.IsOpen(_port);

    /// <summary>
    /// Model string the identification reply must match, ignoring case, for
    /// OpenAndReadIdentificationAsync to accept the device.
    /// </summary>
    public string ExpectedModel => "FMSC01S0";
    /// <summary>
    /// Set true only after a successful identification; Close and both failure paths in
    /// OpenAndReadIdentificationAsync reset it.
    /// </summary>
    public bool IsOpen { get; private set; }

    /// <summary>
    /// Opens the port with 8 data bits, no parity and one stop bit and, once it is open, records
    /// its name; a failed open reaches the caller. It neither checks the model nor sets IsOpen,
    /// which only OpenAndReadIdentificationAsync does.
    /// </summary>
    public async Task Open(string port, int baud = 9600, CancellationToken ct = default)
    {
        await _sp.OpenAsync(port, baud, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
        _port = port;
    }

    /// <summary>
    /// The finally block clears the port name and IsOpen even when the service throws while
    /// closing, and that exception still reaches the caller.
    /// </summary>
    public void Close()
    {
        if (_port == null)
            return;

        try
        {
            _sp.Close(_port);
        }
        finally
        {
            _port = null;
            IsOpen = false;
        }
    }

    /// <summary>
    /// Sends the identification command and parses the reply without storing the result or checking
    /// the model.
    /// </summary>
    public async Task<(string Model, string Serial, string Firmware)> ReadIdentificationAsync(
        CancellationToken ct = default)
    {
        var raw = await _sp.SendAsync(_port, SensorCommand.ReadIdentification, ct);
        return SensorParser.ParseIdentification(raw);
    }

    /// <summary>
    /// The leading '$' is trimmed and fields are matched by prefix, so their order in the reply
    /// does not matter. For example the part "Time:8316.8[h]" gives 8316.8. A missing double field
    /// gives NaN, a missing integer field gives 0 and a missing raw field gives an empty string.
    /// </summary>
    public async Task<ParticleReading> ReadValuesAsync(CancellationToken ct = default)
    {
        var raw = await _sp.SendAsync(_port, SensorCommand.ReadValues, ct);
        var parts = raw.TrimStart('$').Split(';');

        // Extrai cada campo pelo prefixo. Se não achar, retorna NaN/0.
        double time = ExtractDouble(parts, "Time:", "[h]");
        double iso4 = ExtractDouble(parts, "ISO4um:", "[-]");
        double iso6 = ExtractDouble(parts, "ISO6um:", "[-]");
        double iso14 = ExtractDouble(parts, "ISO14um:", "[-]");
        double iso21 = ExtractDouble(parts, "ISO21um:", "[-]");

        // SAE, NAS and GOST codes go through ExtractInt, so a missing or non-integer value becomes
        // 0, while the ISO codes above become NaN.
        int sae4 = ExtractInt(parts, "SAE4um:", "[-]");
        int sae6 = ExtractInt(parts, "SAE6um:", "[-]");
        int sae14 = ExtractInt(parts, "SAE14um:", "[-]");
        int sae21 = ExtractInt(parts, "SAE21um:", "[-]");
        int nas = ExtractInt(parts, "NAS:", "[-]");
        int gost = ExtractInt(parts, "GOST:", "[-]");

        double c4 = ExtractDouble(parts, "Conc4um:", "[p/ml]");
        double c6 = ExtractDouble(parts, "Conc6um:", "[p/ml]");
        double c14 = ExtractDouble(parts, "Conc14um:", "[p/ml]");
        double c21 = ExtractDouble(parts, "Conc21um:", "[p/ml]");

        int findex = ExtractInt(parts, "FIndex:", "[-]");
        int mtime = ExtractInt(parts, "MTime:", "[s]");

        // Error and CRC fields are kept as raw text after the prefix; no suffix is removed and the
        // CRC is not checked here.
        string erc1 = ExtractRaw(parts, "ERC1:");
        string erc2 = ExtractRaw(parts, "ERC2:");
        string erc3 = ExtractRaw(parts, "ERC3:");
        string erc4 = ExtractRaw(parts, "ERC4:");
        string crc = ExtractRaw(parts, "CRC:");

        return new ParticleReading(time,
            iso4, iso6, iso14, iso21,
            sae4, sae6, sae14, sae21, nas, gost,
            c4, c6, c14, c21,
            findex, mtime,
            erc1, erc2, erc3, erc4, crc);
    }

    /// <summary>
    /// Start and stop send a fixed command and discard the reply text.
    /// </summary>
    public async Task StartMeasurementAsync(CancellationToken ct = default)
        => await _sp.SendAsync(_port, SensorCommand.StartMeasurement, ct);

    public async Task StopMeasurementAsync(CancellationToken ct = default)
        => await _sp.SendAsync(_port, SensorCommand.StopMeasurement, ct);

    /// <summary>
    /// The enum is cast to its integer code. CommandCatalog.Get turns command and value into a pair
    /// whose two items go straight to SendCommandAsync, and every setter below follows the same
    /// pattern.
    /// </summary>
    public async Task SetStartModeAsync(StartMonitorMode mode, CancellationToken ct = default)
    {
        var request = CommandCatalog.Get(SensorCommand.SetStartMode, (int)mode);
        await _sp.SendCommandAsync(_port, request.text, request.hasCrc, ct);
    }

    /// <summary>
    /// Each integer is cast straight to its enum with no range check; a missing field becomes 0 and
    /// is cast as 0.
    /// </summary>
    public async Task<Fmsc01Config> ReadConfigAsync(CancellationToken ct = default)
    {
        var raw = await _sp.SendAsync(_port, SensorCommand.ReadParticleCfg, ct);
        var p = raw.TrimStart('$').Split(';');

        int standard = ExtractInt(p, "Std:");
        int startMode = ExtractInt(p, "StartMode:");
        int flow = ExtractInt(p, "Flow:");
        int aout = ExtractInt(p, "AO1:");
        int amode = ExtractInt(p, "Amode:");
        int mean = ExtractInt(p, "Mean:");
        // Mtime and Htime carry a seconds suffix that is stripped before parsing, for example
        // "Htime:30[s]" gives 30.
        int mtime = ExtractInt(p, "Mtime:", "[s]");
        int htime = ExtractInt(p, "Htime:", "[s]");
        int a4 = ExtractInt(p, "Alarm4:");
        int a6 = ExtractInt(p, "Alarm6:");
        int a14 = ExtractInt(p, "Alarm14:");
        int a21 = ExtractInt(p, "Alarm21:");
        int nas = ExtractInt(p, "AlarmNAS:");
        int gost = ExtractInt(p, "AlarmGOST:");
        // The temperature alarm has a "[°C]" suffix, for example "AlarmT:60[°C]" gives 60.
        int temp = ExtractInt(p, "AlarmT:", "[°C]");

        return new Fmsc01Config((ParticleStandard)standard, (StartMonitorMode)startMode, flow,
            (ParticleAnalogOutput)aout, (ParticleAlarmMode)amode, mean,
            mtime, htime,
            a4, a6, a14, a21, nas, gost, temp);
    }

    /// <summary>
    /// Setters take the raw integer code and check no range here; which values are accepted depends
    /// on CommandCatalog and the sensor.
    /// </summary>
    public async Task SetStandardAsync(int value, CancellationToken ct = default)
    {
        var request = CommandCatalog.Get(SensorCommand.SetStandard, value);
        await _sp.SendCommandAsync(_port, request.text, request.hasCrc, ct);
    }

    public async Task SetStartModeAsync(int value, CancellationToken ct = default)
    {
        var request = CommandCatalog.Get(SensorCommand.SetStartMode, value);
        await _sp.SendCommandAsync(_port, request.text, request.hasCrc, ct);
    }

    public async Task SetFlowAsync(int value, CancellationToken ct = default)
    {
        var request = CommandCatalog.Get(SensorCommand.SetFlow, value);
        await _sp.SendCommandAsync(_port, request.text, request.hasCrc, ct);
    }

    public async Task SetAnalogOutputAsync(int value, CancellationToken ct = default)
    {
        var request = CommandCatalog.Get(SensorCommand.SetAnalogOutput, value);
        await _sp.SendCommandAsync(_port, request.text, request.hasCrc, ct);
    }

    /// <summary>
    /// One method covers every alarm threshold: the caller chooses which SensorCommand is sent with
    /// the value.
    /// </summary>
    public async Task SetAlarmAsync(SensorCommand cmd, int value, CancellationToken ct = default)
    {
        var request = CommandCatalog.Get(cmd, value);
        await _sp.SendCommandAsync(_port, request.text, request.hasCrc, ct);
    }

    // Tempo de operação
    public async Task ResetOperatingTimeAsync(CancellationToken ct = default)
    {
        // Catalog entry built without a value, for a command that takes no argument.
        var request = CommandCatalog.Get(SensorCommand.ResetTime);
        await _sp.SendCommandAsync(_port, request.text, request.hasCrc, ct);
    }

    // AutoParts
    public async Task<int> ReadAutoPartsAsync(CancellationToken ct = default)
    {
        // The reply is split without trimming '$', so the key must begin a part to be found; if
        // none matches, the result is 0.
        var raw = await _sp.SendAsync(_port, SensorCommand.ReadAutoParts, ct);
        return ExtractInt(raw.Split(';'), "AutoParts:", "[-]");
    }

    public async Task SetAutoPartsAsync(int value, CancellationToken ct = default)
    {
        var request = CommandCatalog.Get(SensorCommand.SetAutoParts, value);
        await _sp.SendCommandAsync(_port, request.text, request.hasCrc, ct);
    }

    // RS232 AWAOn/Off
    public async Task SetRS232AutoOutputAsync(int enable, CancellationToken ct = default)
    {
        var request = CommandCatalog.Get(SensorCommand.SetRS232AutoOutput, enable);
        await _sp.SendCommandAsync(_port, request.text, request.hasCrc, ct);
    }

    // Comunicação
    public async Task SetCommunicationTypeAsync(int value, CancellationToken ct = default)
    {
        var request = CommandCatalog.Get(SensorCommand.SetCommunicationType, value);
        await _sp.SendCommandAsync(_port, request.text, request.hasCrc, ct);
    }

    public async Task SetRS232BaudrateAsync(int value, CancellationToken ct = default)
    {
        // This changes the sensor's RS232 rate only; the local port stays at the baud rate it was
        // opened with.
        var request = CommandCatalog.Get(SensorCommand.SetRS232Baudrate, value);
        await _sp.SendCommandAsync(_port, request.text, request.hasCrc, ct);
    }

    // CANopen
    public async Task SetCANSchedulingAsync(int value, CancellationToken ct = default)
    {
        var request = CommandCatalog.Get(SensorCommand.SetCANScheduling, value);
        await _sp.SendCommandAsync(_port, request.text, request.hasCrc, ct);
    }

    public async Task SetCANTransmissionBaudrateAsync(int value, CancellationToken ct = default)
    {
        var request = CommandCatalog.Get(SensorCommand.SetCANTransmissionBaudrate, value);
        await _sp.SendCommandAsync(_port, request.text, request.hasCrc, ct);
    }

    public async Task<int> ReadCANNodeIdAsync(CancellationToken ct = default)
    {
        var raw = await _sp.SendAsync(_port, SensorCommand.ReadCANNodeID, ct);
        // Same pattern as the other single-value reads: split on ';', match the key ignoring case,
        // strip the suffix, and return 0 when the field is absent or unparsable.
        return ExtractInt(raw.Split(';'), "COID:", "[-]");
    }

    public async Task SetCANNodeIdAsync(int value, CancellationToken ct = default)
    {
        var request = CommandCatalog.Get(SensorCommand.SetCANNodeID, value);
        await _sp.SendCommandAsync(_port, request.text, request.hasCrc, ct);
    }

    public async Task<int> ReadCANAutoDefaultAsync(CancellationToken ct = default)
    {
        var raw = await _sp.SendAsync(_port, SensorCommand.ReadCANAutoDefault, ct);
        return ExtractInt(raw.Split(';'), "CAutoDef:", "[-]");
    }

    public async Task SetCANAutoDefaultAsync(int value, CancellationToken ct = default)
    {
        var request = CommandCatalog.Get(SensorCommand.SetCANAutoDefault, value);
        await _sp.SendCommandAsync(_port, request.text, request.hasCrc, ct);
    }

    public async Task<int> ReadCANJ1939IntervalAsync(CancellationToken ct = default)
    {
        var raw = await _sp.SendAsync(_port, SensorCommand.ReadCANJ1939Interval, ct);
        // The interval reply carries a seconds suffix, so "CJInt:10[s]" gives 10.
        return ExtractInt(raw.Split(';'), "CJInt:", "[s]");
    }

    public async Task SetCANJ1939IntervalAsync(int value, CancellationToken ct = default)
    {
        var request = CommandCatalog.Get(SensorCommand.SetCANJ1939Interval, value);
        await _sp.SendCommandAsync(_port, request.text, request.hasCrc, ct);
    }

    // Memória
    public async Task ResetMemoryAsync(CancellationToken ct = default)
    {
        var request = CommandCatalog.Get(SensorCommand.ResetMemory);
        await _sp.SendCommandAsync(_port, request.text, request.hasCrc, ct);
    }

    public async Task<int> ReadMemorySizeAsync(CancellationToken ct = default)
    {
        var raw = await _sp.SendAsync(_port, SensorCommand.ReadMemorySize, ct);
        // Memory size and used count arrive as plain integers with a "[-]" suffix.
        return ExtractInt(raw.Split(';'), "MemS:", "[-]");
    }

    public async Task<int> ReadUsedMemoryAsync(CancellationToken ct = default)
    {
        var raw = await _sp.SendAsync(_port, SensorCommand.ReadMemoryUsed, ct);
        return ExtractInt(raw.Split(';'), "MemU:", "[-]");
    }

    /// <summary>
    /// Descarrega o log de dados da memória interna do sensor.
    /// </summary>
    /// <param name="filePath">Caminho onde o ficheiro será gravado.</param>
    /// <param name="progress">Número de linhas já descarregadas.</param>
    public async Task<DownloadResult> DownloadMemoryLogAsync(string filePath, IProgress<int> progress, CancellationToken ct)
    {
        // cabeçalho
        string? meta = (await _sp.SendAsync(_port, SensorCommand.ReadMemoryOrganization, ct))?.Trim();
        // An empty or whitespace reply stops the download before the file is created, so an
        // existing file at the path is left untouched.
        if (string.IsNullOrWhiteSpace(meta))
            throw new InvalidOperationException("No reply from RMemO.");

        // FileMode.Create replaces any existing file, and FileShare.None stops other openers
        // during the download. Both streams are disposed when the method ends, after the final
        // flush.
        using var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
        using var sw = new StreamWriter(fs, Encoding.UTF8);

        // The header is written before the read request is sent, so it is always the first line of
        // the file.
        await sw.WriteLineAsync(meta.Replace(';', ',')); // o cabeçalho leva vírgulas em vez de ponto-e-vírgula

        // pedido de leitura
        await _sp.SendCommandAsync(_port, "RMem\r", false, ct);

        // preparar o estado
        int count = 0;
        // RunContinuationsAsynchronously keeps the code after await tcs.Task from running inline
        // on the serial event thread or the watchdog thread that completes it.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Set by the handler and cleared by the watchdog each period, so it means that something
        // arrived since the last check.
        bool dataArrived = false;
        // communicationError and userCanceled choose the final DownloadResult, and an error takes
        // precedence over a cancel.
        bool communicationError = false;
        bool userCanceled = false;
        // Length of one watchdog period; a whole period with no message fails the download.
        var inactivityTimeout = TimeSpan.FromSeconds(3);

        // Separate token that stops only the watchdog; it is cancelled on user cancel and again in
        // the finally block.
        var watchdogCts = new CancellationTokenSource();

        // watchdog
        _ = Task.Run(async () =>
        {
            try
            {
                while (!watchdogCts.Token.IsCancellationRequested)
                {
                    // Each pass waits one period. With 3 s, lines arriving every second keep
                    // dataArrived true and the loop goes on. A period with no line sets the error
                    // flag and completes tcs with a TimeoutException.
                    await Task.Delay(inactivityTimeout, watchdogCts.Token);
                    // Exits quietly once the download has finished or been cancelled, so it never
                    // overrides those outcomes.
                    if (tcs.Task.IsCompleted || userCanceled) return;
                    if (!dataArrived)
                    {
                        communicationError = true;
                        tcs.TrySetException(new TimeoutException("Timeout: no data received."));
                        return;
                    }

                    // Clearing the flag starts the next period, and only a message during it sets
                    // the flag again.
                    dataArrived = false;
                }
            }
            catch (TaskCanceledException) { }
        }, watchdogCts.Token);

        // handler do evento
        void Handler(object? s, MessageReceivedEventArgs e)
        {
            // The event is raised for every port on the service, so messages from other ports are
            // dropped.
            if (e.PortName != _port) return;
            if (string.IsNullOrWhiteSpace(e.Message)) return;

            // Any non-empty message counts as activity, and this is recorded before the cancel
            // check.
            dataArrived = true;
            if (userCanceled) return;

            // A line starting with "finished", in any case, ends the download successfully and is
            // not written to the file.
            if (e.Message.StartsWith("finished", StringComparison.OrdinalIgnoreCase))
            {
                tcs.TrySetResult(); // não aborta, continua
                return;
            }

            // Other lines are trimmed and written synchronously on the event thread; count is the
            // number of data lines written so far, reported after each one.
            sw.WriteLine(e.Message.Trim());
            progress?.Report(++count);
        }

        // The handler stays attached while the method waits, and the finally block always detaches
        // it.
        _sp.MessageReceived += Handler;

        try
        {
            // aguardar fim ou cancelamento
            using (ct.Register(() =>
            {
                // The flag is set first so the handler and watchdog stop acting. Then the watchdog
                // is stopped, the wait ends as canceled, and a carriage return is written to the
                // sensor without awaiting it.
                userCanceled = true;
                watchdogCts.Cancel();
                tcs.TrySetCanceled();
                _sp.WriteAsync(_port, "\r", CancellationToken.None);   // sinal para o sensor interromper
            }))
            {
                try
                {
                    // Completes on "finished", fails with the watchdog's TimeoutException, or ends
                    // as canceled through the token registration.
                    await tcs.Task;
                }
                catch (TimeoutException ex)
                {
                    communicationError = true;
                    // A timeout reaches the caller as an exception, not as DownloadResult.Error;
                    // the finally block still runs first.
                    throw new IOException(ex.Message, ex); // o UserControl apanha IOException
                }
                catch (OperationCanceledException) { }
            }
        }
        finally
        {
            // limpeza
            _sp.MessageReceived -= Handler;
            watchdogCts.Cancel();                // pára watchdog *cedo*
            // The flush runs before the method returns or rethrows, so every line written so far
            // reaches the file, including a partial log after a cancel or timeout.
            await sw.FlushAsync();

            // fechar a porta se necessário
            if (communicationError && _sp.IsOpen(_port))
            {
                // After a timeout the port is closed; errors from closing are swallowed so they do
                // not replace the IOException being thrown.
                try { _sp.Close(_port); } catch { /* já fechada ou sem acesso */ }
            }
        }

        // estado final
        if (communicationError)
            return DownloadResult.Error;

        // Canceled is returned only when no error was flagged; a download ended by "finished"
        // returns Completed.
        if (userCanceled)
            return DownloadResult.Canceled;

        return DownloadResult.Completed;
    }

    /// <summary>
    /// Takes the first part starting with the key and strips the key and, if present, the suffix.
    /// For example "Conc4um:1234.5[p/ml]" gives 1234.5. Unlike ExtractInt, key and suffix match
    /// with case. A missing field or unparsable text gives NaN, and the invariant culture makes '.'
    /// the decimal separator.
    /// </summary>
    internal static double ExtractDouble(string[] parts, string key, string suffix)
    {
        var item = parts.FirstOrDefault(p => p.StartsWith(key));
        if (item == null) return double.NaN;

        // retira prefixo key=
        var value = item[key.Length..];              // "8316.8"
                                                     // retira sufixo (se existir)
        if (value.EndsWith(suffix))                  // ex: value.EndsWith("[h]") ?
            value = value[..^suffix.Length];         // "8316.8"

        return double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : double.NaN;
    }
    /// <summary>
    /// Returns everything after the key in the first part that starts with it, ignoring case, or an
    /// empty string when no part matches; nothing is trimmed or parsed.
    /// </summary>
    internal static string ExtractRaw(string[] parts, string key)
    {
        var item = parts.FirstOrDefault(p => p.StartsWith(key, StringComparison.OrdinalIgnoreCase));
        return item?[key.Length..] ?? string.Empty;
    }

    /// <summary>
    /// _port is set before the open attempt. Any failure, including a wrong model, closes the port,
    /// clears _port and IsOpen, and rethrows.
    /// </summary>
    public async Task<(string Model, string Serial, string Firmware)> OpenAndReadIdentificationAsync(
     string port, int baud, System.IO.Ports.Parity parity = System.IO.Ports.Parity.None, int dataBits = 8,
     System.IO.Ports.StopBits stopBits = System.IO.Ports.StopBits.One, CancellationToken ct = default)
    {
        // Abre a porta e guarda
        _port = port;
        await _sp.OpenAsync(port, baud, parity, dataBits, stopBits);

        try
        {
            // Envia o comando
            var raw = await _sp.SendAsync(port, SensorCommand.ReadIdentification, ct);

            // Faz o parse
            var (model, serial, fw) = SensorParser.ParseIdentification(raw);

            // Validação de modelo
            if (!string.Equals(model, ExpectedModel, StringComparison.OrdinalIgnoreCase))
            {
                // On a mismatch the state is cleared here and the exception is thrown. The outer
                // catch then closes again with errors ignored and rethrows the
                // SensorMismatchException unchanged.
                _sp.Close(port);
                _port = null;
                IsOpen = false;
                throw new SensorParser.SensorMismatchException(ExpectedModel, model);
            }

            // Guarda os campos e marca como aberto
            this.Model = model;
            this.Serial = serial;
            this.Firmware = fw;
            this.IsOpen = true;

            return (model, serial, fw);
        }
        catch
        {
            // Se algo falhar, fecha
            try { _sp.Close(port); } catch { }
            _port = null;
            IsOpen = false;
            throw;
        }
    }

    /// <summary>
    /// Works like ExtractDouble but matches key and suffix ignoring case, returns 0 instead of NaN,
    /// and also removes any "[°C]" or "[s]" left in the text. For example "Htime:30[s]" with key
    /// "Htime:" leaves "30[s]", the suffix is stripped to "30", and the result is 30.
    /// </summary>
    internal static int ExtractInt(string[] parts, string key, string suffix = "")
    {
        var item = parts.FirstOrDefault(p => p.StartsWith(key, StringComparison.OrdinalIgnoreCase));
        if (item == null) return 0;

        // Retira prefixo key=
        var value = item[key.Length..];

        // Retira sufixo se passado e existir
        if (!string.IsNullOrEmpty(suffix) && value.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            value = value[..^suffix.Length];

        // Por segurança, retira "[°C]" e "[s]" se ainda estiverem lá
        value = value.Replace("[°C]", "").Replace("[s]", "");

        // NumberStyles.Any lets signs, spaces and thousands separators through. Text that still is
        // not a whole number gives 0, so a missing field and a real 0 look the same.
        return int.TryParse(value,
                            NumberStyles.Any,
                            CultureInfo.InvariantCulture,
                            out var d) ? d : 0;
    }

    /// <summary>
    /// Record imutável devolvido por <see cref="ReadConfigAsync"/>.
    /// Usa o tipo genérico <c>AlarmMode</c>, já enumerado.
    /// </summary>
    public record Fmsc01Config(
        ParticleStandard Standard,
        StartMonitorMode Mode,
        int Flow,
        ParticleAnalogOutput AnalogOutput,
        ParticleAlarmMode AlarmMode,
        int FilterSetting,
        int MeasureTime,
        int HoldTime,
        int Alarm4,
        int Alarm6,
        int Alarm14,
        int Alarm21,
        int AlarmNas,
        int AlarmGost,
        int AlarmTemperature);
}
