/*
 * The particle counter client as the connection panel, the parameters screen and the dashboard
 * call it: open and identify, read every parameter, write them, and download the memory log.
 */
using System.IO.Ports;
using dradavio.Clients;
using dradavio.Models;
using dradavio.Protocol;

namespace dradavio.Tests;

/// <summary>
/// Tests the particle counter client against a fake serial port that answers each command from a
/// table keyed by its exact text, records what was sent, and can push incoming lines tagged with a
/// port name. xUnit builds a new instance for every test, so the constructor opens COM4 and reads
/// the identification before each one, and Dispose deletes that test's temporary log file. Because
/// of that shared open, the identification command always comes first in the sent list. The
/// download tests run the download without awaiting it, push lines once the fake reports that it is
/// listening, and then await the result.
/// </summary>
public class Fmsc01ClientTests : IDisposable
{
    private readonly FakeSerialPortService _port = new();
    private readonly Fmsc01Client _client;
    /// <summary>
    /// GetTempFileName creates an empty file with a unique name, so each test instance writes its
    /// log somewhere of its own.
    /// </summary>
    private readonly string _logPath = Path.GetTempFileName();

    public Fmsc01ClientTests()
    {
        _client = new Fmsc01Client(_port);
        // The reply has to be registered before the open, because opening sends this command and
        // reads its answer.
        _port.Replies["RID\r"] = "$ID;FMSC01S0;SN:77;SW:2.1";
        // A constructor cannot await, so the open is blocked on here; against the fake port it
        // completes at once.
        _client.OpenAndReadIdentificationAsync("COM4", 9600, Parity.Odd, 8, StopBits.Two).GetAwaiter().GetResult();
    }

    public void Dispose() => File.Delete(_logPath);

    [Fact]
    public void OpenAndReadIdentification_FillsTheIdentificationAndOpens()
    {
        Assert.Equal((9600, Parity.Odd, 8, StopBits.Two), _port.LineSettings);
        Assert.Equal(("FMSC01S0", "77", "2.1"), (_client.Model, _client.Serial, _client.Firmware));
        Assert.True(_client.IsOpen);
        Assert.True(_client.IsConnected);
    }

    [Fact]
    public async Task Open_AFailedOpenReachesTheCaller()
    {
        // The error is set after the constructor's open has succeeded, so only this second open on
        // COM5 fails, and the IOException reaches the caller as it is.
        _port.OpenError = new IOException("Access denied");

        await Assert.ThrowsAsync<IOException>(() => _client.Open("COM5"));
    }

    [Fact]
    public async Task ReadValues_ParsesEachField_AndAMissingFieldGivesNaNOrZero()
    {
        // The reply has no ISO21um and no NAS field, so the test can check the fallbacks: the
        // double field becomes NaN and the integer field becomes 0.
        _port.Replies["RVal\r"] = "$Time:8316.8[h];ISO4um:18[-];ISO6um:16[-];ISO14um:13[-];SAE4um:8[-];SAE6um:7[-];" +
            "SAE14um:6[-];SAE21um:5[-];GOST:11[-];Conc4um:1234.5[p/ml];Conc6um:500[p/ml];Conc14um:80[p/ml];" +
            "Conc21um:10[p/ml];FIndex:150000[-];MTime:60[s];ERC1:0;ERC2:0;ERC3:1;ERC4:0";

        var r = await _client.ReadValuesAsync();

        Assert.Equal((8316.8, 18.0, 16.0, 13.0), (r.TimeHours, r.Iso4um, r.Iso6um, r.Iso14um));
        Assert.True(double.IsNaN(r.Iso21um));
        Assert.Equal((8, 7, 6, 5, 0, 11), (r.Sae4um, r.Sae6um, r.Sae14um, r.Sae21um, r.Nas, r.Gost));
        Assert.Equal((1234.5, 500.0, 80.0, 10.0), (r.Conc4um, r.Conc6um, r.Conc14um, r.Conc21um));
        // Erc3 is kept as the text "1" rather than turned into a number.
        Assert.Equal((150000, 60, "1"), (r.FIndex, r.MTimeSeconds, r.Erc3));
    }

    [Fact]
    public async Task ReadConfig_MapsCodesToMembersAndStripsUnits()
    {
        // Mtime, Htime and AlarmT carry units in brackets, and these must be stripped before the
        // integers parse; the expected record shows each numeric code turned into its enum member.
        _port.Replies["RCon\r"] = "$Std:2;StartMode:3;Flow:50;AO1:5;Amode:1;Mean:3;Mtime:60[s];Htime:30[s];" +
            "Alarm4:18;Alarm6:16;Alarm14:13;Alarm21:10;AlarmNAS:7;AlarmGOST:9;AlarmT:60[°C]";

        var c = await _client.ReadConfigAsync();

        Assert.Equal(new Fmsc01Client.Fmsc01Config(ParticleStandard.NAS1638, StartMonitorMode.Automatic, 50,
            ParticleAnalogOutput.ISO_SAE_SEQ, ParticleAlarmMode.Filter, 3, 60, 30, 18, 16, 13, 10, 7, 9, 60), c);
    }

    [Fact]
    public async Task SingleValueReads_TakeTheirFieldWithoutItsUnit()
    {
        // These replies have no leading "$"; each read takes the text after the colon and drops
        // the bracketed unit, so "CJInt:15[s]" gives 15.
        _port.Replies["RAutoParts\r"] = "AutoParts:200[-]";
        _port.Replies["RCOID\r"] = "COID:10[-]";
        _port.Replies["RCJInt\r"] = "CJInt:15[s]";
        _port.Replies["RMemU\r"] = "MemU:42[-]";

        Assert.Equal(200, await _client.ReadAutoPartsAsync());
        Assert.Equal(10, await _client.ReadCANNodeIdAsync());
        Assert.Equal(15, await _client.ReadCANJ1939IntervalAsync());
        Assert.Equal(42, await _client.ReadUsedMemoryAsync());
    }

    [Fact]
    public async Task Writes_SendTheCatalogTexts()
    {
        // Most setters take the enum cast to int, while SetStartModeAsync takes the enum itself.
        await _client.SetStandardAsync((int)ParticleStandard.GOST);
        await _client.SetStartModeAsync(StartMonitorMode.Rs232);
        await _client.SetFlowAsync(10);
        await _client.SetAnalogOutputAsync((int)ParticleAnalogOutput.NAS);
        await _client.SetAlarmAsync(SensorCommand.SetAlarm14, 13);
        await _client.SetAutoPartsAsync(200);
        await _client.SetRS232AutoOutputAsync((int)ParticleRS232AutoOutput.Deactivated);
        await _client.SetCommunicationTypeAsync((int)ParticleCommunicationType.CAN_J1939);
        await _client.SetRS232BaudrateAsync((int)ParticleRS232Baudrate._115200);
        await _client.SetCANSchedulingAsync((int)ParticleCANScheduling.Activated);
        await _client.SetCANTransmissionBaudrateAsync((int)ParticleCANBaudrate._125K);
        await _client.SetCANNodeIdAsync(10);
        await _client.SetCANAutoDefaultAsync((int)ParticleCANAutoDefault.CANOpen);
        await _client.SetCANJ1939IntervalAsync(15);
        await _client.ResetOperatingTimeAsync();
        await _client.ResetMemoryAsync();

        // Skip(1) drops the identification command sent by the constructor; the rest must match
        // the call order one for one, ending with the two reset commands.
        Assert.Equal(new[] { "SStd3\r", "SStartMode2\r", "WFlow10\r", "SAO16\r", "WAlarm1413\r", "WAutoParts200\r",
            "SAutoT0\r", "SComMode3\r", "SRSBR3\r", "SCTRM1\r", "SCOBR4\r", "WCOID10\r", "WCAutoDef0\r", "WCJInt15\r",
            "CTime\r", "CMem\r" }, _port.Sent.Skip(1));
    }

    [Fact]
    public async Task DownloadMemoryLog_WritesTheHeaderAndEachLineUntilFinished()
    {
        // The header reply is split by semicolons, and the file's first line gets commas instead,
        // while data lines are written exactly as they arrive.
        _port.Replies["RMemO\r"] = "Date;Time;ISO4um;ISO6um";
        var progress = new ProgressRecorder();

        var download = _client.DownloadMemoryLogAsync(_logPath, progress, CancellationToken.None);
        // Lines are pushed only after the client has subscribed, so none of them arrive before the
        // download is listening.
        await _port.Listening;
        // A line tagged with another port is ignored, so it shows up neither in the file nor in
        // the progress counts.
        _port.Receive("COM9", "not ours");
        _port.Receive("COM4", "01.02.2026;10:00;18;16");
        _port.Receive("COM4", "01.02.2026;10:01;17;15");
        _port.Receive("COM4", "Finished");

        Assert.Equal(DownloadResult.Completed, await download);
        // After the header request the client sends RMem to start the transfer; incoming lines
        // come through Receive and never appear in Sent.
        Assert.Equal(new[] { "RID\r", "RMemO\r", "RMem\r" }, _port.Sent);
        Assert.Equal(new[] { "Date,Time,ISO4um,ISO6um", "01.02.2026;10:00;18;16", "01.02.2026;10:01;17;15" },
            File.ReadLines(_logPath));
        // Progress gets a running count of data lines, 1 and then 2; the header and "Finished" are
        // not counted.
        Assert.Equal(new[] { 1, 2 }, progress.Counts);
    }

    [Fact]
    public async Task DownloadMemoryLog_CancelGivesCanceledAndTellsTheSensorToStop()
    {
        using var cts = new CancellationTokenSource();

        var download = _client.DownloadMemoryLogAsync(_logPath, new ProgressRecorder(), cts.Token);
        await _port.Listening;
        _port.Receive("COM4", "01.02.2026;10:00;18;16");
        cts.Cancel();

        Assert.Equal(DownloadResult.Canceled, await download);
        // Cancelling writes a lone carriage return through the raw write path, which is separate
        // from Sent, and leaves COM4 open, unlike the failure case below.
        Assert.Equal(new[] { "\r" }, _port.Written);
        Assert.True(_port.IsOpen("COM4"));
        // The file keeps a first line plus the one data line received before the cancel, so it has
        // two lines.
        Assert.Equal(2, File.ReadLines(_logPath).Count());
    }

    [Fact]
    public async Task DownloadMemoryLog_ASilentLineThrowsIOExceptionAndClosesThePort()
    {
        // No line is ever pushed, so the download receives nothing and ends with an IOException
        // instead of a result.
        await Assert.ThrowsAsync<IOException>(
            () => _client.DownloadMemoryLogAsync(_logPath, new ProgressRecorder(), CancellationToken.None));

        Assert.False(_port.IsOpen("COM4"));
    }

    /// <summary>
    /// Keeps every reported value in order so a test can check the whole sequence.
    /// </summary>
    private sealed class ProgressRecorder : IProgress<int>
    {
        public List<int> Counts { get; } = new();

        public void Report(int value) => Counts.Add(value);
    }
}
