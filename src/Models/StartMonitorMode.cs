/*
 * Ways the particle counter starts a measurement; the integer is the code sent with SStartMode.
 */
namespace dradavio.Models;

public enum StartMonitorMode
{
    TimeControlled = 0,
    DigitalInput = 1,
    Rs232 = 2,
    Automatic = 3
}
