/*
 * Manages several open serial ports at once, keyed by port name, and runs request and reply
 * exchanges with the sensors over them. OpenAsync creates a SerialPort and a PortState for each
 * port: the state's text buffer collects incoming characters, and its one-slot lock serializes
 * writes on that port. Every received chunk goes through OnDataReceived, which splits it into
 * CRLF-ended frames, checks any CRC field and raises MessageReceived. InternalSend writes a
 * command under the lock and waits for the next matching frame from that event. Open and close
 * changes are announced on the UI dispatcher through StatusChanged and the messenger, and line
 * errors or carrier loss through PortFault.
 */
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Text;
using CommunityToolkit.Mvvm.Messaging;
using dradavio.Protocol;
using Serilog;

namespace dradavio.Services;

public sealed class SerialPortService : ISerialPortService, IDisposable
{
    /// <summary>
    /// Frame delimiter: it is set as the port's NewLine and is searched for in OnDataReceived to
    /// cut the incoming text into frames.
    /// </summary>
    private const string Terminator = "\r\n";

    /// <summary>
    /// Holds one entry per open port, present only between a successful OpenAsync and Close, so the
    /// send, write and read methods throw for any port not opened here.
    /// </summary>
    private readonly ConcurrentDictionary<string, PortState> _ports = new();
    ///////////////////////////////////////////////////////////////////////
    /// <summary>
    /// The currently open serial port names.
    /// </summary>
    public IEnumerable<string> OpenPorts => _ports.Keys;
    ///////////////////////////////////////////////////////////////////////
    private sealed class PortState
    {
        /// <summary>
        /// Per-port state: Buffer holds received text not yet ended by CRLF, and IoLock, with a
        /// count of one, lets only one send or write run at a time on this port.
        /// </summary>
        public PortState(SerialPort port)
        {
            Port = port;
            Buffer = new StringBuilder();
            IoLock = new SemaphoreSlim(1, 1);
        }

        public SerialPort Port { get; }
        public StringBuilder Buffer { get; }
        public SemaphoreSlim IoLock { get; }
    }

    /*─────────────── EVENTS ───────────────*/
    public event EventHandler<SerialPortEventArgs>? StatusChanged;
    /// <summary>
    /// Raised from the serial receive thread once per complete frame. It carries the port name, the
    /// frame text without CRLF, and whether a CRC field was present and verified.
    /// </summary>
    public event EventHandler<MessageReceivedEventArgs>? MessageReceived;
    /// <summary>
    /// Raised for line errors and for loss of carrier detect; the port stays open and registered.
    /// </summary>
    public event EventHandler<SerialPortFaultEventArgs>? PortFault;

    /*─────────────── API ───────────────*/

    public Task<string> SendCommandAsync(
        string portName,
        string cmd,
        bool requireCrc = true,
        CancellationToken ct = default)
    {
        // Sends the raw text as given, with no terminator added; with requireCrc false, any next
        // frame on the port is accepted as the reply.
        return InternalSend(portName, cmd, requireCrc, ct);
    }
    public Task<string> SendAsync(string portName,
                               SensorCommand cmd,
                               CancellationToken ct = default)
    {
        // Uses the no-argument Get, so this method suits only commands whose pattern has no {0}
        // placeholder, since formatting such a pattern with no arguments throws FormatException.
        // The catalog's CRC flag decides whether the reply must carry a valid CRC.
        var (text, hasCrc) = CommandCatalog.Get(cmd);
        return InternalSend(portName, text, hasCrc, ct);
    }

    /// <summary>Opens the serial port, subscribes to events and stores it in the dictionary.</summary>
    public async Task OpenAsync(string portName, int baudRate,
                                Parity parity = Parity.None,
                                int dataBits = 8,
                                StopBits stopBits = StopBits.One)
    {
        Log.Debug("Open Serial Port {Port} @ {Baud}", portName, baudRate);
        // If the port is already open here, only the open status is raised again; the baud rate
        // and framing passed in are not applied.
        if (_ports.ContainsKey(portName) && _ports[portName].Port.IsOpen)
        {
            await OnStatusChangedAsync(portName, true);
            return;
        }
        // A registered port that is no longer open, for example after the device was removed, is
        // released before its entry is replaced below.
        if (_ports.TryRemove(portName, out var stale))
        {
            try { stale.Port.Dispose(); } catch { }
        }
        // Latin1 maps each byte 0–255 to the same character, so frames and CRC fields pass through
        // unchanged. The 500 ms timeouts bound single blocking reads and writes.
        var port = new SerialPort(portName, baudRate, parity, dataBits, stopBits)
        {
            NewLine = Terminator,
            Encoding = Encoding.Latin1,
            ReadTimeout = 500,
            WriteTimeout = 500,
            ReadBufferSize = 16 * 1024,
            WriteBufferSize = 2 * 1024
        };

        try
        {
            // Handlers are attached before Open so no event is missed once the port starts
            // receiving.
            port.DataReceived += DataReceivedHandler;
            port.ErrorReceived += ErrorReceivedHandler;
            port.PinChanged += PinChangedHandler;
            port.Open();

            port.DtrEnable = false;          // evita reset su Arduino
            port.RtsEnable = false;

            // Drops bytes left in the driver buffers so the first parsed frame starts from fresh
            // data.
            port.DiscardInBuffer();          // pulisce residui
            port.DiscardOutBuffer();

            _ports[portName] = new PortState(port);
            // Storing the entry is what lets OnDataReceived and the send methods find the port
            // from now on.
            _ports[portName].Buffer.Clear();
            await OnStatusChangedAsync(portName, true);
        }
        catch (Exception ex)
        {
            // An entry is found only if the failure came after it was stored, for example from the
            // status notification. In that case the entry is removed, closed and disposed before
            // the error is rethrown.
            if (_ports.TryRemove(portName, out var st))
            {
                try
                {
                    st.Port.DiscardInBuffer();
                    st.Port.DiscardOutBuffer();
                }
                catch
                {
                    // ignored
                }

                try
                {
                    st.Port.Close();
                }
                catch
                {
                    // ignored
                }

                st.Buffer.Clear();
                st.Port.Dispose();
                await OnStatusChangedAsync(portName, false);
            }

            // The port is released also when the failure came before the entry was stored; a second
            // Dispose does nothing.
            port.Dispose();
            // Closed is always reported before rethrowing, so listeners see the failed open even
            // when no entry was stored.
            await OnStatusChangedAsync(portName, false);
            throw;
        }
    }

    private void DataReceivedHandler (object sender, SerialDataReceivedEventArgs e)
    {
        var port = (SerialPort)sender;
        // SerialPort raises this on a background thread; the port name is used to look up its
        // state.
        OnDataReceived(port.PortName);
    }
    private void ErrorReceivedHandler (object sender, SerialErrorReceivedEventArgs e)
    {
        var port = (SerialPort)sender;
        // Wraps the reported error type in an exception for PortFault; nothing is closed here.
        var ex = new IOException($"Serial error {e.EventType}");
        PortFault?.Invoke(this, new SerialPortFaultEventArgs(port.PortName, ex));
    }
    private void PinChangedHandler (object sender, SerialPinChangedEventArgs e)
    {
        var port = (SerialPort)sender;
        // Only a drop of carrier detect is reported; other pin changes and a rise of CD are
        // ignored.
        if (e.EventType == SerialPinChange.CDChanged && !port.CDHolding)
        {
            var ex = new IOException("Carrier Detect lost");
            PortFault?.Invoke(this, new SerialPortFaultEventArgs(port.PortName, ex));
        }
    }

    public void Close (string portName)
    {
        Log.Debug("Close Serial Port {Port}", portName);
        try
        {
            // TryRemove makes a second Close for the same name harmless: that call only logs and
            // still reports closed.
            if (_ports.TryRemove(portName, out var ctx))
            {
                Log.Debug("Port {Port} removed from dictionary and closed", portName);
                try
                {
                    // Handlers are detached first, so no receive or fault event arrives for a port
                    // that is no longer registered.
                    ctx.Port.DataReceived -= DataReceivedHandler;
                    ctx.Port.ErrorReceived -= ErrorReceivedHandler;
                    ctx.Port.PinChanged -= PinChangedHandler;

                    // Each step is wrapped on its own, so a failing discard still lets the port be
                    // closed and disposed.
                    try
                    {
                        ctx.Port.DiscardInBuffer();
                    }
                    catch
                    {
                    }

                    try
                    {
                        ctx.Port.DiscardOutBuffer();
                    }
                    catch
                    {
                    }

                    try
                    {
                        ctx.Port.Close();
                    }
                    catch
                    {
                    }

                    ctx.Buffer.Clear();
                    ctx.Port.Dispose();
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Error during the close of port {Port}", portName);
                }
            }
            else
            {
                Log.Debug("Port {Port} not found in the dictionary (was closed?)", portName);
            }
        }
        finally
        {
            // Closed is reported whether or not the port was found. It runs on a thread-pool task
            // so Close does not wait for the UI dispatcher, and failures there are only logged.
            _ = Task.Run(async () =>
            {
                try
                {
                    await OnStatusChangedAsync(portName, false);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Error during OnStatusChangedAsync for {Port}", portName);
                }
            });
        }
    }

    /// <summary>
    /// True only for a registered port whose SerialPort reports open.
    /// </summary>
    public bool IsOpen(string portName) =>
        _ports.TryGetValue(portName, out var ctx) && ctx.Port.IsOpen;

    /// <summary>
    /// Writes the text exactly as given under the port's lock, so it never interleaves with a
    /// command sent by InternalSend or WriteLineAsync on the same port.
    /// </summary>
    public async Task WriteAsync(string portName, string text, CancellationToken ct = default)
    {
        if (!_ports.TryGetValue(portName, out var state))
            throw new InvalidOperationException($"Porta {portName} non aperta.");
        await state.IoLock.WaitAsync(ct);
        try
        {
            state.Port.Write(text);
        }
        finally
        {
            state.IoLock.Release();
        }
    }
    /* ------------------------------------------------------------------
     * METODI ECO-ACK “VECCHI”
     * ------------------------------------------------------------------*/

    /// <summary>
    /// Send a serial command.
    /// </summary>
    /// <param name="portName"></param>
    /// <param name="command"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    /// <exception cref="InvalidOperationException"></exception>
    public async Task WriteLineAsync(string portName, string command, CancellationToken ct = default)
    {
        if (!_ports.TryGetValue(portName, out var state))
            throw new InvalidOperationException($"Porta {portName} non aperta.");

        await state.IoLock.WaitAsync(ct);
        try
        {
            // Adds a CR only when missing: "RID" becomes "RID\r", and "RID\r" is sent unchanged.
            var cmd = command.EndsWith("\r") ? command : command + "\r";
            state.Port.Write(cmd);
        }
        finally
        {
            state.IoLock.Release();
        }
    }
    ///////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Read a line from the serial.
    /// </summary>
    /// <param name="portName"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    /// <exception cref="InvalidOperationException"></exception>
    public async Task<string> ReadLineAsync(string portName, CancellationToken ct = default)
    {
        // Reads straight from the port, not from the frame buffer, polling every 5 ms until a byte
        // is there.
        if (!_ports.TryGetValue(portName, out var state))
            throw new InvalidOperationException($"Porta {portName} non aperta.");

        var sb = new StringBuilder();
        var port = state.Port;

        // The frame handler is detached while the line is read, so it cannot drain the bytes this
        // loop waits for; it is attached again when the line ends or the read fails.
        port.DataReceived -= DataReceivedHandler;
        try
        {
            while (true)
            {
                ct.ThrowIfCancellationRequested();

                // aspetta almeno un byte
                while (port.BytesToRead == 0)
                    await Task.Delay(5, ct);

                // leggi un byte alla volta: zero buffer grossi, zero concatenazioni
                int b = port.ReadByte();
                if (b == -1)
                    continue;                  // fine dello stream; riprova

                // The cast keeps the byte value as the character, the same mapping as the port's
                // Latin1 encoding.
                char c = (char)b;

                // se è CR o LF chiudi la riga
                if (c == '\r') continue;      // ignora CR solitario
                // CR bytes are skipped and LF ends the line, so "OK\r\n" yields "OK", returned with no
                // terminator.
                if (c == '\n') break;       // fine riga trovata

                sb.Append(c);
            }
        }
        finally
        {
            port.DataReceived += DataReceivedHandler;
        }

        return sb.ToString();           // niente "Trim" per non alterare CRC
    }
    /* ------------------------------------------------------------------
     * Handshake di connessione + identificazione
     * ------------------------------------------------------------------*/
    public async Task<(string model,
                       string sn,
                       string firmware)> ConnectAndVerifyAsync(
        string port,
        int baud,
        string expectedModel,
        CancellationToken ct = default)
    {
        // Opens with the default framing: no parity, 8 data bits and one stop bit.
        await OpenAsync(port, baud);

        try
        {
            // usa il metodo “nuovo” a comando enumerato
            var raw = await SendAsync(port,
                                       SensorCommand.ReadIdentification,
                                       ct);

            var (model, sn, firmware) = SensorParser.ParseIdentification(raw);

            // Model names are compared ignoring case. On a mismatch the port is closed and a
            // SensorMismatchException carries both names.
            if (!string.Equals(model, expectedModel, StringComparison.OrdinalIgnoreCase))
            {
                Close(port);
                throw new SensorParser.SensorMismatchException(expectedModel, model);
            }

            return (model, sn, firmware);
        }
        catch
        {
            // Any failure, including the mismatch above, closes the port again. Close tolerates a
            // port already removed, so this second call only reports closed.
            try { Close(port); } catch { }
            throw;
        }
    }

    /*─────────────── INTERNAL ───────────────*/





    /// <summary>
    /// Called when the serial port has received data.
    /// </summary>
    /// <param name="portName"></param>
    private void OnDataReceived (string portName)
    {
        // Events for a port already closed and removed are ignored.
        if (!_ports.TryGetValue(portName, out var state)) return;

        var port = state.Port;
        var buffer = state.Buffer;

        // Read all available chars and append to buffer
        try
        {
            // Appends everything available, then extracts every complete frame; a trailing partial
            // frame stays in Buffer until a later event completes it.
            buffer.Append(port.ReadExisting());
            while (true)
            {
                // Example: buffer "A\r\nB" gives frame "A" and leaves "B"; a later "C\r\n" then
                // makes "BC" the next frame.
                var idx = buffer.ToString().IndexOf(Terminator, StringComparison.Ordinal);
                if (idx < 0) break;

                var frame = buffer.ToString(0, idx);      // senza \r\n
                buffer.Remove(0, idx + Terminator.Length);

                /* --- CRC check KO: logga e NON scartare il frame --- */
                var crcOk = false;
                // A frame without a "CRC:" field gets CrcOk false, so InternalSend with requireCrc
                // true never accepts it as a reply.
                if (frame.Contains("CRC:"))
                {
                    crcOk = CrcHelper.Verify(frame, Terminator);
                    if (!crcOk)
                    {
                        var pos = frame.LastIndexOf("CRC:", StringComparison.Ordinal);
                        // The expected value is computed over the frame up to and including "CRC:"
                        // (pos + 4 characters) and logged in hex. The frame is still passed on,
                        // with CrcOk false.
                        var exp = CrcHelper.ComputeMissingCrc(frame[..(pos + 4)], Terminator);
                        Log.Error($"CRC KO on {portName}. Expected 0x{exp:X2}. Frame: {frame}");
                    }
                }
                MessageReceived?.Invoke(this, new MessageReceivedEventArgs(portName, frame, crcOk));
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error while reading frames on {Port}", portName);
        }
    }

    /// <summary>
    /// When the status has been changed.
    /// </summary>
    /// <param name="portName"></param>
    /// <param name="isOpen"></param>
    private async Task OnStatusChangedAsync (string portName, bool isOpen)
    {
        // Marshals to the WPF UI thread so subscribers of StatusChanged and the messenger can
        // update bound state directly.
        await App.Current.Dispatcher.InvokeAsync(() =>
        {
            StatusChanged?.Invoke(this, new SerialPortEventArgs(portName, isOpen));
            WeakReferenceMessenger.Default.Send(new SerialPortStatusChangedMessage(portName, isOpen));
        });
    }

    /* ------------------------------------------------------------------
     *  CORE SEND  (CRC-less o CRC-ok con error handling)
     * ----------------------------------------------------------------*/
    private async Task<string> InternalSend(string port, string command, bool requireCrc, CancellationToken ct)
    {

        // Throws at once for a port not opened through OpenAsync.
        if (!_ports.TryGetValue(port, out var state))
            throw new InvalidOperationException($"Port {port} is not open.");

        // ---------- acquisisci mutex ----------
        await state.IoLock.WaitAsync(ct);
        // The port's lock is held from the write until the reply or the timeout, so exchanges on
        // one port never overlap.
        try
        {
            /* ---------- attesa risposta ---------- */
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

            // Accepts the first frame from this port that meets the CRC rule, and TrySetResult
            // ignores any later frames. RunContinuationsAsynchronously keeps the awaiting code
            // from running on the receive thread that completes the task.
            void OnMessage(object? s, MessageReceivedEventArgs e)
            {
                if (e.PortName != port) return;
                if (requireCrc && !e.CrcOk) return;
                tcs.TrySetResult(e.Message);
            }

            // Subscribed before the command is written, so a reply that comes back at once is not
            // raised with no listener.
            MessageReceived += OnMessage;

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The reply must arrive within 5 seconds and before the caller cancels, whichever ends
            // first.
            cts.CancelAfter(TimeSpan.FromSeconds(5));

            try
            {
                // pulisce buffer lato PC
                state.Port.DiscardInBuffer();
                // Bytes still in the driver and any unended text in the frame buffer are discarded
                // before writing. The command is written as given, with its terminator coming from
                // the catalog or the caller.
                state.Buffer.Clear();
                state.Port.Write(command);                        // invio

                return await tcs.Task.WaitAsync(cts.Token);
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                // Only the internal timeout becomes a TimeoutException; cancellation by the caller
                // propagates as is.
                throw new TimeoutException($"Command '{command.Trim()}' timed out on {port}");
            }
            finally
            {
                // The handler is removed on every path, so finished sends leave no subscribers
                // behind.
                MessageReceived -= OnMessage;
            }
        }
        finally
        {
            state.IoLock.Release();
        }
    }

    /// <summary>
    /// Closes and disposes every port without detaching handlers or raising status events, then
    /// empties the table.
    /// </summary>
    public void Dispose ()
    {
        foreach (var kvp in _ports)
        {
            var st = kvp.Value;
            try { st.Port.Close(); } catch { }
            st.Port.Dispose();
        }

        _ports.Clear();
    }
}
