/*
 * Builds one MainProbe and gives that same instance to the comms view model and to the view model
 * of each tab, so all tabs share one probe.
 */
using System.Windows;
using Manager.Models;
using Manager.Operations;
using Manager.ViewModels;

namespace Manager.Views {
    #region CODEBEHIND
    /// <summary>
    /// The main window: one probe, every view model on it, the comms toolbar and the tabs.
    /// </summary>
    public partial class MainWindow : Window {
        private MainProbe probe = new MainProbe();
        private WindowSettings windowSettings = new WindowSettings();
        private WindowError windowError = new WindowError();

        public MainWindow() {
            InitializeComponent();
            // Set on the window, so the comms toolbar and any element not given its own
            // DataContext below binds to this view model.
            DataContext = new CommsViewModel(probe);
            TabHome.DataContext = new HomeViewModel(probe);
            TabModbus.DataContext = new ModbusViewModel(probe);
            TabMeasurements.DataContext = new MeasurementsViewModel(probe);
            TabConfig.DataContext = new ConfigViewModel(probe);
            TabFirmwareUpdate.DataContext = new FirmwareUpdateViewModel(probe);
            // This view model gets the window's single WindowError instead of the probe.
            ButtonErrors.DataContext = new ErrorViewModel(windowError);
        }

        private void OpenSettings(object sender, RoutedEventArgs e) {
            windowSettings.CreateWindow();
        }
    }
    #endregion
}
