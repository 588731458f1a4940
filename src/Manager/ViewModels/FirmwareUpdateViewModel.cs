/*
 * Lets the user pick a file, sends its bytes as one WRITE_FIRMWARE message through the
 * ModbusCommsTx mediator message, and reports the result in a progress list. While sending, the
 * probe is marked UPDATING, so IsEnabled turns false and the comms tab is told to refresh.
 * Afterwards the probe goes back to CONNECTED whatever the result, and every tab is refreshed.
 * Lines published as UpdateFirmwareUpdateCommsLog are added to the same list on the UI thread.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using Manager.Models;
using Manager.Operations;
using Microsoft.Win32;

namespace Manager.ViewModels
{
    /// <summary>
    /// Firmware update tab: sends an image to the probe packet by packet and shows the progress.
    /// </summary>
    public class FirmwareUpdateViewModel : ViewModelBase
    {
        #region Variables

        private MainProbe _probe;

        #endregion

        #region Properties

        public string TabTitle { get; protected set; } = "Firmware update";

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
        /// This is recomputed only when a change notification for IsEnabled is raised, as
        /// SendFirmware and FirmwareUpdateViewModelUpdateGUI do.
        /// </summary>
        public bool IsEnabled
        {
            get => Probe.Status == MainProbe.State.CONNECTED;
        }

        public ObservableCollection<string> FWUpdateProgress { get; } = new ObservableCollection<string>();

        public AsyncRelayCommand Button_UpdateFirmware { get; set; }

        #endregion

        #region Constructor

        public FirmwareUpdateViewModel(MainProbe a_probe)
        {
            _probe = a_probe;
            Button_UpdateFirmware = new AsyncRelayCommand(UpdateFirmware);
            Mediator.Subscribe("UpdateFirmwareUpdateCommsLog", UpdateFirmwareUpdateCommsLog);
            Mediator.Subscribe("FirmwareUpdateViewModelUpdateGUI", FirmwareUpdateViewModelUpdateGUI);
        }

        #endregion

        #region Methods

        private async Task UpdateFirmware()
        {
            OpenFileDialog _open_file_dialog = new OpenFileDialog();
            // A cancelled dialog sends nothing; the whole file is read into memory.
            if (_open_file_dialog.ShowDialog() == true)
            {
                await SendFirmware(File.ReadAllBytes(_open_file_dialog.FileName));
            }
        }

        /// <summary>
        /// Send the image through the comms while the probe is UPDATING.
        /// </summary>
        public async Task SendFirmware(byte[] a_image)
        {
            FWUpdateProgress.Clear();
            Probe.Status = MainProbe.State.UPDATING;
            Mediator.Publish("CommsViewModelUpdateGUI", null);
            NotifyPropertyChanged("IsEnabled");

            var _firmware_message = new Dictionary<string, object>()
            {
                { "ControlChar", MainProbe.ModbusControlChars.WRITE_FIRMWARE },
                { "Payload", a_image }
            };
            // The message is published on a worker thread so the UI stays responsive; Mediator
            // runs each subscriber on that thread, and the await ends when they return.
            await Task.Run(() => Mediator.Publish("ModbusCommsTx", _firmware_message));

            // Success needs a received reply and no error left on the probe.
            if (Probe.MsgRxd && Probe.ActiveError == MainProbe.ErrorCodes.NONE)
            {
                FWUpdateProgress.Add("Firmware update complete.");
            }
            else
            {
                FWUpdateProgress.Add("Firmware update failed: " + Probe.ActiveError.ToString());
            }

            // The state is restored on failure too, so the other tabs come back.
            Probe.Status = MainProbe.State.CONNECTED;
            Mediator.Publish("CommsViewModelUpdateGUI", null);
            Mediator.Publish("HomeViewModelUpdateGUI", null);
            Mediator.Publish("ConfigViewModelUpdateGUI", new Dictionary<string, bool>() { { "UpdateOptions", false } });
            Mediator.Publish("MeasurementViewModelUpdateGUI", null);
            Mediator.Publish("ModbusViewModelUpdateGUI", null);
            Mediator.Publish("FirmwareUpdateViewModelUpdateGUI", null);
        }

        public void UpdateFirmwareUpdateCommsLog(object a_msg)
        {
            // The change is marshalled to the UI thread because a publisher may be on the worker
            // thread started above.
            Application.Current.Dispatcher.Invoke(() =>
            {
                FWUpdateProgress.Add((string)a_msg);
            });
        }

        public void FirmwareUpdateViewModelUpdateGUI(object a_not_needed)
        {
            NotifyPropertyChanged("Probe");
            NotifyPropertyChanged("IsEnabled");
        }

        #endregion
    }
}
