/*
 * Pairs a display label with a CAN baud rate value.
 */
using dradavio.Models;

namespace dradavio.ViewModels;

public record ParticleCANBaudrateItem(string Label, ParticleCANBaudrate Value);
