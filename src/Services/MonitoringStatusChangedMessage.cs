using CommunityToolkit.Mvvm.Messaging.Messages;

namespace dradavio.Services
{
    /// <summary>
    /// Message sent when the monitoring's status has changed
    /// </summary>
    public sealed class MonitoringStatusChangedMessage(bool isMonitoring) : ValueChangedMessage<bool>(isMonitoring);

}
