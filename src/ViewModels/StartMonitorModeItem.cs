/*
 * Pairs a display label with a monitoring start mode for selection.
 */
using dradavio.Models;

namespace dradavio.ViewModels;

public record StartMonitorModeItem(string Label, StartMonitorMode Value);
