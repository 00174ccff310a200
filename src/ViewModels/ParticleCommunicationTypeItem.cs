/*
 * Pairs a display label with a particle communication type value.
 */
using dradavio.Models;

namespace dradavio.ViewModels;

public record ParticleCommunicationTypeItem(string Label, ParticleCommunicationType Value);
