/*
 * Holds a moisture sensor's readings and analog output choices as toolkit-generated bindable
 * properties that notify on change. Nothing here computes or validates a value.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace dradavio.ViewModels {
    public partial class Fmss01SensorViewModel : ObservableObject {
        [ObservableProperty]
        private double rH;

        [ObservableProperty]
        private double temperature;

        [ObservableProperty]
        private string operatingTime;

        /// <summary>
        /// Nullable, so AHScal can hold no value at all, separate from zero.
        /// </summary>
        [ObservableProperty]
        private int? aHScal;

        [ObservableProperty]
        private AnalogOutputItem selectedAO1Signal;

        [ObservableProperty]
        private AnalogOutputItem selectedAO2Signal;

        public Fmss01SensorViewModel() {
        }
    }
}
