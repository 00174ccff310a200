/*
 * Holds one moisture reading: two humidity values, two temperatures and hours, in the units noted.
 */
namespace dradavio.Models;

public record MoistureReading(
    double RelativeHumidity,       // %RH
    double AbsoluteHumidity,       // g/m³
    double Temperature,            // °C
    double PcbTemperature,         // °C
    double Hours);                 // h
