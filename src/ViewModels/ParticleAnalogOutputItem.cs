/*
 * Pairs a display label with a particle analog output value.
 */
using dradavio.Models;

namespace dradavio.ViewModels;

public record ParticleAnalogOutputItem(string Label, ParticleAnalogOutput Value);
