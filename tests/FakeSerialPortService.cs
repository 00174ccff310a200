/*
 * Test double of the serial line: records every text sent or written, answers each command with
 * the reply a test gave for its text (or "OK"), adding a valid CRC field made by CrcHelper where
 * the command expects one, lets a test push frames through MessageReceived, keeps the line settings
 * of the last open and fails an open with the error a test gave.
 */
using System.IO.Ports;
using dradavio.Protocol;
using dradavio.Services;

namespace dradavio.Tests;

internal sealed class FakeSerialPortService : ISerialPortService
{
    private readonly HashSet<string> _open = new();
    private readonly TaskCompletionSource _listening = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private EventHandler<MessageReceivedEventArgs>? _messageReceived;

    public Dictionary<string, string> Replies { get; } = new();
    public List<string> Sent { get; } = new();
    public List<string> Written { get; } = new();
    public (int Baud, Parity Parity, int DataBits, StopBits StopBits) LineSettings { get; private set; }
    public Exception? OpenError { get; set; }

    /// <summary>Completes once someone listens to MessageReceived.</summary>
    public Task Listening => _listening.Task;

    public IEnumerable<string> OpenPorts => _open;

    public event EventHandler<SerialPortEventArgs>? StatusChanged { add { } remove { } }

    public event EventHandler<MessageReceivedEventArgs>? MessageReceived
    {
        add { _messageReceived += value; _listening.TrySetResult(); }
        remove { _messageReceived -= value; }
    }

    public void Receive(string port, string frame) =>
        _messageReceived?.Invoke(this, new MessageReceivedEventArgs(port, frame, false));

    public Task OpenAsync(string portName, int baudRate, Parity parity = Parity.None, int dataBits = 8, StopBits stopBits = StopBits.One)
    {
        if (OpenError != null)
            return Task.FromException(OpenError);
        LineSettings = (baudRate, parity, dataBits, stopBits);
        _open.Add(portName);
        return Task.CompletedTask;
    }

    public void Close(string portName) => _open.Remove(portName);

    public bool IsOpen(string portName) => _open.Contains(portName);

    public Task<string> SendAsync(string portName, SensorCommand cmd, CancellationToken ct = default)
    {
        var (text, hasCrc) = CommandCatalog.Get(cmd);
        return SendCommandAsync(portName, text, hasCrc, ct);
    }

    public Task<string> SendCommandAsync(string portName, string cmd, bool requireCrc = true, CancellationToken ct = default)
    {
        if (!IsOpen(portName))
            throw new InvalidOperationException($"Port {portName} is not open.");
        Sent.Add(cmd);
        var reply = Replies.GetValueOrDefault(cmd, "OK");
        if (requireCrc)
            reply += ";CRC:" + (char)CrcHelper.ComputeMissingCrc(reply + ";CRC:", "\r\n");
        return Task.FromResult(reply);
    }

    public Task WriteAsync(string portName, string text, CancellationToken ct = default)
    {
        Written.Add(text);
        return Task.CompletedTask;
    }
}
