/*
 * Pairs a display label with a CAN scheduling value for selection.
 */
using dradavio.Models;

namespace dradavio.ViewModels;

public record ParticleCANSchedulingItem(string Label, ParticleCANScheduling Value);
