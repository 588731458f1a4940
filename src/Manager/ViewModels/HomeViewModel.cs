/*
 * Turns a four-hex-digit password into a register write to Access_Code, then reads Access_Mode
 * back and stores it as the probe's access level. Both messages go through the ModbusCommsTx
 * mediator message on a worker thread, one after the other, so the read follows the write. On bad
 * input or a failed read, an error is published with PopUp set, which opens the error window, and
 * the access level is left as it was. On success, every tab is told to refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Manager.Models;
using Manager.Operations;

namespace Manager.ViewModels
{
    /// <summary>
    /// Home tab: the access-level login. The probe decides the level granted for the code written to Access_Code.
    /// </summary>
    public class HomeViewModel : ViewModelBase
    {
        #region Variables

        private MainProbe _probe;
        private string _password = "";

        #endregion

        #region Properties

        public string TabTitle { get; protected set; } = "Home";

        public MainProbe Probe
        {
            get => _probe;
            set
            {
                _probe = value;
                NotifyPropertyChanged("Probe");
            }
        }

        /// <summary>
        /// This is recomputed only when HomeViewModelUpdateGUI raises its change.
        /// </summary>
        public bool IsEnabled
        {
            get => Probe.Status == MainProbe.State.CONNECTED;
        }

        public string Password
        {
            get => _password;
            set
            {
                _password = value;
                NotifyPropertyChanged("Password");
            }
        }

        public AsyncRelayCommand Button_Login { get; set; }

        #endregion

        #region Constructor

        public HomeViewModel(MainProbe a_probe)
        {
            _probe = a_probe;
            Button_Login = new AsyncRelayCommand(Login);
            Mediator.Subscribe("HomeViewModelUpdateGUI", HomeViewModelUpdateGUI);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Write the password to Access_Code as ConfigViewModel.EnableAdminMode writes its code, then read Access_Mode.
        /// </summary>
        private async Task Login()
        {
            short _code;
            // For example, "12AB" parses to 0x12AB, while "12G4" or a 3-character entry is
            // rejected before anything is sent.
            if (Password.Length != 4 || !Int16.TryParse(Password, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _code))
            {
                LogError("The access code must be 4 hexadecimal digits.");
                return;
            }

            byte[] _access_code_payload = BitConverter.GetBytes(_code);
            // On a little-endian machine GetBytes gives 0xAB 0x12 for 0x12AB; the reverse makes it
            // 0x12 0xAB, high byte first.
            Array.Reverse(_access_code_payload);

            var _access_code_message = new Dictionary<string, object>()
            {
                { "ControlChar", MainProbe.ModbusControlChars.WRITE_HOLDING_REGISTER },
                { "Register", _probe.ModbusMemory.GetModbusRegisterInfo("Access_Code") },
                { "Payload", _access_code_payload }
            };
            await Task.Run(() => Mediator.Publish("ModbusCommsTx", _access_code_message));

            var _access_mode_message = new Dictionary<string, object>()
            {
                { "ControlChar", MainProbe.ModbusControlChars.READ_HOLDING_REGISTER },
                { "Register", _probe.ModbusMemory.GetModbusRegisterInfo("Access_Mode") },
            };
            await Task.Run(() => Mediator.Publish("ModbusCommsTx", _access_mode_message));

            dynamic _access_mode = _probe.ModbusMemory.GetModbusRegisterValue("Access_Mode");
            // A missing reply or value leaves Access unchanged and logs the probe's ActiveError
            // text instead.
            if (!_probe.MsgRxd || _access_mode == null)
            {
                LogError(_probe.ActiveError.ToString());
                return;
            }
            // The dynamic register value is converted to int before the enum cast.
            _probe.Access = (AccessLevels)(int)_access_mode;

            // Every tab is refreshed so its bindings read the new access level.
            Mediator.Publish("CommsViewModelUpdateGUI", null);
            Mediator.Publish("HomeViewModelUpdateGUI", null);
            Mediator.Publish("ConfigViewModelUpdateGUI", new Dictionary<string, bool>() { { "UpdateOptions", false } });
            Mediator.Publish("MeasurementViewModelUpdateGUI", null);
            Mediator.Publish("ModbusViewModelUpdateGUI", null);
            Mediator.Publish("FirmwareUpdateViewModelUpdateGUI", null);
        }

        private void LogError(string a_error_msg)
        {
            var _error_hash = new Dictionary<string, string>()
            {
                { "Source", "Home" },
                { "Object", "Access" },
                { "Error", a_error_msg },
                { "PopUp", "True" }
            };
            // PopUp True makes ErrorViewModel open its window.
            Mediator.Publish("LogError", _error_hash);
        }

        public void HomeViewModelUpdateGUI(object a_not_needed)
        {
            NotifyPropertyChanged("Probe");
            NotifyPropertyChanged("IsEnabled");
        }

        #endregion
    }
}
