/*
 * Pairs a display label with an RS232 automatic output value.
 */
using dradavio.Models;

namespace dradavio.ViewModels;

public record ParticleRs232AutoOutputItem(string Label, ParticleRS232AutoOutput Value);
