/*
 * Pairs a display label with a particle standard value for selection.
 */
using dradavio.Models;

namespace dradavio.ViewModels;

public record StandardItem(string Label, ParticleStandard Value);
