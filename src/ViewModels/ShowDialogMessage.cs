/*
 * Carries the text, title and icon for a message box dialog.
 */
using System.Windows;

namespace dradavio.ViewModels;

public record ShowDialogMessage(string Text, string Title, MessageBoxImage Icon);
