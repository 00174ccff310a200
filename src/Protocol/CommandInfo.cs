/*
 * Pairs a command text with whether the sensor's reply carries a CRC.
 */
namespace dradavio.Protocol
{
    public sealed record CommandInfo (string Text, bool ResponseHasCrc);
}
