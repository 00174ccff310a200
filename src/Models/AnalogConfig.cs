/*
 * Mutable holder for two analog output settings, an optional AHScal value and a CRC string.
 */
namespace dradavio.Models;

public class AnalogConfig
{
    public AnalogOutput AO1 { get; set; }  // Analog Output 1 (4-20mA)
    public AnalogOutput AO2 { get; set; }  // Analog Output 2 (4-20mA)
    public int? AHScal { get; set; }
    public string CRC { get; set; }
}
