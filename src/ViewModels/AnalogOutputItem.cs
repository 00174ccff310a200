/*
 * Pairs a display label with an analog output value for selection lists.
 */
using dradavio.Models;

namespace dradavio.ViewModels;

public record AnalogOutputItem(string Label, AnalogOutput Value);
