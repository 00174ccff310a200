/*
 * RS232 rates of the particle counter; None (-1) is the N/A item and is never sent.
 */
namespace dradavio.Models;

public enum ParticleRS232Baudrate
{
    None = -1,
    _9600 = 0,
    _19200 = 1,
    _57600 = 2,
    _115200 = 3
}
