/*
 * Immutable pair of a port name and the exception behind a fault on that port, both fixed at
 * construction.
 */
namespace dradavio.Services
{
    /// <summary>
    /// Implements a read-only pair with a port name and cause of the fault
    /// </summary>
    /// <remarks>Used in fault event handlers</remarks>
    public sealed class SerialPortFaultEventArgs : EventArgs
    {
        /// <summary>
        /// Both arguments are stored as given, without checks.
        /// </summary>
        public SerialPortFaultEventArgs(string portName, Exception cause)
        {
            PortName = portName;
            Cause = cause;
        }

        /// <summary>
        /// The port's name
        /// </summary>
        public string PortName { get; }

        /// <summary>The reason of the fault.</summary>
        public Exception Cause { get; }
    }
}
