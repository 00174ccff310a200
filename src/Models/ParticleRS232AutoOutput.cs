/*
 * RS232 automatic output of the particle counter; None (-1) is the N/A item and is never sent.
 */
namespace dradavio.Models;

public enum ParticleRS232AutoOutput
{
    None = -1,
    Deactivated = 0,
    Activated = 1
}
