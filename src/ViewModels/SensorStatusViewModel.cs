/*
 * Holds one sensor's displayed state (name, chosen port, open flag, model, serial, firmware,
 * latest readings) as observable properties generated from its fields, next to the client it was
 * constructed with.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using dradavio.Protocol;

namespace dradavio.ViewModels;

public partial class SensorStatusViewModel : SafeViewModelBase
{
	[ObservableProperty]
	private string _name;

	[ObservableProperty]
	private string? _selectedPort;

	[ObservableProperty]
	private bool _isOpen;

	private readonly ISensorClient _client;

	[ObservableProperty]
	private IDictionary<string, double>? values;

	[ObservableProperty]
	private string model = string.Empty;

	[ObservableProperty]
	private string serial = string.Empty;

	[ObservableProperty]
	private string firmware = string.Empty;

	public SensorStatusViewModel(ISensorClient client, string name)
	{
		_client = client;

		_name = name;
	}
}
