/*
 * The rules under both clients: the command catalog, the CRC byte and the identification frame.
 */
using dradavio.Models;
using dradavio.Protocol;
using dradavio.Services;
using dradavio.ViewModels;

namespace dradavio.Tests;

/// <summary>
/// Tests the pieces both clients build on: command text and CRC flag from the catalog, the one-byte
/// frame check, identification parsing, and the way operating hours are formatted.
/// </summary>
public class ProtocolTests
{
    [Fact]
    public void CommandCatalog_FillsThePlaceholderAndTellsWhetherTheReplyHasACrc()
    {
        Assert.Equal(("WFlow10\r", true), CommandCatalog.Get(SensorCommand.SetFlow, 10));
        // SetAO2 fills its placeholder just as SetFlow does, but it reports that its reply has no
        // CRC.
        Assert.Equal(("SAO23\r", false), CommandCatalog.Get(SensorCommand.SetAO2, (int)AnalogOutput.Fixed12mA));
        Assert.Equal(("RID\r", true), CommandCatalog.Get(SensorCommand.ReadIdentification));
        // SetStandard needs a value; leaving it out gives a FormatException instead of a command
        // with an empty gap.
        Assert.Throws<FormatException>(() => CommandCatalog.Get(SensorCommand.SetStandard));
    }

    [Fact]
    public void CrcHelper_TheComputedByteMakesTheFrameVerify()
    {
        // The frame ends at "CRC:" and the terminator is passed on its own; the computed value,
        // appended as a character, completes a frame that verifies.
        var crc = (char)CrcHelper.ComputeMissingCrc("$MemU:12[-];CRC:", "\r\n");

        Assert.True(CrcHelper.Verify("$MemU:12[-];CRC:" + crc, "\r\n"));
        Assert.False(CrcHelper.Verify("$MemU:12[-];CRC:" + (char)(crc + 1), "\r\n"));
    }

    [Fact]
    public void SensorParser_ReadsModelSerialAndFirmware_AndGivesEmptyStringsForAShortFrame()
    {
        Assert.Equal(("M1", "12", "3"), SensorParser.ParseIdentification("X;M1;SN:12;SW:3"));
        // With the SW field missing, all three parts are empty, not just the firmware.
        Assert.Equal(("", "", ""), SensorParser.ParseIdentification("X;M1;SN:12"));
    }

    [Fact]
    public void FormatOperatingTime_BreaksHoursIntoUnits()
    {
        // 1000.5 h is 41 days and 16.5 h, and 41 days is one 30-day month and 11 days, which gives
        // this text.
        Assert.Equal("1 Month 11 Days 16h 30m", ParametersViewModel.FormatOperatingTime(1000.5));
        Assert.Equal("", ParametersViewModel.FormatOperatingTime(double.NaN));
        Assert.Equal("0s", ParametersViewModel.FormatOperatingTime(0));
    }
}
