/*
 * Wraps the moisture sensor connection behind a serial-port service, the twin of Fmsc01Client.
 * Each public method sends one command, either a named SensorCommand through SendAsync or a
 * request built by CommandCatalog.Get through SendCommandAsync. The read methods split the reply
 * on ';' and pick fields out by text prefix with Fmsc01Client's helpers. The port name in _port is
 * the state every call shares, so OpenAndReadIdentificationAsync must run before any other
 * command, and Close clears it.
 */
using dradavio.Models;
using dradavio.Protocol;
using dradavio.Services;

namespace dradavio.Clients;

/// <summary>
/// High-level client for the FMSS01S0 moisture sensor.
/// </summary>
public class Fmss01Client : ISensorClient
{
    /// <summary>
    /// Serial-port service used for every exchange; each call is keyed by the port name held in
    /// _port.
    /// </summary>
    private readonly ISerialPortService _sp;

    /// <summary>
    /// Port name passed to every service call; set to null by Close and by a failed
    /// identification.
    /// </summary>
    private string _port = string.Empty;

    //Identification
    public string Model { get; private set; } = "";
    /// <summary>
    /// Serial and Firmware, like Model, are filled only by OpenAndReadIdentificationAsync after the
    /// model check passes.
    /// </summary>
    public string Serial { get; private set; } = "";
    public string Firmware { get; private set; } = "";

    public Fmss01Client(ISerialPortService sp) => _sp = sp;
    /// <summary>
    /// True only when a port name is set and the service reports that port open.
    /// </summary>
    public bool IsConnected => !string.IsNullOrEmpty(_port) && _sp.IsOpen(_port);

    /// <summary>
    /// Model string the identification reply must match, ignoring case, for
    /// OpenAndReadIdentificationAsync to accept the device.
    /// </summary>
    public string ExpectedModel => "FMSS01S0";
    /// <summary>
    /// Set true only after a successful identification; Close and a failed identification reset
    /// it.
    /// </summary>
    public bool IsOpen { get; private set; }

    /// <summary>
    /// _port is set before the open attempt. Any failure, including a wrong model, closes the port,
    /// clears _port and IsOpen, and rethrows.
    /// </summary>
    public async Task<(string Model, string Serial, string Firmware)> OpenAndReadIdentificationAsync(
     string port, int baud, System.IO.Ports.Parity parity = System.IO.Ports.Parity.None, int dataBits = 8,
     System.IO.Ports.StopBits stopBits = System.IO.Ports.StopBits.One, CancellationToken ct = default)
    {
        _port = port;
        await _sp.OpenAsync(port, baud, parity, dataBits, stopBits);

        try
        {
            var raw = await _sp.SendAsync(port, SensorCommand.ReadIdentification, ct);
            var (model, serial, fw) = SensorParser.ParseIdentification(raw);

            // A wrong model goes through the catch below like any other failure.
            if (!string.Equals(model, ExpectedModel, StringComparison.OrdinalIgnoreCase))
                throw new SensorParser.SensorMismatchException(ExpectedModel, model);

            this.Model = model;
            this.Serial = serial;
            this.Firmware = fw;
            this.IsOpen = true;

            return (model, serial, fw);
        }
        catch
        {
            try { _sp.Close(port); } catch { }
            _port = null;
            IsOpen = false;
            throw;
        }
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
    /// For example "$RH:45.2[%];AH:8.1[g/m3];T:23.4[°C];TPCB:30.1[°C];Time:1000.5[h];CRC:x"; a
    /// missing field gives NaN.
    /// </summary>
    public async Task<MoistureReading> ReadValuesAsync(CancellationToken ct = default)
    {
        var raw = await _sp.SendAsync(_port, SensorCommand.ReadValues, ct);
        var parts = raw.TrimStart('$').Split(';');

        return new MoistureReading(
            Fmsc01Client.ExtractDouble(parts, "RH:", "[%]"),
            Fmsc01Client.ExtractDouble(parts, "AH:", "[g/m3]"),
            Fmsc01Client.ExtractDouble(parts, "T:", "[°C]"),
            Fmsc01Client.ExtractDouble(parts, "TPCB:", "[°C]"),
            Fmsc01Client.ExtractDouble(parts, "Time:", "[h]"));
    }

    /// <summary>
    /// The output codes are cast straight to AnalogOutput; AHScal stays null when the reply has no
    /// such field, and the CRC is kept as raw text.
    /// </summary>
    public async Task<AnalogConfig> ReadAnalogConfigAsync(CancellationToken ct = default)
    {
        var raw = await _sp.SendAsync(_port, SensorCommand.ReadConfig, ct);
        var p = raw.TrimStart('$').Split(';');

        return new AnalogConfig
        {
            AO1 = (AnalogOutput)Fmsc01Client.ExtractInt(p, "AO1:"),
            AO2 = (AnalogOutput)Fmsc01Client.ExtractInt(p, "AO2:"),
            AHScal = p.Any(x => x.StartsWith("AHScal:", StringComparison.OrdinalIgnoreCase))
                ? Fmsc01Client.ExtractInt(p, "AHScal:")
                : null,
            CRC = Fmsc01Client.ExtractRaw(p, "CRC:")
        };
    }

    /// <summary>
    /// The enum is cast to its integer code and sent with the output's command.
    /// </summary>
    public async Task SetAO1Async(AnalogOutput signal, CancellationToken ct = default)
    {
        var request = CommandCatalog.Get(SensorCommand.SetAO1, (int)signal);
        await _sp.SendCommandAsync(_port, request.text, request.hasCrc, ct);
    }

    public async Task SetAO2Async(AnalogOutput signal, CancellationToken ct = default)
    {
        var request = CommandCatalog.Get(SensorCommand.SetAO2, (int)signal);
        await _sp.SendCommandAsync(_port, request.text, request.hasCrc, ct);
    }

    // Operating time
    public async Task ResetOperatingTimeAsync(CancellationToken ct = default)
    {
        var request = CommandCatalog.Get(SensorCommand.ResetTime);
        await _sp.SendCommandAsync(_port, request.text, request.hasCrc, ct);
    }
}
