/*
 * Signals a moisture sensor analog output can carry; the integer is the code sent with SAO1/SAO2.
 */
namespace dradavio.Models;

public enum AnalogOutput
{
    Temperature = 0,
    RelativeHumidity = 1,
    Fixed4mA = 2,
    Fixed12mA = 3,
    Fixed20mA = 4
}
