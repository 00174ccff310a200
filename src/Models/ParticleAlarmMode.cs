/*
 * Alarm modes of the particle counter; the integer is the code sent with SAlarmD.
 */
namespace dradavio.Models;

public enum ParticleAlarmMode
{
    Standard = 0,
    Filter = 1
}
