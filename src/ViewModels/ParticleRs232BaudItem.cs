/*
 * Pairs a display label with an RS232 baud rate value.
 */
using dradavio.Models;

namespace dradavio.ViewModels;

public record ParticleRs232BaudItem(string Label, ParticleRS232Baudrate Value);
