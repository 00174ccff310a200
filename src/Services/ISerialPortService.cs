/*
 * The serial-port operations the sensor clients, the port watcher and the connection panel use;
 * SerialPortService implements them.
 */
using System.IO.Ports;
using dradavio.Protocol;

namespace dradavio.Services;

public interface ISerialPortService
{
    IEnumerable<string> OpenPorts { get; }

    event EventHandler<SerialPortEventArgs>? StatusChanged;

    event EventHandler<MessageReceivedEventArgs>? MessageReceived;

    Task OpenAsync(string portName, int baudRate,
                   Parity parity = Parity.None,
                   int dataBits = 8,
                   StopBits stopBits = StopBits.One);

    void Close(string portName);

    bool IsOpen(string portName);

    /// <summary>
    /// The test double turns the command into its text and CRC flag through CommandCatalog.Get and
    /// forwards them to SendCommandAsync.
    /// </summary>
    Task<string> SendAsync(string portName, SensorCommand cmd, CancellationToken ct = default);

    /// <summary>
    /// Fmss01Client passes the CRC flag from CommandCatalog.Get as requireCrc; the test double then
    /// appends a CRC field to its reply.
    /// </summary>
    Task<string> SendCommandAsync(string portName, string cmd, bool requireCrc = true, CancellationToken ct = default);

    Task WriteAsync(string portName, string text, CancellationToken ct = default);
}
