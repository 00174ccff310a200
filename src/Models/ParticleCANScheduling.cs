/*
 * CAN transmission scheduling of the particle counter; None (-1) is the N/A item and is never sent.
 */
namespace dradavio.Models;

public enum ParticleCANScheduling
{
    None = -1,
    Deactivated = 0,
    Activated = 1
}
