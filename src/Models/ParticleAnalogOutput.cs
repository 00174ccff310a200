/*
 * Values the particle counter can put on its analog output; the integer is the code sent with SAO1.
 */
namespace dradavio.Models;

public enum ParticleAnalogOutput
{
    Deactivated = 0,
    ISO_SAE_4 = 1,
    ISO_SAE_6 = 2,
    ISO_SAE_14 = 3,
    ISO_SAE_21 = 4,
    ISO_SAE_SEQ = 5,
    NAS = 6,
    GOST = 7
}
