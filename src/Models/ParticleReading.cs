namespace dradavio.Models;

/// <summary>
/// Представляет отдельное показание счётчика частиц.
/// </summary>
public record ParticleReading(
    double TimeHours,
    double Iso4um,
    double Iso6um,
    double Iso14um,
    double Iso21um,
    int Sae4um,
    int Sae6um,
    int Sae14um,
    int Sae21um,
    int Nas,
    int Gost,
    double Conc4um,
    double Conc6um,
    double Conc14um,
    double Conc21um,
    int FIndex,
    int MTimeSeconds,
    string Erc1,
    string Erc2,
    string Erc3,
    string Erc4,
    string Crc)
{
}
