namespace dradavio.Services
{
    /// <summary>
    /// Represents the event data for when a message is received on a serial port, including the port name, message
    /// content, and CRC validation result.
    /// </summary>
    /// <remarks>This class is typically used in event handlers to access information about a received message
    /// and the state of its CRC check. Use it to determine whether the received message has passed CRC validation and
    /// to identify the source port.</remarks>
    /// <param name="portName">The name of the serial port on which the message was received.</param>
    /// <param name="message">The content of the received message.</param>
    /// <param name="crcOk">true if the CRC check for the message was successful; otherwise, false.</param>
    public sealed class MessageReceivedEventArgs(string portName, string message, bool crcOk)
        : EventArgs
    {
        /// <summary>
        /// Gets the name of the port associated with the current instance.
        /// </summary>
        public string PortName { get; } = portName;

        /// <summary>
        /// Gets the message contents of the sensor.
        /// </summary>
        public string Message { get; } = message;

        /// <summary>
        /// Gets a value indicating whether the CRC validation succeeded.
        /// </summary>
        public bool CrcOk { get; } = crcOk;
    }
}
