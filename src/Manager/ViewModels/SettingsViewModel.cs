/*
 * Edits the production database path and the serial defaults (baud rate, parity and stop bits) as
 * strings bound to the window, starting from the saved user settings. Save writes them back and
 * persists them, converting baud rate and stop bits to int. Nothing changes in the settings until
 * Save runs.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Manager.Resources.Languages;

namespace Manager.ViewModels
{
    /// <summary>
    /// Settings window: the production database and the comms defaults that the toolbar starts from.
    /// </summary>
    public class SettingsViewModel : ViewModelBase
    {
        #region Variables

        private string _database_path = Properties.Settings.Default.productionDB;
        /// <summary>
        /// The integer settings are shown as text so they match the string choices below.
        /// </summary>
        private string _selected_baud_rate = Properties.Settings.Default.baudRate.ToString();
        private string _selected_parity = Properties.Settings.Default.parity;
        private string _selected_stop_bit = Properties.Settings.Default.stopBits.ToString();

        #endregion

        #region Properties

        public ObservableCollection<string> BaudRates { get; } = new ObservableCollection<string>() { "2400", "4800", "9600", "19200", "38400", "57600", "115200" };
        /// <summary>
        /// These are localized names from the language resources; the chosen text is stored as the
        /// parity setting.
        /// </summary>
        public ObservableCollection<string> Parities { get; } = new ObservableCollection<string>() { Language.Odd, Language.Even, Language.None };
        public ObservableCollection<string> StopBits { get; } = new ObservableCollection<string>() { "1", "2" };

        public string DatabasePath
        {
            get => _database_path;
            set
            {
                _database_path = value;
                NotifyPropertyChanged("DatabasePath");
            }
        }

        public string SelectedBaudRate
        {
            get => _selected_baud_rate;
            set
            {
                _selected_baud_rate = value;
                NotifyPropertyChanged("SelectedBaudRate");
            }
        }

        public string SelectedParity
        {
            get => _selected_parity;
            set
            {
                _selected_parity = value;
                NotifyPropertyChanged("SelectedParity");
            }
        }

        public string SelectedStopBit
        {
            get => _selected_stop_bit;
            set
            {
                _selected_stop_bit = value;
                NotifyPropertyChanged("SelectedStopBit");
            }
        }

        public ICommand Button_Save { get; set; }

        #endregion

        #region Constructor

        public SettingsViewModel()
        {
            Button_Save = new RelayCommand(Save);
        }

        #endregion

        #region Methods

        private void Save()
        {
            // A relative path is later combined with the program's folder by Database.Load.
            Properties.Settings.Default.productionDB = DatabasePath;
            // The choices in BaudRates and StopBits are all integer strings, so these parses
            // succeed for any value picked from the lists.
            Properties.Settings.Default.baudRate = int.Parse(SelectedBaudRate);
            Properties.Settings.Default.parity = SelectedParity;
            Properties.Settings.Default.stopBits = int.Parse(SelectedStopBit);
            Properties.Settings.Default.Save();
        }

        #endregion
    }
}
