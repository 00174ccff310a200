/*
 * Runs an async action and turns its failures into dialog requests sent over the default
 * weak-reference messenger, so derived view models need no try/catch of their own. Sensor
 * mismatches, timeouts and I/O errors get warning or error dialogs and then run the optional
 * onIoError callback.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using static dradavio.Services.SensorParser;

namespace dradavio.ViewModels;

public abstract class SafeViewModelBase : ObservableRecipient
{
	protected async Task ExecuteSafeAsync(Func<Task> action, Action? onIoError = null)
	{
		try
		{
			await action();
		}
		catch (SensorMismatchException ex)
		{
			WeakReferenceMessenger.Default.Send(new ShowDialogMessage($"Sensor mismatch: expected {ex.Expected}, founded {ex.Actual}!", "Sensor Mismatch", System.Windows.MessageBoxImage.Warning));
			onIoError?.Invoke();
		}
		catch (TimeoutException)
		{
			WeakReferenceMessenger.Default.Send(new ShowDialogMessage("No data received", "Timeout", System.Windows.MessageBoxImage.Warning));
			onIoError?.Invoke();
		}
		catch (IOException ex)
		{
			WeakReferenceMessenger.Default.Send(new ShowDialogMessage($"I/O Connection Error: {ex.Message}", "Connection", System.Windows.MessageBoxImage.Error));
			onIoError?.Invoke();
		}
		catch (Exception ex)
		{
			// Only unexpected exceptions are logged, and onIoError is not invoked here, so that
			// callback fires solely for the three known failure types above.
			Serilog.Log.Error(ex, "Errore imprevisto");
			WeakReferenceMessenger.Default.Send(new ShowDialogMessage(ex.Message, "Error", System.Windows.MessageBoxImage.Error));
		}
	}
}
