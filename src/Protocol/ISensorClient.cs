/*
 * Marks a sensor client, so a SensorStatusViewModel can hold either sensor's client.
 */
namespace dradavio.Protocol;

public interface ISensorClient
{
}
