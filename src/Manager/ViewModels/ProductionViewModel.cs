/*
 * Keeps a production database of units keyed by an integer index (the MUI) and loads it from the
 * path in settings at construction. An "UpdateDatabase" mediator message carries a string
 * dictionary describing a unit just read. The handler selects the matching row, exposes that row's
 * stored values through the Dtbs* properties and the freshly read values through the plain
 * properties, so both can be shown side by side. SaveDatabase needs that update first, because it
 * writes the read values into the selected row. Before writing, it reloads the file into a second
 * Database and refuses to save if the file's rows differ from the in-memory copy. After a
 * successful write it reloads.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using Manager.Models;
using Manager.Operations;
using Manager.Resources.Languages;
using Manager.Properties;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Manager.ViewModels
{
    public class ProductionViewModel : ViewModelBase
    {
        public string msg;
        public Database ProductionDB { get; set; }

        public ProductionViewModel()
        {
            Trace.WriteLine("ProductionViewModel", msg);
            Button_LoadDatabase = new RelayCommand(LoadDatabase, ButtonIsEnabled);
            Button_SaveDatabase = new RelayCommand(SaveDatabase, ButtonIsEnabled);
            Mediator.Subscribe("UpdateDatabase", UpdateDatabase);
            ProductionDB = new Database();
            // The return code is ignored here, so a failed load at start-up is not reported;
            // elsewhere a non-zero result means failure.
            ProductionDB.Load(Settings.Default.productionDB);                
        }

        public ICommand Button_LoadDatabase { get; set; }
        public ICommand Button_SaveDatabase { get; set; }

        private bool ButtonIsEnabled()
        {
            return true;
        }

        private void SaveDatabase()
        {
            // _unit_serial_number is filled only through UpdateDatabase, after that method has
            // chosen _mui, so this guard also ensures a row is selected.
            if (_unit_serial_number == null)
            {
                MessageBox.Show("No unit data to save. Program a unit first.");
                return;
            }

            //CurrentDB allows us to check for changes to the database
            Database CurrentDB = new Database();
            // A fresh copy from disk, compared below with the in-memory copy to detect edits made
            // since the last load.
            if (CurrentDB.Load(Settings.Default.productionDB) != 0)
            {
                MessageBox.Show("Failed to load database. Is someone else using it?");
                return;
            }

            //check for changes
            foreach (KeyValuePair<int, object[]> entry in CurrentDB.product_db)
            {
                // A row key missing from memory counts as one change. Otherwise Except counts the
                // disk values that are absent from the memory row. For example, disk {5,"A","B"}
                // against memory {5,"A","C"} yields {"B"}, so the count is 1 and the save stops.
                // Except works as a set, so reordered or duplicated values do not count, and rows
                // that exist only in memory are not checked.
                var changes = ProductionDB.product_db.ContainsKey(entry.Key) ? entry.Value.Except(ProductionDB.product_db[entry.Key]).Count() : 1;
                if (changes != 0)
                {
                    // Element 0 of the disk row is what the message reports as the MUI.
                    MessageBox.Show(string.Format("Database has changed since last load at MUI {0}. Confirm someone else is not using the database file, and then please refresh the database and try save again.", entry.Value[0]));
                    return;                    
                }
            }
            //Product DB contains the reference info
            ProductionDB.product_db[_mui][(int)Database.DBPositionIndex.UnitSerial] = _unit_serial_number;//unit Serial number String
            // These column writes change only the in-memory copy until Write succeeds.
            ProductionDB.product_db[_mui][(int)Database.DBPositionIndex.DateEntry] = _build_date;
            ProductionDB.product_db[_mui][(int)Database.DBPositionIndex.DeviceLocale] = _device_locale;
            ProductionDB.product_db[_mui][(int)Database.DBPositionIndex.Version] = _fw_version;
            ProductionDB.product_db[_mui][(int)Database.DBPositionIndex.Status] = 1;                
                
            if (ProductionDB.Write() == false)
            {
                MessageBox.Show("Failed to save the database.");
                return;
            }
            MessageBox.Show("Database saved successfully.");

            // Reloading keeps the in-memory copy equal to the file, so the next save's change
            // check starts from what was just written; the result is not checked.
            ProductionDB.Load(Settings.Default.productionDB);
        }
        

        private void LoadDatabase()
        {
            // A non-zero return code from Load is treated as failure.
            if (ProductionDB.Load(Settings.Default.productionDB) != 0)
            {
                Trace.WriteLine("Failed to load database.");
                MessageBox.Show("Failed to load database.");
                return;
            }
            MessageBox.Show("Reloaded database successfully.");
        }
        /// <summary>
        /// Index of the selected row, assigned only after the key has been found in product_db.
        /// </summary>
        private int _mui;
        public void UpdateDatabase(object a_dictionary)
        {
            Dictionary<string, string> updated_data = (Dictionary<string, string>)a_dictionary;

            // All five keys are required; if any is missing, the method returns before changing
            // any property.
            if ((!updated_data.ContainsKey("FWVersion")) || (!updated_data.ContainsKey("index")) || (!updated_data.ContainsKey("BuildDate")) || (!updated_data.ContainsKey("Unit_Serial_Number")) || (!updated_data.ContainsKey("DeviceLocale")))
            {
                Trace.WriteLine("Missing keys. Escape");
                return;
            }

            Trace.WriteLine("UpdateDatabase",updated_data["FWVersion"]);
            Trace.WriteLine("UpdateDatabase", updated_data["index"]);
            Trace.WriteLine("UpdateDatabase", updated_data["BuildDate"]);
            Trace.WriteLine("UpdateDatabase", updated_data["Unit_Serial_Number"]);
            Trace.WriteLine("UpdateDatabase", updated_data["DeviceLocale"]);

            // Convert.ToInt32 parses the index string, for example "12" becomes 12, and throws
            // FormatException for non-numeric text.
            if (!ProductionDB.product_db.ContainsKey(Convert.ToInt32(updated_data["index"])))
            {
                Trace.WriteLine("MUI not in database. Escape");
                return;
            }

            _mui = Convert.ToInt32(updated_data["index"]);
            this.DtbsMfrSerialNumber = ProductionDB.product_db[this._mui][(int)Database.DBPositionIndex.ProbeSerial];
            // The build date column is formatted as two-digit day, two-digit month and four-digit
            // year, separated by slashes.
            this.DtbsMfrDate = ProductionDB.product_db[this._mui][(int)Database.DBPositionIndex.DateBuild].ToString("dd/MM/yyyy");
            this.DtbsPCBVersion = ProductionDB.product_db[this._mui][(int)Database.DBPositionIndex.PCBA];
            //Build information that may/have changed
            this.DtbsUnitSerialNumber = ProductionDB.product_db[this._mui][(int)Database.DBPositionIndex.UnitSerial];
            // These stored values may differ from the read values set below, which is what the
            // side-by-side display compares.
            this.DtbsBuildDate = ProductionDB.product_db[this._mui][(int)Database.DBPositionIndex.DateEntry];
            this.DtbsDeviceLocale = ProductionDB.product_db[this._mui][(int)Database.DBPositionIndex.DeviceLocale];
            this.DtbsFWVersion = ProductionDB.product_db[this._mui][(int)Database.DBPositionIndex.Version];
            
            //Transfer of data from the read 
            this.UnitSerialNumber = updated_data["Unit_Serial_Number"]; 
            // These read values are what SaveDatabase later copies into the row.
            this.BuildDate = updated_data["BuildDate"];
            this.DeviceLocale = updated_data["DeviceLocale"];
            this.FWVersion = updated_data["FWVersion"];




        }

        #region GUI data access sub functions
        //GUI functions
        private string _db_mfr_serial_number;
        public string DtbsMfrSerialNumber
        {
            get { return _db_mfr_serial_number; }       
            set { _db_mfr_serial_number = value;
                NotifyPropertyChanged("DtbsMfrSerialNumber");
            }
        }

        private string _db_mfr_date;
        public string DtbsMfrDate
        {
            get { return _db_mfr_date; }
            set { _db_mfr_date = value;
                NotifyPropertyChanged("DtbsMfrDate");
            }
        }

        private string _db_pcb_version;
        public string DtbsPCBVersion
        {
            get { return _db_pcb_version; }
            set { _db_pcb_version = value;
                NotifyPropertyChanged("DtbsPCBVersion");
            }
        }

        private string _db_unit_serial_number;
        public string DtbsUnitSerialNumber
        {
            get { return _db_unit_serial_number; }
            set {
                // Empty stored columns arrive as null and are kept as "", so the binding shows a
                // blank field; the same rule applies to the three setters below.
                if(value == null)
                    _db_unit_serial_number = "";
                else
                    _db_unit_serial_number = value;
                NotifyPropertyChanged("DtbsUnitSerialNumber");
            }
        }

        private string _db_build_date;
        public string DtbsBuildDate
        {
            get { return _db_build_date; }
            set {
                if (value == null)
                    _db_build_date = "";
                else
                    _db_build_date = value;
                NotifyPropertyChanged("DtbsBuildDate");
            }
        }

        private string _db_device_locale;
        public string DtbsDeviceLocale
        {
            get { return _db_device_locale; }
            set {
                if (value == null)
                    _db_device_locale = "";
                else
                    _db_device_locale = value;
                NotifyPropertyChanged("DtbsDeviceLocale"); 
            }
        }

        private string _db_fw_version;
        public string DtbsFWVersion
        {
            get { return _db_fw_version; }
            set {
                if (value == null)
                    _db_fw_version = "";
                else
                    _db_fw_version = value;
                NotifyPropertyChanged("DtbsFWVersion");
            }
        }

        /// <summary>
        /// Unlike the Dtbs* setters, the read-side setters keep null as is, and SaveDatabase treats
        /// a null here as "no unit read yet".
        /// </summary>
        private string _unit_serial_number;
        public string UnitSerialNumber
        {
            get { return _unit_serial_number; }
            set {
                _unit_serial_number = value; 
                NotifyPropertyChanged("UnitSerialNumber");
            }
        }

        private string _build_date;
        public string BuildDate
        {
            get { return _build_date; }
            set { 
                _build_date = value; 
                NotifyPropertyChanged("BuildDate");
            }
        }


        private string _device_locale;
        public string DeviceLocale
        {
            get
            {
                return _device_locale;
            }
            set
            {
                _device_locale = value;
                NotifyPropertyChanged("DeviceLocale");
            }
        }


        private string _fw_version;
        public string FWVersion
        {
            get
            {
                return _fw_version;
            }
            set
            {
                _fw_version = value;
                NotifyPropertyChanged("FWVersion");

            }
        }
        #endregion
    }
}
