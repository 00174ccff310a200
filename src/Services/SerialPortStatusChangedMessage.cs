using CommunityToolkit.Mvvm.Messaging.Messages;

namespace dradavio.Services
{
    /// <summary>
    /// Message sent when the serial port's global status has changed
    /// </summary>
    public sealed class SerialPortStatusChangedMessage(string portName, bool isOpen) : ValueChangedMessage<(string PortName, bool IsOpen)>((portName, isOpen));
}
