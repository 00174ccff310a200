/*
 * CAN bit rates of the particle counter as CANopen bit-rate indexes, so the factory code 4 is 125K;
 * None (-1) is the N/A item and is never sent.
 */
namespace dradavio.Models;

public enum ParticleCANBaudrate
{
    None = -1,
    _125K = 4,
    _250K = 3,
    _500K = 2,
    _1000K = 0
}
