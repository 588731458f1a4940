/*
 * Edits the plot's velocity and temperature units and which series are visible, starting from the
 * saved user settings. Nothing is stored until Save copies all six values back and persists them.
 * Save then publishes RedrawPlot so the plot is drawn again with the new values.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Manager.Operations;

namespace Manager.ViewModels
{
    /// <summary>
    /// Measurement options window: the units and the series that the plot shows.
    /// </summary>
    public class MeasurementOptionsViewModel : ViewModelBase
    {
        #region Properties

        public ObservableCollection<string> VelocityUnits { get; } = new ObservableCollection<string>() { "mm/s", "cm/s", "m/s", "in/s", "ft/s", "ft/m" };
        public ObservableCollection<string> TemperatureUnits { get; } = new ObservableCollection<string>() { "Celsius", "Fahrenheit" };

        /// <summary>
        /// These are read once when the view model is built; the plain properties raise no change
        /// notification, so later changes to the settings are not reflected here.
        /// </summary>
        public string SelectedVelocityUnit { get; set; } = Properties.Settings.Default.velocityUnits;
        public string SelectedTemperatureUnit { get; set; } = Properties.Settings.Default.temperatureUnits;
        public bool VelocityVisible { get; set; } = Properties.Settings.Default.velocityVisible;
        public bool QualityVisible { get; set; } = Properties.Settings.Default.qualityVisible;
        public bool TemperatureVisible { get; set; } = Properties.Settings.Default.temperatureVisible;
        public bool VoltageVisible { get; set; } = Properties.Settings.Default.voltageVisible;

        public ICommand Button_Save { get; set; }

        #endregion

        #region Constructor

        public MeasurementOptionsViewModel()
        {
            Button_Save = new RelayCommand(Save);
        }

        #endregion

        #region Methods

        private void Save()
        {
            Properties.Settings.Default.velocityUnits = SelectedVelocityUnit;
            Properties.Settings.Default.temperatureUnits = SelectedTemperatureUnit;
            Properties.Settings.Default.velocityVisible = VelocityVisible;
            Properties.Settings.Default.qualityVisible = QualityVisible;
            Properties.Settings.Default.temperatureVisible = TemperatureVisible;
            Properties.Settings.Default.voltageVisible = VoltageVisible;
            // This persists the values for the user, so they load on the next run.
            Properties.Settings.Default.Save();

            // RedrawPlot is published after the save, so subscribers read the new values.
            Mediator.Publish("RedrawPlot", null);
        }

        #endregion
    }
}
