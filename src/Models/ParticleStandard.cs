/*
 * Cleanliness standards of the particle counter; the integer is the code sent with SStd.
 */
namespace dradavio.Models;

public enum ParticleStandard
{
    ISO4406 = 0,
    SAE_AS4059 = 1,
    NAS1638 = 2,
    GOST = 3
}
