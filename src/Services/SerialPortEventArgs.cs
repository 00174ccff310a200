/*
 * Immutable payload of the serial service's StatusChanged event: a port name and whether that port
 * is now open, both fixed by the constructor. SerialPortsViewModel compares PortName with each
 * sensor's recorded port and copies IsOpen onto that sensor.
 */
namespace dradavio.Services
{
    /// <summary>
    /// Event arguments for serial port events, containing information about the port and its current state.
    /// </summary>
    public class SerialPortEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the name of the port associated with the current instance.
        /// </summary>
        public string PortName { get; }

        /// <summary>
        /// Gets a value indicating whether the connection is currently open.
        /// </summary>
        public bool IsOpen { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SerialPortEventArgs"/> class.
        /// </summary>
        /// <param name="portName">The port name.</param>
        /// <param name="isOpen">A boolean indicating whether the connection is open or closed.</param>
        public SerialPortEventArgs(string portName, bool isOpen)
        {
            // Values are stored as given, without checks.
            PortName = portName;
            IsOpen = isOpen;
        }
    }
}
