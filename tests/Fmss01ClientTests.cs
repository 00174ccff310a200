/*
 * The moisture sensor client as the connection panel and the parameters screen call it: open and
 * identify, read values and analog configuration, write the outputs and reset the operating time.
 */
using System.IO.Ports;
using dradavio.Clients;
using dradavio.Models;
using dradavio.Services;

namespace dradavio.Tests;

/// <summary>
/// Tests the moisture sensor client against the fake serial port. Unlike the particle counter
/// tests, the constructor only registers the identification reply, and each test opens the port
/// itself, which lets one test replace that reply with another model first. Opening sends RID, so
/// it is the first entry in the sent list. The first test also checks that the client's connected
/// state follows the port service and not a flag of its own.
/// </summary>
public class Fmss01ClientTests
{
    private readonly FakeSerialPortService _port = new();
    private readonly Fmss01Client _client;

    public Fmss01ClientTests()
    {
        _client = new Fmss01Client(_port);
        _port.Replies["RID\r"] = "$ID;FMSS01S0;SN:1234;SW:1.02";
    }

    [Fact]
    public async Task OpenAndReadIdentification_FillsTheIdentificationAndOpens()
    {
        // The identification comes back from the call and is also stored on the client.
        var id = await _client.OpenAndReadIdentificationAsync("COM3", 19200, Parity.Even, 7, StopBits.Two);

        Assert.Equal((19200, Parity.Even, 7, StopBits.Two), _port.LineSettings);
        Assert.Equal(("FMSS01S0", "1234", "1.02"), id);
        Assert.Equal(("FMSS01S0", "1234", "1.02"), (_client.Model, _client.Serial, _client.Firmware));
        Assert.True(_client.IsOpen);
        Assert.True(_client.IsConnected);

        // The connection panel closes the port through the service, not the client.
        _port.Close("COM3");
        // IsConnected asks the service about COM3, so a close made outside the client turns it
        // false.
        Assert.False(_client.IsConnected);
    }

    [Fact]
    public async Task OpenAndReadIdentification_AnotherModelThrowsAndClosesThePort()
    {
        // The model in this reply differs from the one the client expects, so the open must fail.
        _port.Replies["RID\r"] = "$ID;FMSC01S0;SN:1;SW:1";

        // This overload passes only the port and the baud rate and uses default line settings.
        var ex = await Assert.ThrowsAsync<SensorParser.SensorMismatchException>(
            () => _client.OpenAndReadIdentificationAsync("COM3", 9600));

        // The exception carries both models, and the port is closed again before it is thrown, so
        // both client flags read false.
        Assert.Equal(("FMSS01S0", "FMSC01S0"), (ex.Expected, ex.Actual));
        Assert.False(_port.IsOpen("COM3"));
        Assert.False(_client.IsOpen);
        Assert.False(_client.IsConnected);
    }

    [Fact]
    public async Task ReadValues_ParsesEachFieldWithoutItsUnit()
    {
        // The five fields map in order onto RH, AH, T, TPCB and Time, with their units dropped.
        _port.Replies["RVal\r"] = "$RH:45.2[%];AH:8.1[g/m3];T:23.4[°C];TPCB:30.1[°C];Time:1000.5[h]";
        await _client.OpenAndReadIdentificationAsync("COM3", 9600);

        var reading = await _client.ReadValuesAsync();

        Assert.Equal(new MoistureReading(45.2, 8.1, 23.4, 30.1, 1000.5), reading);
    }

    [Fact]
    public async Task ReadAnalogConfig_CastsTheOutputs_AndLeavesAHScalNullWhenAbsent()
    {
        await _client.OpenAndReadIdentificationAsync("COM3", 9600);
        _port.Replies["RCon\r"] = "$AO1:2;AO2:1;AHScal:50";

        var config = await _client.ReadAnalogConfigAsync();

        Assert.Equal((AnalogOutput.Fixed4mA, AnalogOutput.RelativeHumidity, (int?)50), (config.AO1, config.AO2, config.AHScal));
        // CRC holds a single character.
        Assert.Equal(1, config.CRC.Length);

        // When the second reply has no AHScal field, AHScal becomes null rather than 0, so a value
        // left over from the first read does not carry into this one.
        _port.Replies["RCon\r"] = "$AO1:0;AO2:4";
        config = await _client.ReadAnalogConfigAsync();

        Assert.Equal((AnalogOutput.Temperature, AnalogOutput.Fixed20mA, (int?)null), (config.AO1, config.AO2, config.AHScal));
    }

    [Fact]
    public async Task Writes_SendTheCatalogTexts()
    {
        await _client.OpenAndReadIdentificationAsync("COM3", 9600);

        await _client.SetAO1Async(AnalogOutput.Fixed12mA);
        await _client.SetAO2Async(AnalogOutput.RelativeHumidity);
        await _client.ResetOperatingTimeAsync();

        Assert.Equal(new[] { "RID\r", "SAO13\r", "SAO21\r", "CTime\r" }, _port.Sent);
    }
}
