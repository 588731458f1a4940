/*
 * Backs a WPF configuration screen with four tabs: names (0), Modbus serial settings (1),
 * measurement and velocity options (2) and production data (3). Load and Save walk the register
 * names listed for the selected tab and publish one read or write per register on the Mediator
 * "ModbusCommsTx" channel, using the MainProbe held in _probe. ConfigViewModelUpdateGUI copies the
 * values then held in the probe's ModbusMemory back into the Selected* properties. Each option
 * list doubles as the wire encoding: Save writes a selection's list position, and the refresh
 * indexes the list with the register value, so reordering a list changes what the device receives.
 * When the process is named "Manager", a production database supplies unit records, and a
 * production save ends by opening a production window and publishing "UpdateDatabase".
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Text;
using System.Windows;
using System.Globalization;

using CommunityToolkit.Mvvm.Input;
using Manager.Models;
using Manager.Operations;
using Manager.Resources.Languages;
using System.Linq;
using Microsoft.Win32;
using System.Configuration;

namespace Manager.ViewModels
{
    /// <summary>
    /// Every property raises its change notice by a hard-coded name string, so renaming a property
    /// means renaming its string too, or bindings stop updating without any error.
    /// </summary>
    public class ConfigViewModel : ViewModelBase
    {
        #region Private Variables

        /// <summary>
        /// Both constants are positions in the _tabs lists that Load and Save build. Saving tab 1
        /// reboots the probe and forces a disconnect instead of reloading, and tab 3 turns on the
        /// production-database checks and the production window.
        /// </summary>
        private const int MODBUS_TAB = 1;
        private const int PRODUCTION_TAB = 3;

        /// <summary>
        /// Holds the unit key chosen from AvailableMUIs as a string; Save and the setter parse it
        /// as an integer key into ProductionDB.product_db.
        /// </summary>
        private string _selected_mainstream_ui;
        private string _database_path;
        private string _selected_device_locale;
        /// <summary>
        /// These display strings are filled from two sources: the database record when a unit is
        /// chosen, and the probe registers during a production refresh.
        /// </summary>
        private string _mfr_date;
        private string _pcb_version;
        private string _mfr_serial_number;
        private string _encryption_key;
        private string _build_date;
        private string _fw_version;
        private string _device_serial_number;
        private string _device_locale;
        private string _device_name;
        private string _app_name;

        /// <summary>
        /// In each list the position of an entry is the number sent to or read from the device,
        /// except the Modbus address, where the number itself is sent.
        /// </summary>
        private ObservableCollection<string> _baud_rates;
        private ObservableCollection<string> _stop_bits;
        private ObservableCollection<string> _parity;
        private ObservableCollection<string> _data_bits;
        private ObservableCollection<string> _modbus_address;
        /// <summary>
        /// The selections are matched to their lists by exact string equality in GetParameterIndex,
        /// so a value must be spelled exactly as the list entry, localized text included.
        /// </summary>
        private string _selected_baud_rates;
        private string _selected_stop_bits;
        private string _selected_parity;
        private string _selected_data_bits;
        private string _selected_modbus_address;

        private ObservableCollection<string> _measurement_intervals;
        private ObservableCollection<string> _measurement_times;
        private ObservableCollection<string> _measurement_limits;
        private ObservableCollection<string> _mams_cycle_count;
        private ObservableCollection<string> _noise_suppression;
        private ObservableCollection<string> _signal_quality_cut_off;
        private ObservableCollection<string> _fail_holdoff_count;
        private string _selected_measurement_intervals;
        private string _selected_measurement_times;
        private string _selected_measurement_limits;
        private string _selected_mams_cycle_count;
        private string _selected_noise_suppression;
        private string _selected_signal_quality_cut_off;
        private string _selected_fail_holdoff_count;
        /// <summary>
        /// These flags map to registers holding 1 for true and 0 for false.
        /// </summary>
        private bool _direction_reversal;
        private bool _bidirection_velocity;
        private bool _histogram_averaging;

        /// <summary>
        /// Shared with the rest of the program: Load and Save set its Status to COMMUNICATING
        /// during transfers and back to CONNECTED afterwards, and they read MsgRxd or ActiveError
        /// after each publish to judge the result.
        /// </summary>
        private MainProbe _probe;
        private int _selectedTab;
        /// <summary>
        /// Receives windowProduction in OpenProductionWindow, so the window is created through the
        /// IWindowService interface.
        /// </summary>
        private IWindowService windowServiceProduction;

        #endregion


        #region Properties

        /// <summary>
        /// Set once in the constructor from the localized resources.
        /// </summary>
        public string TabTitle
        {
            get;
            protected set;
        }
        /// <summary>
        /// True only in the CONNECTED state, so any control bound to it is disabled while Load or
        /// Save has the probe in COMMUNICATING. ConfigViewModelUpdateGUI raises its change notice,
        /// since the getter itself has no backing field.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                if (this.Probe.Status == MainProbe.State.CONNECTED)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Selects which _tabs list Load and Save process, so it must stay within 0 to 3, or
        /// indexing _tabs throws ArgumentOutOfRangeException. It also decides whether the refresh
        /// reads the production registers.
        /// </summary>
        public int SelectedTab
        {
            get { return _selectedTab; }
            set
            {
                _selectedTab = value;
                NotifyPropertyChanged("SelectedTab");
            }
        }
        /// <summary>
        /// For display only; ChangeDatabase updates it together with the persisted setting.
        /// </summary>
        public String DatabasePath
        {
            get { return _database_path; }
            set
            {
                _database_path = value;
                NotifyPropertyChanged("DatabasePath");
            }
        }
        /// <summary>
        /// Save sends this as ASCII bytes cut or zero-padded to 32, and the refresh assigns the
        /// trimmed register value back.
        /// </summary>
        public String DeviceName
        {
            get { return _device_name; }
            set
            {
                _device_name = value;
                NotifyPropertyChanged("DeviceName");
            }
        }
        public String AppName
        {
            get { return _app_name; }
            set
            {
                _app_name = value;
                NotifyPropertyChanged("AppName");
            }
        }
        /// <summary>
        /// The list setters raise no change notice. Only AvailableMUIs is replaced after
        /// construction, and ChangeDatabase raises its notice by hand.
        /// </summary>
        public ObservableCollection<string> BaudRates
        {
            get { return this._baud_rates; }
            set { this._baud_rates = value; }
        }
        public ObservableCollection<string> StopBits
        {
            get { return this._stop_bits; }
            set { this._stop_bits = value; }
        }
        public ObservableCollection<string> Parity
        {
            get { return this._parity; }
            set { this._parity = value; }
        }
        public ObservableCollection<string> DataBits
        {
            get { return this._data_bits; }
            set { this._data_bits = value; }
        }
        public ObservableCollection<string> ModbusAddress
        {
            get { return this._modbus_address; }
            set { this._modbus_address = value; }
        }
        /// <summary>
        /// Save looks this up in BaudRates and sends its position: "19200" is at index 3, so the
        /// value 3 goes out as four bytes in machine byte order from BitConverter.
        /// </summary>
        public String SelectedBaudRate
        {
            get { return this._selected_baud_rates; }
            set 
            { 
                this._selected_baud_rates = value;
                NotifyPropertyChanged("SelectedBaudRate");
            }
        }       
        public String SelectedStopBit
        {
            get { return this._selected_stop_bits; }
            set 
            { 
                this._selected_stop_bits = value;
                NotifyPropertyChanged("SelectedStopBit");
            }
        }        
        public String SelectedParity
        {
            get { return this._selected_parity; }
            set 
            { 
                this._selected_parity = value;
                NotifyPropertyChanged("SelectedParity");
            }
        }        
        public String SelectedDataBits
        {
            get { return this._selected_data_bits; }
            set 
            { 
                this._selected_data_bits = value;
                NotifyPropertyChanged("SelectedDataBits");
            }
        }
        /// <summary>
        /// Unlike the other selections, the address string is parsed and sent as the number itself,
        /// not as its list position.
        /// </summary>
        public String SelectedModbusAddress
        {
            get { return this._selected_modbus_address; }
            set 
            { 
                this._selected_modbus_address = value;
                NotifyPropertyChanged("SelectedModbusAddress");
            }
        }
        /// <summary>
        /// Measurement and velocity options shown on tab 2; each selection below is resolved to its
        /// list position when saved.
        /// </summary>
        public ObservableCollection<string> MeasurementIntervals
        {
            get { return this._measurement_intervals; }
            set { this._measurement_intervals = value; }
        }
        public ObservableCollection<string> MeasurementTimes
        {
            get { return this._measurement_times; }
            set { this._measurement_times = value; }
        }
        public ObservableCollection<string> MeasurementLimit
        { 
            get { return this._measurement_limits; }
            set { this._measurement_limits = value; }
        }
        public ObservableCollection<string> MAMSCycleCount
        {
            get { return this._mams_cycle_count; }
            set { this._mams_cycle_count = value; }
        }
        public ObservableCollection<string> NoiseSuppression
        {
            get { return this._noise_suppression; }
            set { this._noise_suppression = value; }
        }
        public ObservableCollection<string> SignalQualityCutOff
        {
            get { return this._signal_quality_cut_off; }
            set { this._signal_quality_cut_off = value; }
        }
        public ObservableCollection<string> FailHoldOffCount
        {
            get { return this._fail_holdoff_count; }
            set { this._fail_holdoff_count = value; }
        }
        /// <summary>
        /// Refresh sets this from MeasurementIntervals[value], so it always holds one of the list's
        /// own strings unless cleared to null on disconnect.
        /// </summary>
        public String SelectedMeasurementIntervals
        {
            get { return this._selected_measurement_intervals; }
            set 
            { 
                this._selected_measurement_intervals = value;
                NotifyPropertyChanged("SelectedMeasurementIntervals");
            }
        }
        public String SelectedMeasurementTimes
        {
            get { return this._selected_measurement_times; }
            set 
            { 
                this._selected_measurement_times = value;
                NotifyPropertyChanged("SelectedMeasurementTimes");
            }
        }
        public String SelectedMeasurementLimit
        {
            get { return this._selected_measurement_limits; }
            set 
            { 
                this._selected_measurement_limits = value;
                NotifyPropertyChanged("SelectedMeasurementLimit");
            }
        }
        public String SelectedMAMSCycleCount
        {
            get { return this._selected_mams_cycle_count; }
            set 
            { 
                this._selected_mams_cycle_count = value;
                NotifyPropertyChanged("SelectedMAMSCycleCount");
            }
        }
        public String SelectedNoiseSuppression
        {
            get { return this._selected_noise_suppression; }
            set 
            { 
                this._selected_noise_suppression = value;
                NotifyPropertyChanged("SelectedNoiseSuppression");
            }
        }
        public String SelectedSignalQualityCutOff
        {
            get { return this._selected_signal_quality_cut_off; }
            set 
            { 
                this._selected_signal_quality_cut_off = value;
                NotifyPropertyChanged("SelectedSignalQualityCutOff");
            }
        }
        public String SelectedFailHoldOffCount
        {
            get { return this._selected_fail_holdoff_count; }
            set 
            { 
                this._selected_fail_holdoff_count = value;
                NotifyPropertyChanged("SelectedFailHoldOffCount");
            }
        }
        /// <summary>
        /// Save writes 1 when true and 0 when false; the refresh sets it true only for a register
        /// value of exactly 1.
        /// </summary>
        public bool DirectionReversal
        {
            get { return this._direction_reversal; }
            set
            {
                this._direction_reversal = value;
                NotifyPropertyChanged("DirectionReversal");
            }
        }
        public bool BidirectionVelocity
        {
            get { return this._bidirection_velocity; }
            set
            {
                this._bidirection_velocity = value;
                NotifyPropertyChanged("BidirectionVelocity");
            }
        }
        public bool HistogramAveraging
        {
            get { return this._histogram_averaging; }
            set
            {
                this._histogram_averaging = value;
                NotifyPropertyChanged("HistogramAveraging");
            }
        }
        /// <summary>
        /// Visible only at PRODUCTION access; any lower level gives Hidden, which keeps the layout
        /// space rather than collapsing it.
        /// </summary>
        public Visibility ProductionMode
        {
            get { 
                if (this.Probe.Access == AccessLevels.PRODUCTION)
                    return Visibility.Visible;
                else
                    return Visibility.Hidden;
            }
        }

        /// <summary>
        /// Holds the keys of database records whose Status is neither -1 nor 1, as strings; it
        /// stays null when the database fails to load at startup.
        /// </summary>
        public ObservableCollection<string> AvailableMUIs
        {
            get;
            set;
        }
        /// <summary>
        /// An empty string clears all eight production fields. Any other value is parsed with
        /// int.Parse and used as a key into product_db, so a non-numeric or absent key throws, and
        /// null also reaches the parse, since null is not equal to "".
        /// </summary>
        public String SelectedMainstreamUI
        {
            get { return this._selected_mainstream_ui; }
            set 
            {
                this._selected_mainstream_ui = value;
                if (this._selected_mainstream_ui == "")
                {
                    this.MfrDate = "";
                    this.PCBVersion = "";
                    this.MfrSerialNumber = "";
                    this.EncryptionKey = "";
                    this.BuildDate = "";
                    this.FWVersion = "";
                    this.DeviceSerialNumber = "";
                    this.DeviceLocale = "";
                } else
                {
                    // Each record is indexed by Database.DBPositionIndex; the DateBuild entry must
                    // accept a format string, since it is shown as dd/MM/yyyy.
                    var product_db = this.ProductionDB.product_db[int.Parse(this._selected_mainstream_ui)];
                    this.MfrDate = product_db[(int)Database.DBPositionIndex.DateBuild].ToString("dd/MM/yyyy");
                    this.PCBVersion = product_db[(int)Database.DBPositionIndex.PCBA].ToString();
                    this.MfrSerialNumber = product_db[(int)Database.DBPositionIndex.ProbeSerial].ToString();
                    // Only the first eight characters of this entry are shown; a string shorter
                    // than eight throws ArgumentOutOfRangeException.
                    this.EncryptionKey = product_db[10].ToString().Substring(0, 8);
                    // These four come from the device, not the database, so they are blanked here
                    // and filled only when a production refresh reads the probe registers;
                    // OpenProductionWindow later passes them on in the "UpdateDatabase" message.
                    this.BuildDate = "";
                    this.FWVersion = "";
                    this.DeviceSerialNumber = "";
                    this.DeviceLocale = "";
                }
                // The notice is raised after the dependent fields, so a binding sees the fields
                // already matching the new unit.
                NotifyPropertyChanged("SelectedMainstreamUI");
            }
        }
        /// <summary>
        /// The position of a code in this list is the value written to Device_Locale, and the
        /// refresh shows Locale[register value]; the list is only built when the process is named
        /// "Manager".
        /// </summary>
        public ObservableCollection<string> Locale
        {
            get;
            set;
        }
        public String SelectedLocale
        {
            get { return this._selected_device_locale; }
            set 
            { 
                this._selected_device_locale = value;
                NotifyPropertyChanged("SelectedLocale");
            }
        }
        public String MfrDate
        {
            get { return this._mfr_date; }
            set
            {
                this._mfr_date = value;
                NotifyPropertyChanged("MfrDate");
            }
        }
        public String PCBVersion
        {
            get { return this._pcb_version; }
            set
            {
                this._pcb_version = value;
                NotifyPropertyChanged("PCBVersion");
            }
        }
        public String MfrSerialNumber
        {
            get { return this._mfr_serial_number; }
            set {
                this._mfr_serial_number = value;
                NotifyPropertyChanged("MfrSerialNumber");
            }
        }
        public String EncryptionKey
        {
            get { return this._encryption_key; }
            set
            {
                this._encryption_key = value;
                NotifyPropertyChanged("EncryptionKey");
            }
        }
        public String BuildDate
        {
            get { return this._build_date; }
            set
            {
                this._build_date = value;
                NotifyPropertyChanged("BuildDate");
            }
        }
        public String FWVersion
        {
            get { return this._fw_version; }
            set {
                this._fw_version = value;
                NotifyPropertyChanged("FWVersion");
            }
        }

        public String DeviceSerialNumber
        {
            get { return this._device_serial_number; }
            set {
                this._device_serial_number = value;
                NotifyPropertyChanged("DeviceSerialNumber");
            }
        }

        public String DeviceLocale
        {
            get { return this._device_locale; }
            set
            {
                this._device_locale = value;
                NotifyPropertyChanged("DeviceLocale");
            }
        }

        /// <summary>
        /// Built only in the "Manager" process; Save checks it for null before reading records from
        /// it on the production tab.
        /// </summary>
        public Database ProductionDB
        {
            get;
            set;
        }

        public ProductionViewModel ProductionVM
        {
            get;
            set;
        }

        /// <summary>
        /// Created for every instance at construction, while a view model is attached to it only in
        /// the "Manager" branch of the constructor or when OpenProductionWindow finds the view
        /// destroyed. Save reads WindowOpen on it to refuse a new production save while the
        /// previous window is still open.
        /// </summary>
        WindowProduction windowProduction = new WindowProduction();

        /// <summary>
        /// Unlike the other properties, the constructor writes _probe directly, so no change notice
        /// is raised for the initial probe.
        /// </summary>
        public Manager.Models.MainProbe Probe
        {
            get { return this._probe; }
            set {
                this._probe = value;
                NotifyPropertyChanged("Probe");
            }
        }
        #endregion


        #region Commands

        /// <summary>
        /// Visible for ADMIN and any level above it in the enum ordering, the same threshold that
        /// Save requires before writing.
        /// </summary>
        public Visibility DefaultVisible
        {
            get
            {
                if (this.Probe.Access >= AccessLevels.ADMIN)
                {
                    return Visibility.Visible;
                } 
                else
                {
                    return Visibility.Hidden;
                }
            }
        }

        public AsyncRelayCommand Button_Load
        {
            get;
            set;
        }

        public AsyncRelayCommand Button_Save
        {
            get;
            set;
        }

        public AsyncRelayCommand Button_ChangeDatabase
        {
            get;
            set;
        }

        public AsyncRelayCommand Button_DefaultProbe
        {
            get;
            set;
        }

        public AsyncRelayCommand Button_DefaultVelocity
        {
            get;
            set;
        }

        #endregion        

        #region Constructor
        /// <summary>
        /// The process-name check gates everything that needs the production database, so in any
        /// other process ProductionDB, AvailableMUIs, Locale and ProductionVM stay null. The option
        /// lists and commands are built in every case.
        /// </summary>
        public ConfigViewModel(Manager.Models.MainProbe a_probe)
        {
            this.TabTitle = Language.Configuration;
            this._probe = a_probe;

            //PRODUCTION DATABASE
            if (Process.GetCurrentProcess().ProcessName == "Manager")
            {
                // The path is shown even when loading it fails, because it is assigned before Load
                // is called.
                DatabasePath = Properties.Settings.Default.productionDB;

                this.ProductionDB = new Database();
                // A return of 0 is taken as success; on any other result AvailableMUIs is not
                // created and the unit list stays empty.
                if (this.ProductionDB.Load(Properties.Settings.Default.productionDB) == 0)
                {
                    this.AvailableMUIs = new ObservableCollection<string>();
                    foreach (var key in this.ProductionDB.product_db.Keys)
                    {
                        // Records with Status -1 or 1 are left out of the unit list;
                        // ChangeDatabase applies the same filter.
                        if (!(ProductionDB.product_db[key][(int)Database.DBPositionIndex.Status] == -1 || ProductionDB.product_db[key][(int)Database.DBPositionIndex.Status] == 1))
                        {
                            this.AvailableMUIs.Add(key.ToString());
                        }
                    }
                }                   
                
                this.Locale = new ObservableCollection<string>()
                {
                    "UK",
                    "IT",
                    "CL",
                    "JP",
                    "ES",
                    "US",
                    "KR",
                    "PT",
                };
                // "UK" at index 0 is the default locale, which Save would send as 0.
                this.SelectedLocale = this.Locale[0];

                // The production window is given its view model once here; OpenProductionWindow
                // attaches it again only after the view has been destroyed.
                this.ProductionVM = new ProductionViewModel();
                this.windowProduction.AttachViewModel(this.ProductionVM);
                
            }

            // Position is the encoded value: "2400" sends 0 and "115200" sends 6, and a register
            // value of 3 shows "19200".
            this.BaudRates = new ObservableCollection<string>()
            {
                "2400",
                "4800",
                "9600",
                "19200",
                "38400",
                "57600",
                "115200",
            };
            // Save sends position plus one, so "1" sends 1 and "2" sends 2; the refresh subtracts
            // one to index back.
            this.StopBits = new ObservableCollection<string>()
            {
                "1",
                "2",
            };
            // Entries are localized strings, so saving needs the selection in the current
            // language. "None" sends 0, "Odd" 1 and "Even" 2.
            this.Parity = new ObservableCollection<string>()
            {
                Language.None,
                Language.Odd,
                Language.Even,
            };
            // The single entry sends 0 + 8 = 8; on refresh only a register value of 8 maps back,
            // and any other value indexes outside the list and throws.
            this.DataBits = new ObservableCollection<string>()
            {
                "8",
            };
            // Holds the 248 addresses 0 to 247, so each list position equals the address it shows.
            this.ModbusAddress = new ObservableCollection<string>();
            for (int i = 0; i <= 247; i++)
            {
                this.ModbusAddress.Add(i.ToString());
            }

            // Four entries, positions 0 to 3; the refresh ignores register values of 4 or more
            // instead of throwing.
            this.MAMSCycleCount = new ObservableCollection<string>()
            {
                Language.MAMS_Off,
                Language.HighLimit,
                Language.MediumLimit,
                Language.LowLimit
            };
            // Eleven entries, with on-demand at position 0: "15 seconds" sends 1 and "60 minutes"
            // sends 10. DefaultVelocity and DefaultProbe select an entry by building the same
            // string, so both must keep the same spacing and resource.
            this.MeasurementIntervals = new ObservableCollection<string>()
            {
                Language.OnDemand, "15 " + Language.UoM_Seconds, "30 " + Language.UoM_Seconds, 
                "1 " + Language.UoM_Minute, "2 " + Language.UoM_Minutes, "5 " + Language.UoM_Minutes, "10 " + Language.UoM_Minutes, 
                "15 " + Language.UoM_Minutes, "20 " + Language.UoM_Minutes, "30 " + Language.UoM_Minutes, "60 " + Language.UoM_Minutes
            };
            // Ten entries, sent as position plus one: "1 second" sends 1 and "10 seconds" sends
            // 10; the refresh accepts only 1 to 10.
            this.MeasurementTimes = new ObservableCollection<string>()
            {
                "1 " + Language.UoM_Second, "2 " + Language.UoM_Seconds, "3 " + Language.UoM_Seconds, "4 " + Language.UoM_Seconds, 
                "5 " + Language.UoM_Seconds, "6 " + Language.UoM_Seconds, "7 " + Language.UoM_Seconds, "8 " + Language.UoM_Seconds, 
                "9 " + Language.UoM_Seconds, "10 " + Language.UoM_Seconds
            };

            this.MeasurementLimit = new ObservableCollection<string>()
            {
                Language.Off,
                Language.HighLimit,
                Language.MediumLimit,
                Language.LowLimit
            };
            // Plain English, not localized, so "Ultra High" set by the default commands always
            // matches position 6.
            this.NoiseSuppression = new ObservableCollection<string>()
            {
                "Very Low","Low","Medium","High","Very High", "Very Very High","Ultra High","Max"
            };
            // "5%" is at position 1, so the default setting sends 1, not 5.
            this.SignalQualityCutOff = new ObservableCollection<string>()
            {
                "0%","5%", "10%", "15%", "20%", "25%"
            };
            // Each entry sits at the position equal to its own number, so "5" sends 5.
            this.FailHoldOffCount = new ObservableCollection<string>()
            {
                "0","1","2","3","4","5",
            };

            // Each button runs one of the private methods below; DefaultProbe and DefaultVelocity
            // reuse Save, so they pass the same access and database checks.
            this.Button_Load = new AsyncRelayCommand(Load);
            this.Button_Save = new AsyncRelayCommand(Save);
            this.Button_ChangeDatabase = new AsyncRelayCommand(ChangeDatabase);
            this.Button_DefaultProbe = new AsyncRelayCommand(DefaultProbe);
            this.Button_DefaultVelocity = new AsyncRelayCommand(DefaultVelocity);

            // Load, Save and LogError publish this same message to refresh this instance; a null
            // argument requests a full refresh, and a dictionary with "UpdateOptions" false
            // requests only the status-dependent notices.
            Mediator.Subscribe("ConfigViewModelUpdateGUI", ConfigViewModelUpdateGUI);
        }
        #endregion

        #region Commands
        /// <summary>
        /// Cancelling the dialog leaves everything unchanged. A failed load shows a message and
        /// keeps the old path setting; a successful one rebuilds the unit list and persists the new
        /// path, so the next start loads the same file.
        /// </summary>
        private async Task ChangeDatabase()
        {
            OpenFileDialog openFileDialogProduction = new OpenFileDialog();
            if (openFileDialogProduction.ShowDialog() == true)
            {
                if (this.ProductionDB.Load(openFileDialogProduction.FileName) != 0)
                {
                    Trace.WriteLine("Failed to load database.");
                    MessageBox.Show("Failed to load database.");
                    return;
                } else
                {
                    MessageBox.Show("Changed database filepath.");
                    // A new collection replaces the old one, so the explicit notice on the next
                    // line is what rebinds the list.
                    this.AvailableMUIs = new ObservableCollection<string>(this.ProductionDB.product_db.Keys.Where(key => !(ProductionDB.product_db[key][(int)Database.DBPositionIndex.Status] == -1 || ProductionDB.product_db[key][(int)Database.DBPositionIndex.Status] == 1)).Select(key => key.ToString()));
                    NotifyPropertyChanged("AvailableMUIs");
                    // Persisted only after the load succeeds, so a file that failed to load is
                    // never stored as the default.
                    Properties.Settings.Default.productionDB = openFileDialogProduction.FileName;
                    DatabasePath = openFileDialogProduction.FileName;
                    Properties.Settings.Default.Save();
                }
            }
        }

        /// <summary>
        /// Sets COMMUNICATING and sends an "UpdateOptions" false refresh so controls disable
        /// without the selections being overwritten. Each register of the current tab is then read
        /// in turn, and finally an "UpdateOptions" true refresh copies the fresh values into the
        /// properties. A missing reply is logged, and the loop carries on with the next register.
        /// </summary>
        private async Task Load()
        {
            Trace.WriteLine(string.Format("Load! {0}", this.SelectedTab));

            // List order is the order of the reads. Unlike the list in Save, the production list
            // here also reads Firmware_Version, whose value the refresh shows as FWVersion.
            List<List<string>> _tabs = new List<List<string>>()
            {
                new List<string>(){"Application_Name", "Device_Name"},
                new List<string>(){"Baud_Rate", "Stop_Bits", "Data_Bits", "Parity", "Modbus_Server_Address"},
                new List<string>(){
                    "Measurement_Time", "Measurement_Interval", "Noise_Suppression", "MAMS_Cycle_Count", "Velocity_Direction_Reversal",
                    "Bi_Directional_Velocity", "Velocity_Signal_Quality_Cut_off", "Velocity_Fail_Holdoff_Count"},
                new List<string>(){
                    "Mainstream_Unique_Identifier","Hardware_Serial_Number","Hardware_Manufacture_Date",
                    "Hardware_Version","Firmware_Version","Unit_Serial_Number", "Unit_Manufacture_Date", "Device_Locale"},
            };
            
            this.Probe.Status = MainProbe.State.COMMUNICATING;
            Mediator.Publish("ConfigViewModelUpdateGUI", new Dictionary<string, bool>() { { "UpdateOptions", false } });

            Dictionary<string, object> _object;
            foreach (string register_name in _tabs[this.SelectedTab]) {
                _object = new Dictionary<string, object>()
                {
                    { "ControlChar", MainProbe.ModbusControlChars.READ_HOLDING_REGISTER },
                    { "Register", _probe.ModbusMemory.GetModbusRegisterInfo(register_name) },
                };

                // Task.Run keeps the UI thread free while the publish runs, and MsgRxd is checked
                // straight after, so the result is only meaningful if the handlers finish the
                // transaction before the publish returns.
                await Task.Run(() => Mediator.Publish("ModbusCommsTx", _object));
                if (!this.Probe.MsgRxd)
                {
                    var _error_hash = new Dictionary<string, string>()
                    {
                        { "Source", "CommsToolbar" },
                        { "Object", "Probe" },
                        { "Error", this.Probe.ActiveError.ToString() },
                    };

                    Mediator.Publish("LogError", _error_hash);
                }
            }

            // Reached even when every read failed, so the state always returns to CONNECTED and
            // the refresh runs with whatever ModbusMemory then holds.
            this.Probe.Status = MainProbe.State.CONNECTED;
            Mediator.Publish("ConfigViewModelUpdateGUI", new Dictionary<string, bool>() { { "UpdateOptions", true } });
            Mediator.Publish("CommsViewModelUpdateGUI", null);
        }

        /// <summary>
        /// Refuses to write below ADMIN access, then runs per-tab checks, converts each selection
        /// of the current tab into a payload and writes the registers in list order. The first
        /// write error stops the loop. Afterwards the Modbus tab reboots the probe and the other
        /// tabs are reloaded; a production save ends by opening the production window.
        /// </summary>
        private async Task Save()
        {
            Trace.WriteLine(string.Format("Save! {0}", this.SelectedTab));

            List<List<string>> _tabs = new List<List<string>>()
            {
                new List<string>(){"Application_Name", "Device_Name"},
                new List<string>(){"Baud_Rate", "Stop_Bits", "Data_Bits", "Parity", "Modbus_Server_Address"},
                new List<string>(){
                    "Measurement_Time", "Measurement_Interval", "Noise_Suppression", "MAMS_Cycle_Count", "Velocity_Direction_Reversal",
                    "Bi_Directional_Velocity", "Velocity_Signal_Quality_Cut_off", "Velocity_Fail_Holdoff_Count"},
                new List<string>(){
                    "Mainstream_Unique_Identifier","Hardware_Serial_Number","Hardware_Manufacture_Date",
                    "Hardware_Version","Unit_Serial_Number", "Unit_Manufacture_Date", "Device_Locale"},
            };

            // The initial payload and _config are replaced before use: every case sets _payload,
            // and on the production tab _config receives the database record for the chosen unit.
            byte[] _payload = new byte[20];
            int index = 0;
            dynamic[] _config = new dynamic[] { 1 };
            // This refusal returns before Status is touched, so the probe keeps its current state.
            if (this.Probe.Access < AccessLevels.ADMIN)
            {
                Trace.WriteLine("Incorrect Access Level.");
                var _error_hash = new Dictionary<string, string>()
                {
                    { "Source", "Config" },
                    { "Object", "Probe" },
                    { "Error", "Incorrect Access Level. Please log into admin mode." },
                    { "PopUp", "True" }
                };
                Mediator.Publish("LogError", _error_hash);
                return;
            } else if (this.Probe.ModbusMemory.GetModbusRegisterValue("Hardware_Version").StartsWith("1"))
            {
                if (this.SelectedTab == PRODUCTION_TAB)
                {
                    LogError("Cannot program version 1 device.");
                    return;
                } else
                {
                    EnableAdminMode();
                }
            } else if (this.SelectedTab == PRODUCTION_TAB && Process.GetCurrentProcess().ProcessName == "Manager")
            {
                // The checks run in order: database, unit, locale, then the open window. Each
                // failure goes through LogError, which sets Status to CONNECTED and refreshes the
                // other view models before returning.
                if (this.ProductionDB == null)
                {
                    LogError("Database not selected.");
                    return;
                } else if (this.SelectedMainstreamUI == null)
                {
                    LogError("MUI not selected.");
                    return;
                } else
                {
                    // The record is an array indexed by Database.DBPositionIndex, read by the
                    // serial, date and version cases below.
                    _config = this.ProductionDB.product_db[System.Convert.ToInt32(this.SelectedMainstreamUI)];
                }
                if (this.SelectedLocale == null)
                {
                    LogError("Locale not selected.");
                    return;
                }

                // A production window left open from the previous save blocks this one, so that
                // window must be closed before a second unit is programmed.
                if(windowProduction.WindowOpen == true)
                {
                    MessageBox.Show("The Database window hasn't been saved and closed from the last Save. Please do so and retry.");
                    return;
                }
            }

            // From here until the loop ends the probe is COMMUNICATING, and the "UpdateOptions"
            // false refresh disables controls without reloading selections.
            this.Probe.Status = MainProbe.State.COMMUNICATING;
            Mediator.Publish("ConfigViewModelUpdateGUI", new Dictionary<string, bool>() { { "UpdateOptions", false } });

            foreach (string register_name in _tabs[this.SelectedTab])
            {
                switch (register_name)
                {
                    case "Device_Name":
                        // ASCII turns characters outside that range into '?', and Array.Resize
                        // cuts or zero-pads to 32 bytes: "Default" becomes 7 bytes plus 25 zeros.
                        // A null name throws before anything is sent.
                        _payload = Encoding.ASCII.GetBytes(this.DeviceName);
                        Array.Resize(ref _payload, 32);
                        break;
                    case "Application_Name":
                        _payload = Encoding.ASCII.GetBytes(this.AppName);
                        Array.Resize(ref _payload, 32);
                        break;
                    case "Baud_Rate":
                        // A selection missing from its list skips this register's write entirely,
                        // so the device keeps its previous value.
                        index = this.GetParameterIndex(this.BaudRates, this.SelectedBaudRate);
                        if (index == -1)    // don't update if can't find
                            continue;
                        _payload = BitConverter.GetBytes(index);
                        break;
                    case "Stop_Bits":
                        index = this.GetParameterIndex(this.StopBits, this.SelectedStopBit);
                        if (index == -1)    // don't update if can't find
                            continue;
                        // Example: "2" is at position 1 and is sent as 2.
                        index++;  // The index begins from zero and with Stop Bits cannot be zero.
                        _payload = BitConverter.GetBytes(index);
                        break;
                    case "Data_Bits":
                        index = this.GetParameterIndex(this.DataBits, this.SelectedDataBits);
                        if (index == -1)    // don't update if can't find
                            continue;
                        // Example: "8" is at position 0 and is sent as 8.
                        index = index + 8;  // The selectable options begin from 8 but can't initiated with a zero value.
                        _payload = BitConverter.GetBytes(index);
                        break;
                    case "Parity":
                        index = this.GetParameterIndex(this.Parity, this.SelectedParity);
                        if (index == -1)    // don't update if can't find
                            continue;
                        _payload = BitConverter.GetBytes(index);
                        break;
                    case "Modbus_Server_Address":
                        // Parsed as a short and widened to int, so BitConverter gives four bytes:
                        // address "1" sends 1. A null or non-numeric selection throws here.
                        index = short.Parse(this.SelectedModbusAddress);
                        if (index == -1)    // don't update if can't find
                            continue;
                        _payload = BitConverter.GetBytes(index);
                        break;
                    case "Measurement_Time":
                        index = this.GetParameterIndex(this.MeasurementTimes, this.SelectedMeasurementTimes);
                        Trace.WriteLine("Measurement_Time: " + index);
                        if (index == -1)    // don't update if can't find
                            continue;
                        // Example: "3 seconds" is at position 2 and is sent as 3.
                        index++; // The index begins from zero and with Measurement_Time cannot be zero.
                        _payload = BitConverter.GetBytes(index);
                        break;
                    case "Measurement_Interval":
                        // Position 0, on demand, is sent as 0; "15 seconds" sends 1.
                        index = this.GetParameterIndex(this.MeasurementIntervals, this.SelectedMeasurementIntervals);
                        if (index == -1)    // don't update if can't find
                            continue;
                        _payload = BitConverter.GetBytes(index);
                        break;
                    case "Noise_Suppression":
                        index = this.GetParameterIndex(this.NoiseSuppression, this.SelectedNoiseSuppression);
                        if (index == -1)    // don't update if can't find
                            continue;
                        _payload = BitConverter.GetBytes(index);
                        break;
                    case "MAMS_Cycle_Count":
                        index = this.GetParameterIndex(this.MAMSCycleCount, this.SelectedMAMSCycleCount);
                        if (index == -1)    // don't update if can't find
                            continue;
                        _payload = BitConverter.GetBytes(index);
                        break;
                    case "Velocity_Direction_Reversal":
                        // Sent as a four-byte 1 or 0, the same form the refresh tests for 1.
                        if (this.DirectionReversal == true)
                        {
                            index = 1;
                        }
                            
                        else
                        {
                            index = 0;
                        }
                        _payload = BitConverter.GetBytes(index); 
                        break;
                    case "Velocity_Signal_Quality_Cut_off":
                        index = this.GetParameterIndex(this.SignalQualityCutOff, this.SelectedSignalQualityCutOff);
                        if (index == -1)
                            continue;
                        _payload = BitConverter.GetBytes(index);
                        break;
                    case "Velocity_Fail_Holdoff_Count":
                        index = this.GetParameterIndex(this.FailHoldOffCount, this.SelectedFailHoldOffCount);
                        if (index == -1)
                            continue;
                        _payload = BitConverter.GetBytes(index);
                        break;
                    case "Bi_Directional_Velocity":
                        if (this.BidirectionVelocity == true)
                        {
                            index = 1;
                        }                         
                        else
                        {
                            index = 0;
                        }
                        _payload = BitConverter.GetBytes(index);
                        break;
                    case "Mainstream_Unique_Identifier":
                        // The unit key itself is sent, not its position in AvailableMUIs.
                        _payload = BitConverter.GetBytes(int.Parse(this.SelectedMainstreamUI));
                        break;
                    case "Hardware_Serial_Number":
                        // The serial comes from the database record, not from the screen, and is
                        // sent as ASCII padded or cut to 32 bytes.
                        _payload = Encoding.ASCII.GetBytes(_config[(int)Database.DBPositionIndex.ProbeSerial].ToString());
                        Array.Resize(ref _payload, 32);
                        break;
                    case "Hardware_Manufacture_Date":
                        // The date and version registers are encoded by their own ModbusRegister:
                        // Value is set, EncodeDatatype fills ValueBuff, and that buffer becomes
                        // the payload.
                        ModbusRegister manufacture_date = this.Probe.ModbusMemory.GetModbusRegisterInfo("Hardware_Manufacture_Date");
                        manufacture_date.Value = _config[(int)Database.DBPositionIndex.DateBuild];
                        manufacture_date.EncodeDatatype();
                        _payload = manufacture_date.ValueBuff;
                        break;
                    case "Hardware_Version":
                        ModbusRegister hardware_version = this.Probe.ModbusMemory.GetModbusRegisterInfo("Hardware_Version");
                        // The PCBA entry is converted to a string before encoding.
                        hardware_version.Value = _config[(int)Database.DBPositionIndex.PCBA].ToString();
                        hardware_version.EncodeDatatype();
                        _payload = hardware_version.ValueBuff;
                        break;
                    case "Unit_Serial_Number":
                        // Built from the unit key: "42" becomes "MP00042", 7 bytes zero-padded to
                        // 32. PadLeft never cuts, so a key longer than five digits is sent in
                        // full.
                        _payload = Encoding.ASCII.GetBytes("MP" + this.SelectedMainstreamUI.PadLeft(5, '0'));
                        Array.Resize(ref _payload, 32);
                        break;
                    case "Unit_Manufacture_Date":
                        ModbusRegister unit_manufacture_date = this.Probe.ModbusMemory.GetModbusRegisterInfo("Unit_Manufacture_Date");
                        // Taken from the PC clock at the moment of saving, not from the database
                        // record.
                        unit_manufacture_date.Value = DateTime.Now;                        
                        unit_manufacture_date.EncodeDatatype();
                        _payload = unit_manufacture_date.ValueBuff;
                        break;
                    case "Device_Locale":
                        // The locale position is sent: "UK" sends 0 and "JP" sends 3.
                        index = this.GetParameterIndex(this.Locale, this.SelectedLocale);
                        if (index == -1)
                            continue;
                        _payload = BitConverter.GetBytes(index);
                        break;
                }
                
                Trace.WriteLine(register_name + " - " + _payload);
                // The same message shape as in Load, plus the payload bytes built above.
                var _object = new Dictionary<string, object>()
                {
                    { "ControlChar", MainProbe.ModbusControlChars.WRITE_HOLDING_REGISTER },
                    { "Register", _probe.ModbusMemory.GetModbusRegisterInfo(register_name) },
                    { "Payload", _payload }
                };

                await Task.Run(() => Mediator.Publish("ModbusCommsTx", _object));
                // Failure is judged by ActiveError here, while Load checks MsgRxd. Registers
                // written before the failure stay written, and the refresh uses "UpdateOptions"
                // false, so the screen keeps the user's selections rather than the device's
                // values.
                if (this._probe.ActiveError != MainProbe.ErrorCodes.NONE)
                {
                    var _error_hash = new Dictionary<string, string>()
                    {
                        { "Source", "Config" },
                        { "Object", "Probe" },
                        { "Error", "Failed to program device. Please retry." },
                        { "PopUp", "True" }
                    };

                    Mediator.Publish("LogError", _error_hash);
                    this.Probe.Status = MainProbe.State.CONNECTED;
                    Mediator.Publish("ConfigViewModelUpdateGUI", new Dictionary<string, bool>() { { "UpdateOptions", false } });
                    return;
                }
            }


            // Reset Probe
            if (this.SelectedTab == MODBUS_TAB)
            {
                Dictionary<string, object> _velocity_object = new Dictionary<string, object>()
                {
                    { "ControlChar", MainProbe.ModbusControlChars.WRITE_HOLDING_REGISTER },
                    { "Register", this._probe.ModbusMemory.GetModbusRegisterInfo("Reboot_Product") },
                    { "Payload", BitConverter.GetBytes(1) }
                };
                Mediator.Publish("ModbusCommsTx", _velocity_object);
                Mediator.Publish("ForceDisconnect", _velocity_object);
            } else
            {
                // Load re-reads the tab and already publishes the refreshes, so the next three
                // lines repeat its final state.
                await Task.Run(() => this.Load());
                this.Probe.Status = MainProbe.State.CONNECTED;
                Mediator.Publish("ConfigViewModelUpdateGUI", new Dictionary<string, bool>() { { "UpdateOptions", true } });
                Mediator.Publish("CommsViewModelUpdateGUI", null);
            }

            // Runs after the reload, so FWVersion, BuildDate, DeviceSerialNumber and DeviceLocale
            // hold the values just read from the device when they are passed to the window.
            if (this.SelectedTab == PRODUCTION_TAB && Process.GetCurrentProcess().ProcessName == "Manager")
            {
                this.OpenProductionWindow();
            }
        }

        /// <summary>
        /// Sets the velocity defaults, then saves whichever tab is selected; the values only reach
        /// the device when tab 2 is the current tab.
        /// </summary>
        private async Task DefaultVelocity()
        {
            this.SelectedMeasurementIntervals = "15 " + Language.UoM_Seconds;
            this.SelectedMeasurementTimes = "1 " + Language.UoM_Second;
            this.SelectedMeasurementLimit = Language.HighLimit;
            this.SelectedNoiseSuppression = "Ultra High";
            this.SelectedSignalQualityCutOff = "5%";
            this.SelectedFailHoldOffCount = "5";

            await this.Save();
        }

        /// <summary>
        /// Runs three saves in turn: names, measurement and velocity, then Modbus. The Modbus save
        /// reboots and disconnects the probe, so placing it last lets the first two writes finish
        /// over the open link. A save that is refused returns without an error to this method, so
        /// the later saves are still attempted.
        /// </summary>
        private async Task DefaultProbe()
        {
            this.SelectedTab = 0;
            this.AppName = "Default";
            this.DeviceName = "Default";
            await this.Save();

            this.SelectedTab = 2;
            this.SelectedMeasurementIntervals = "15 " + Language.UoM_Seconds;
            this.SelectedMeasurementTimes = "1 " + Language.UoM_Second;
            this.SelectedMeasurementLimit = Language.HighLimit;
            this.SelectedNoiseSuppression = "Ultra High";
            this.SelectedSignalQualityCutOff = "5%";
            this.SelectedFailHoldOffCount = "5";
            this.DirectionReversal = false;
            this.BidirectionVelocity = true;
            await this.Save();

            this.SelectedTab = MODBUS_TAB;
            // Encodes as position 3 in BaudRates; Even parity sends 2 and address "1" sends 1.
            this.SelectedBaudRate = "19200";
            this.SelectedStopBit = "1";
            this.SelectedParity = Language.Even;
            this.SelectedDataBits = "8";
            this.SelectedModbusAddress = "1";
            this.HistogramAveraging = false;
            await this.Save();

            // Leaves the production tab selected after the three saves.
            this.SelectedTab = PRODUCTION_TAB;
        }

        /// <summary>
        /// Always raises the notices for Probe and the three computed properties. An argument whose
        /// "UpdateOptions" is false stops there; a null argument or a true value goes on to copy
        /// register values. A dictionary without that key throws KeyNotFoundException.
        /// </summary>
        public void ConfigViewModelUpdateGUI(object arg)
         {
            this.NotifyPropertyChanged("Probe");
            this.NotifyPropertyChanged("IsEnabled");
            this.NotifyPropertyChanged("ProductionMode");
            this.NotifyPropertyChanged("DefaultVisible");

            if (arg != null && ((Dictionary<string, bool>)arg)["UpdateOptions"] == false)
            {
                return;
            }

            if (this.Probe.Status != MainProbe.State.DISCONNECTED)
            {
                // Only these registers are copied here; names and production registers are handled
                // after the loop.
                foreach (var register_name in new List<string>(){ "Measurement_Time", "Measurement_Interval", "Noise_Suppression", "MAMS_Cycle_Count", "Velocity_Direction_Reversal"
                    , "Bi_Directional_Velocity",  "Baud_Rate", "Stop_Bits", "Data_Bits", "Parity", "Modbus_Server_Address", "Velocity_Signal_Quality_Cut_off", "Velocity_Fail_Holdoff_Count" })
                {
                    var _value = this._probe.ModbusMemory.GetModbusRegisterValue(register_name);
                    // A register with no cached value is skipped, so its selection keeps whatever
                    // it held before.
                    if (_value != null)
                    {
                        // The cached value is dynamic and is cast to int; every case below reads
                        // this integer.
                        int _int = (int)_value;

                        switch (register_name)
                        {
                            case "Measurement_Time":
                                // Only 1 to 10 map to an entry: 3 shows "3 seconds". Values
                                // outside that range are skipped instead of throwing.
                                if (_int < 1 || _int > 10)
                                {
                                    continue;
                                }
                                else
                                {
                                    this.SelectedMeasurementTimes = this.MeasurementTimes[_int - 1];
                                }
                                break;
                            case "Measurement_Interval":
                                // Indexed directly by the register value, so a value outside the
                                // list throws ArgumentOutOfRangeException; the same holds for the
                                // other direct lookups below.
                                this.SelectedMeasurementIntervals = this.MeasurementIntervals[_int];
                                break;
                            case "Velocity_Signal_Quality_Cut_off":
                                this.SelectedSignalQualityCutOff = this.SignalQualityCutOff[_int];
                                break;
                            case "Velocity_Fail_Holdoff_Count":
                                this.SelectedFailHoldOffCount = this.FailHoldOffCount[_int];
                                break;
                            case "Noise_Suppression":
                                this.SelectedNoiseSuppression = this.NoiseSuppression[_int];
                                break;
                            case "MAMS_Cycle_Count":
                                // Values past the last entry are skipped, so an unknown mode
                                // leaves the previous selection in place.
                                if (_int >= this.MAMSCycleCount.Count)
                                {
                                    continue;
                                }
                                else
                                {
                                    this.SelectedMAMSCycleCount = this.MAMSCycleCount[_int];
                                }
                                break;
                            case "Velocity_Direction_Reversal":
                                if (_int == 1)
                                {
                                    this.DirectionReversal = true;
                                }
                                else
                                {
                                    this.DirectionReversal = false;
                                }
                                break;
                            case "Bi_Directional_Velocity":
                                if (_int == 1)
                                {
                                    this.BidirectionVelocity = true;
                                }
                                else
                                {
                                    this.BidirectionVelocity = false;
                                }
                                break;
                            case "Histogram_Averaging":
                                if (_int == 1)
                                {
                                    this.HistogramAveraging = true;
                                }
                                else
                                {
                                    this.HistogramAveraging = false;
                                }
                                break;
                            case "Baud_Rate":
                                this.SelectedBaudRate = this.BaudRates[_int];
                                break;
                            case "Stop_Bits":
                                // Reverses Save's plus-one: a register value of 2 shows "2".
                                this.SelectedStopBit = this.StopBits[_int-1];
                                break;
                            case "Data_Bits":
                                // Reverses Save's plus-eight: 8 shows "8", and any other value
                                // throws.
                                this.SelectedDataBits = this.DataBits[_int-8];
                                break;
                            case "Parity":
                                this.SelectedParity = this.Parity[_int];
                                break;
                            case "Modbus_Server_Address":
                                // The address number is shown directly, as Save sends the number
                                // itself.
                                this.SelectedModbusAddress = _int.ToString();
                                break;
                            default:
                                break;
                        }



                    } // Allow below section to be reload no matter the value of _value.
                }

                // Production registers are shown only on tab 3 in the "Manager" process, so other
                // tabs never overwrite the database-filled fields.
                if (this.SelectedTab == PRODUCTION_TAB && Process.GetCurrentProcess().ProcessName == "Manager")
                {
                    var _hardware_registers = new List<string>();
                    _hardware_registers.Add("Mainstream_Unique_Identifier");
                    _hardware_registers.Add("Hardware_Serial_Number");
                    _hardware_registers.Add("Hardware_Manufacture_Date");
                    _hardware_registers.Add("Hardware_Version");
                    _hardware_registers.Add("Firmware_Version");
                    _hardware_registers.Add("Unit_Serial_Number");
                    _hardware_registers.Add("Unit_Manufacture_Date");
                    _hardware_registers.Add("Device_Locale");

                    // PRODUCTION
                    foreach (var register_name in _hardware_registers)
                    {
                        var _value = this._probe.ModbusMemory.GetModbusRegisterValue(register_name);
                        if(_value != null)
                        { 
                            switch (register_name)
                            {
                                case "Mainstream_Unique_Identifier":
                                    // The unit key register is read but not shown, so
                                    // SelectedMainstreamUI keeps the user's choice.
                                    break;
                                case "Hardware_Serial_Number":
                                    this.MfrSerialNumber = _value;
                                    break;
                                case "Hardware_Manufacture_Date":
                                    // The date register value must accept a format string, as it
                                    // is shown as dd/MM/yyyy.
                                    this.MfrDate = _value.ToString("dd/MM/yyyy");
                                    break;
                                case "Hardware_Version":
                                    this.PCBVersion = _value;
                                    break;
                                case "Unit_Serial_Number":
                                    this.DeviceSerialNumber = _value;
                                    break;
                                case "Unit_Manufacture_Date":
                                    this.BuildDate = _value.ToString("dd/MM/yyyy");
                                    break;
                                case "Firmware_Version":
                                    this.FWVersion = _value;
                                    break;
                                case "Device_Locale":
                                    // The locale register value indexes the Locale list: 3 shows
                                    // "JP".
                                    this.DeviceLocale = this.Locale[_value];
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }

                // Both names are read on every full refresh and trimmed of surrounding white space
                // before display.
                var deviceName = this._probe.ModbusMemory.GetModbusRegisterValue("Device_Name");
                this.DeviceName = deviceName.Trim();

                var applicationName = this._probe.ModbusMemory.GetModbusRegisterValue("Application_Name");
                this.AppName = applicationName.Trim();
            }
            else if (this.Probe.Status == MainProbe.State.DISCONNECTED)
            {
                // On disconnect the selections and names go back to null or false, so the controls
                // show no value; the production display fields are left as they were.
                this.SelectedMeasurementTimes = null;
                this.SelectedMeasurementIntervals = null;
                this.SelectedSignalQualityCutOff = null;
                this.SelectedFailHoldOffCount = null;
                this.SelectedNoiseSuppression = null;
                this.SelectedMAMSCycleCount = null;
                this.DirectionReversal = false;
                this.BidirectionVelocity = false;
                this.HistogramAveraging = false;

                this.SelectedBaudRate = null;
                this.SelectedStopBit = null;
                this.SelectedDataBits = null;
                this.SelectedParity = null;
                this.SelectedModbusAddress = null;
                this.DeviceName = null;
                this.AppName = null;
            }
        }

        #endregion


        #region Support Functions

        /// <summary>
        /// A linear scan with ordinal, case-sensitive string equality that returns the first
        /// matching position; a null or absent selection gives -1, which Save uses to skip the
        /// register.
        /// </summary>
        private int GetParameterIndex(ObservableCollection<string> a_list, string a_selected_item)
        {
            for (int i = 0; i < a_list.Count; i++) 
            {
                if (a_list[i] == a_selected_item)
                {
                    return i;
                }
            }

            // Return -1 if no matches were found.
            return -1;
        }

        /// <summary>
        /// Re-attaches the view model if the previous window's view was destroyed, creates the
        /// window, then publishes "UpdateDatabase" with the unit key under "index" and the four
        /// device-read fields.
        /// </summary>
        private void OpenProductionWindow()
        {
            this.windowServiceProduction = this.windowProduction;
            if (this.windowProduction.ViewDestroyed)
            {
                this.windowProduction.AttachViewModel(this.ProductionVM);
            }
            this.windowServiceProduction.CreateWindow();

            var hash = new Dictionary<string, string>()
            {
                { "FWVersion", this.FWVersion },
                { "index", this.SelectedMainstreamUI },
                { "BuildDate", this.BuildDate },
                { "Unit_Serial_Number", this.DeviceSerialNumber },
                { "DeviceLocale", this.DeviceLocale },
                { "PopUp", "True" },
            };
            Mediator.Publish("UpdateDatabase", hash);
        }

        private byte[] ConvertHexStringToArray(string a_hex_string)
        {
            List<byte> _packet = new List<byte>();
            for (int i = 0; i < a_hex_string.Length-1; i += 4)
            {
                _packet.Add(byte.Parse(a_hex_string.Substring(i+2, 2), NumberStyles.HexNumber));
                _packet.Add(byte.Parse(a_hex_string.Substring(i, 2), NumberStyles.HexNumber));
            }

            return _packet.ToArray();
        }

        /// <summary>
        /// Writes a fixed code to Access_Code, then asks for Access_Mode to be read back. Neither
        /// publish is awaited and no result is checked, so Save goes on writing whether or not the
        /// mode changed.
        /// </summary>
        private void EnableAdminMode()
        {

            // Parsed as a 16-bit value, so BitConverter gives two bytes in machine order;
            // reversing them sends the high byte first.
            byte[] _access_code_payload = BitConverter.GetBytes(Int16.Parse("7856", NumberStyles.HexNumber));
            Array.Reverse(_access_code_payload);

            var _access_code_message = new Dictionary<string, object>()
            {
                { "ControlChar", MainProbe.ModbusControlChars.WRITE_HOLDING_REGISTER },
                { "Register", this._probe.ModbusMemory.GetModbusRegisterInfo("Access_Code") },
                { "Payload", _access_code_payload }
            };

            Mediator.Publish("ModbusCommsTx", _access_code_message);

            var _access_mode_object = new Dictionary<string, object>()
            {
                { "ControlChar", MainProbe.ModbusControlChars.READ_HOLDING_REGISTER },
                { "Register", this._probe.ModbusMemory.GetModbusRegisterInfo("Access_Mode") },
            };

            Mediator.Publish("ModbusCommsTx", _access_mode_object);
        }

        /// <summary>
        /// Publishes the error as a pop-up on the UI thread through Dispatcher.Invoke, which waits
        /// for it to finish. It then returns the probe to CONNECTED and refreshes every view model;
        /// this view gets "UpdateOptions" false, so its selections are not reloaded.
        /// </summary>
        private void LogError(string a_error_msg)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                var _error_hash = new Dictionary<string, string>()
                {
                    { "Source", "CommsToolbar" },
                    { "Object", "Probe" },
                    { "Error", a_error_msg },
                    { "PopUp", "True" }
                };

                Mediator.Publish("LogError", _error_hash);
            }));
            this.Probe.Status = MainProbe.State.CONNECTED;
            Mediator.Publish("CommsViewModelUpdateGUI", null);
            Mediator.Publish("HomeViewModelUpdateGUI", null);
            Mediator.Publish("ConfigViewModelUpdateGUI", new Dictionary<string, bool>() { { "UpdateOptions", false } });
            Mediator.Publish("MeasurementViewModelUpdateGUI", null);
            Mediator.Publish("ModbusViewModelUpdateGUI", null);
            Mediator.Publish("FirmwareUpdateViewModelUpdateGUI", null);
        }

        #endregion
    }
}
