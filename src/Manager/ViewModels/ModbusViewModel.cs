/*
 * Backs a Modbus tab where the user picks a register name. GetModbusValue then publishes a
 * read-holding-register packet on the mediator channel "ModbusCommsTx" and shows whatever value
 * the probe's memory model holds for that register at that moment. Messages on "BackAndForthComms"
 * are coloured by their prefix and appended to CommsLog. That same collection instance is handed
 * to a ModbusPacketViewModel, so the pop-out window shows the same entries. Messages on
 * "ModbusViewModelUpdateGUI" refresh the probe-dependent bindings and rebuild the register list
 * from the probe's access level.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Diagnostics;
using Manager.Models;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Manager.Operations;
using Manager.Properties;
using Manager.Resources.Languages;
using System.Collections.Generic;

//Comms log pretty colors...
namespace Manager.ViewModels
{
    ///<Summary>popout modbus tab</Summary>
    class ModbusPacketViewModel : ViewModelBase
    {  
        public string msg;  
        public ObservableCollection<CommsLog> CommsLog { get; set; }
        public ModbusPacketViewModel()
        {
            Trace.WriteLine("ModbusPacketViewModel", msg);
        }
    }
    /// <summary>
    /// One log line for display, holding the text, a colour name and a font weight string; the
    /// weight is "Normal" unless set.
    /// </summary>
    public class CommsLog
    {
        public string Text { get { return _text; } set { _text = value; } }
        private string _text;
        public string Colour { get { return _colour; } set { _colour = value; } }
        private string _colour;
        public string FontWeight { get { return _weight; } set { _weight = value; } }
        private string _weight = "Normal";
    }

    //Modbus Communications tab
    class ModbusViewModel : ViewModelBase
    {
        public string TabTitle
        {
            get;
            protected set;
        } = "Modbus";



        private ObservableCollection<CommsLog> _comms_log;
        private ObservableCollection<string> _files;
        private ObservableCollection<string> _registers;
        /// <summary>
        /// Starts on Language.Hardware, which is also the first entry the constructor puts into
        /// Files.
        /// </summary>
        private string _selected_file = Language.Hardware;
        private string _selected_register;
        private string _reg_val = "";
        private MainProbe _probe;

        private IWindowService windowServiceModbusPacket;
        /// <summary>
        /// Created once with this view model and reused by every PopOutModbus call.
        /// </summary>
        private WindowModbusPacket windowModbusPacket = new WindowModbusPacket();
        
        //Constructor
        public ModbusViewModel(MainProbe a_probe)
        {
            _probe = a_probe;
            this.CommsLog = new ObservableCollection<CommsLog>();

            Files = new ObservableCollection<string> {
                                                    Language.Hardware,Language.Unit,
                                                    Language.Configuration,Language.Measurements };
            
            // The register list depends only on the probe's access level, not on the selected
            // file.
            Registers = new ObservableCollection<string>(_probe.ModbusMemory.GetRegisterNamesByAccess(_probe.Access));

            // ButtonIsEnabled always returns true, so all three commands can always execute.
            Button_GetValue = new RelayCommand(GetModbusValue, ButtonIsEnabled);
            Button_ClearLog = new RelayCommand(ClearLog, ButtonIsEnabled);
            SelectedItemChangedCommand = new RelayCommand(PopOutModbus, ButtonIsEnabled);
            Mediator.Subscribe("BackAndForthComms", OnBackAndForthComms);
            Mediator.Subscribe("ModbusViewModelUpdateGUI", ModbusViewModelUpdateGUI);

            ModbusPacketVM = new ModbusPacketViewModel();
            // Assigning the reference shares one collection instance, so OnBackAndForthComms and
            // ClearLog affect both the tab and the pop-out window.
            ModbusPacketVM.CommsLog = CommsLog;
            windowModbusPacket.AttachViewModel(ModbusPacketVM);
        }

        private bool ButtonIsEnabled()
        {
            
            return true;
        }

        
        private void GetModbusValue()
        {
            //Publish to commsTx

            if (SelectedFile == null || SelectedRegister == null)
                return;

            //dictionary to store a modbus packet
            Dictionary<string, object> packet = new Dictionary<string, object> 
                {           
                    { "ControlChar", MainProbe.ModbusControlChars.READ_HOLDING_REGISTER },
                    { "Register", _probe.ModbusMemory.GetModbusRegisterInfo(SelectedRegister) }
                };
            // Publishing does not wait for a reply, so the value read below is whatever the memory
            // model holds when this line returns.
            Mediator.Publish("ModbusCommsTx", packet);

            var val = _probe.ModbusMemory.GetModbusRegisterValue(SelectedRegister) ;
            // A null value leaves the previously shown RegisterValue in place.
            if (val != null)
                RegisterValue = val.ToString();
        }

        public ICommand Button_GetValue { get; set; }
        public ICommand Button_ClearLog { get; set; }
        //Popout modbus
        public ICommand SelectedItemChangedCommand { get; set; }
        public ModbusPacketViewModel ModbusPacketVM { get; set; }

        public void ClearLog()
        {
            this.CommsLog.Clear();
        }
        
        public void PopOutModbus()
        {
            Trace.WriteLine("PopOutModbus");
            // The service field is filled lazily with the same window object that was created at
            // construction.
            if (windowServiceModbusPacket == null)
                windowServiceModbusPacket = windowModbusPacket;

            // A destroyed view gets the view model attached again before CreateWindow, so a
            // reopened window still binds to the shared log.
            if (windowModbusPacket.ViewDestroyed)
                windowModbusPacket.AttachViewModel(ModbusPacketVM);


            windowServiceModbusPacket.CreateWindow();
        }
        

        public void OnBackAndForthComms(object a_msg)
        {
            string _col;
            // The cast throws InvalidCastException for a non-string payload, and a null payload
            // fails at StartsWith.
            string _msg = (string)a_msg;
            string _weight = "Normal";
            // For example, "Tx 01 03" gives a blue, normal-weight line, "Rx ..." gives red, and
            // any other text gives black bold.
            if (_msg.StartsWith("Rx"))
            {
                _col = "red";
            }
            else if (_msg.StartsWith("Tx"))
            {
                _col = "blue";
            }
            else
            {
                _col = "black";
                _weight = "Bold";
            }

            // The add is marshalled onto the UI thread because the collection is bound to the
            // view. Invoke blocks the publisher until the entry has been added.
            Application.Current.Dispatcher.Invoke(() =>
            {
                CommsLog.Add(new CommsLog() { Text = _msg, Colour = _col, FontWeight = _weight });
            });

        }

        //GUI sub functions /////////////////////////////
        public ObservableCollection<CommsLog> CommsLog
        {
            get
            {
                return _comms_log;
            }
            set
            {
                _comms_log = value;
            }
        }
        public ObservableCollection<string> Files
        {
            get
            {
                return _files;
            }
            set
            {
                _files = value;
            }
        }

        public string SelectedFile
        {
            get { return _selected_file; }
            set
            {
                _selected_file = value;
                // The chosen file is not passed to the lookup; changing it only rebuilds the same
                // access-based list.
                Registers = new ObservableCollection<string>(_probe.ModbusMemory.GetRegisterNamesByAccess(_probe.Access));
                NotifyPropertyChanged("Registers");
            }
        }
        public ObservableCollection<string> Registers
        {
            get { return _registers; }
            set {
                _registers = value;
                NotifyPropertyChanged("Registers");
            }
        }
        public string SelectedRegister
        {
            get { return _selected_register; }
            // Raises no change notification, so only the view writes this value.
            set { _selected_register = value; }
        }
        public string RegisterValue
        {
            get { return _reg_val; }
            set { _reg_val = value;
                NotifyPropertyChanged("RegisterValue");
            }
        }

        public MainProbe Probe
        {
            get { return _probe; }
            set
            {
                _probe = value;
                NotifyPropertyChanged("Probe");
            }
        }
        public bool IsEnabled
        {
            get
            {
                // Computed from Probe.Status on each read, so a status change reaches the view
                // only through the IsEnabled notification in ModbusViewModelUpdateGUI.
                if (Probe.Status == MainProbe.State.CONNECTED)
                    return true;
                return false;
                
            }
        }
        //Mediators
        public void ModbusViewModelUpdateGUI(object arg)
        {
            // Both names are raised explicitly because Probe and IsEnabled depend on probe state
            // that this class does not observe.
            NotifyPropertyChanged("Probe");
            NotifyPropertyChanged("IsEnabled");
            Registers = new ObservableCollection<string>(Probe.ModbusMemory.GetRegisterNamesByAccess(Probe.Access));
        }
    }
}
