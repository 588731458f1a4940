/*
 * Lets the user pick serial port settings, connects to a Modbus device, and carries out every
 * Modbus request/response exchange on one shared SerialPort. Connect copies the chosen options
 * into the shared MainProbe and runs GetModbusFiles on a worker thread. GetModbusFiles publishes
 * "ModbusCommsTx" requests, which this class handles itself in ModbusCommsTx. That handler encodes
 * packets into Probe.TxBuff, then writes, listens and parses, retrying up to the configured number
 * of times. Probe.Status (DISCONNECTED, COMMUNICATING, UPDATING, CONNECTED) is the shared state
 * that drives the button label, IsEnabled and the "…UpdateGUI" broadcasts sent to the other view
 * models.
 */
using Manager.Models;
using Manager.Operations;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Manager.ViewModels
{
    /// <summary>
    /// Exposes bindable serial options and device details, and owns the serial link used for all
    /// Modbus traffic; it relies on the MainProbe passed to the constructor for settings, buffers
    /// and status.
    /// </summary>
    public class CommsViewModel : ViewModelBase
    {
        #region Variables

        // Com port variables

        private ObservableCollection<ComPort> _com_ports;
        /// <summary>
        /// Setting this raises no change notification, so the view is not told when code changes
        /// it.
        /// </summary>
        private ComPort _selected_com_port;
        private ObservableCollection<ComPortOpt_BaudRate> _baud_rates;
        private ComPortOpt_BaudRate _selected_baud_rate;
        private ObservableCollection<ComPortOpt_Parity> _parities;
        private ComPortOpt_Parity _selected_parity;
        private ObservableCollection<ComPortOpt_StopBits> _stop_bits;
        private ComPortOpt_StopBits _selected_stop_bit;
        private ObservableCollection<string> _data_bits;
        private string _selected_data_bits;
        /// <summary>
        /// Starts at 1 and is only ever replaced through the ModbusAddr setter.
        /// </summary>
        private int _selected_modbus_addr = 1;

        // Connect button variables

        private string _connect_disconnect = Resources.Languages.Language.Connect;

        // Device variables

        private string _device_name;
        private string _access_level;
        private string _serial_number;
        private string _product_type;

        /// <summary>
        /// Controls whether the device detail fields are shown; it is Visible only after a
        /// successful connect.
        /// </summary>
        private Visibility _connected = Visibility.Hidden;

        /// <summary>
        /// A single port instance that is reused for every open, close, write and read;
        /// OpenSerialPort reapplies the probe settings each time it opens.
        /// </summary>
        private SerialPort _serialPort = new SerialPort();

        /// <summary>
        /// Shared device model holding the connection settings, the Tx/Rx buffers, the Modbus
        /// memory map and the current status.
        /// </summary>
        private MainProbe _probe;

        /// <summary>
        /// Fills Probe.TxBuff from a request dictionary and decodes the received Probe.RxBuff back
        /// into the probe.
        /// </summary>
        private ModbusPacketEncoder _modbus_packet_encoder = new ModbusPacketEncoder();

        #endregion

        #region Properties

        /// <summary>
        /// The whole collection is replaced on each rescan, so the notification is needed for the
        /// view to rebind.
        /// </summary>
        public ObservableCollection<ComPort> ComPorts
        {
            get => _com_ports;
            set
            {
                _com_ports = value;
                NotifyPropertyChanged(nameof(ComPorts));
            }
        }
        public ComPort SelectedComPort
        {
            get => _selected_com_port;
            set { _selected_com_port = value; }
        }

        /// <summary>
        /// Like the other option lists, it is assigned once in the constructor and raises no
        /// notification.
        /// </summary>
        public ObservableCollection<ComPortOpt_BaudRate> BaudRates
        {
            get => _baud_rates;
            set { _baud_rates = value; }
        }

        public ComPortOpt_BaudRate SelectedBaudRate
        {
            get => _selected_baud_rate;
            set
            {
                _selected_baud_rate = value;
                NotifyPropertyChanged(nameof(SelectedBaudRate));
            }
        }

        public ObservableCollection<ComPortOpt_Parity> Parities
        {
            get => _parities;
            set { _parities = value; }
        }

        public ComPortOpt_Parity SelectedParity
        {
            get => _selected_parity;
            set
            {
                _selected_parity = value;
                NotifyPropertyChanged(nameof(SelectedParity));
            }
        }

        public ObservableCollection<ComPortOpt_StopBits> StopBits
        {
            get => _stop_bits;
            set { _stop_bits = value; }
        }
        public ComPortOpt_StopBits SelectedStopBit
        {
            get => _selected_stop_bit;
            set
            {
                _selected_stop_bit = value;
                NotifyPropertyChanged(nameof(SelectedStopBit));
            }
        }

        public ObservableCollection<string> DataBits
        {
            get => _data_bits;
            set { _data_bits = value; }
        }
        public string SelectedDataBits
        {
            get => _selected_data_bits;
            set
            {
                _selected_data_bits = value;
                NotifyPropertyChanged(nameof(SelectedDataBits));
            }
        }

        /// <summary>
        /// Values from 1 to 254 are kept and anything else becomes 0; for example 300 gives 0 and
        /// 12 gives 12.
        /// </summary>
        public int ModbusAddr
        {
            get => _selected_modbus_addr;
            set
            {
                // Ensure modbus address is in valid range
                if ((value > 0) && (value < 255))
                {
                    _selected_modbus_addr = value;
                }
                else
                {
                    _selected_modbus_addr = 0;
                }
            }
        }

        /// <summary>
        /// Holds the text of the connect button, which also shows progress ("Communicating",
        /// "Updating").
        /// </summary>
        public string ConnectDisconnect
        {
            get => _connect_disconnect;
            set
            {
                _connect_disconnect = value;
                NotifyPropertyChanged(nameof(ConnectDisconnect));
            }
        }

        /// <summary>
        /// Bound to the port refresh button, whose CanExecute always returns true.
        /// </summary>
        public ICommand Button_RefreshComPorts { get; set; }

        /// <summary>
        /// Runs Connect asynchronously, so the UI thread is not blocked while the register reads
        /// run.
        /// </summary>
        public AsyncRelayCommand Button_Connect { get; set; }
        public string DeviceName
        {
            get => _device_name;
            set 
            {
                _device_name = value;
                NotifyPropertyChanged(nameof(DeviceName));
            }
        }

        public string AccessLevel
        {
            get => _access_level;
            set 
            {
                _access_level = value;
                NotifyPropertyChanged(nameof(AccessLevel));
            }
        }

        public string SerialNumber
        {
            get => _serial_number;
            set 
            {
                _serial_number = value;
                NotifyPropertyChanged(nameof(SerialNumber));
            }
        }

        public string ProductType
        {
            get => _product_type;
            set 
            {
                _product_type = value;
                NotifyPropertyChanged(nameof(ProductType));

            }
        }

        public Visibility Connected
        {
            get => _connected;
            set
            {
                _connected = value;
                NotifyPropertyChanged(nameof(Connected));
            }
        }

        public MainProbe Probe
        {
            get => _probe;
            set 
            { 
                _probe = value;
                NotifyPropertyChanged(nameof(Probe));
            }
        }
        /// <summary>
        /// Stays false while a request or firmware update is running; callers raise "IsEnabled" by
        /// hand because Probe.Status changes do not notify it. It throws if Probe is null.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                if ((Probe.Status == MainProbe.State.COMMUNICATING) || (Probe.Status == MainProbe.State.UPDATING))
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }
        #endregion

        #region Constructor

        /// <summary>
        /// Builds each option list, then restores the saved choice from
        /// Properties.Settings.Default. Each list has a fixed fallback that is kept when no stored
        /// value matches.
        /// </summary>
        public CommsViewModel(MainProbe a_probe)
        {
            _probe = a_probe;

            // Scan Com Ports
            ScanComPorts();

            // Setup Baud Rates
            BaudRates = new ObservableCollection<ComPortOpt_BaudRate>
            {
                new ComPortOpt_BaudRate { Baud = "2400" },
                new ComPortOpt_BaudRate { Baud = "4800" },
                new ComPortOpt_BaudRate { Baud = "9600" },
                new ComPortOpt_BaudRate { Baud = "19200" },
                new ComPortOpt_BaudRate { Baud = "38400" },
                new ComPortOpt_BaudRate { Baud = "57600" },
                new ComPortOpt_BaudRate { Baud = "115200" }
            };
            // Falls back to 19200 baud (index 3) unless the loop below finds a matching saved
            // rate.
            SelectedBaudRate = BaudRates[3];
            for (int i = 0; i < BaudRates.Count; i++)
            {
                // The saved int is compared as text, so a stored 9600 selects the "9600" entry.
                if (Properties.Settings.Default.baudRate.ToString() == BaudRates[i].Baud)
                {
                    SelectedBaudRate = BaudRates[i];
                }
            }

            // Setup Data Bits
            DataBits = new ObservableCollection<string>
            {
                "8",
            };
            // Only 8 data bits is offered, so this is the selection unless a saved value of 8
            // matches the same entry.
            SelectedDataBits = DataBits[0];
            for (int i = 0; i < DataBits.Count; i++)
            {
                if (Properties.Settings.Default.databits.ToString() == DataBits[i])
                {
                    SelectedDataBits = DataBits[i];
                }
            }

            // Setup Parities
            Parities = new ObservableCollection<ComPortOpt_Parity>
            {
                new ComPortOpt_Parity { Parity = Resources.Languages.Language.Odd },
                new ComPortOpt_Parity { Parity = Resources.Languages.Language.Even },
                new ComPortOpt_Parity { Parity = Resources.Languages.Language.None }
            };
            // Falls back to Even. Parity is saved as its localized display text, so a saved value
            // written under another UI language matches no entry and Even is kept.
            SelectedParity = Parities[1];
            for (int i = 0; i < Parities.Count; i++)
            {
                if (Properties.Settings.Default.parity.ToString() == Parities[i].Parity)
                {
                    SelectedParity = Parities[i];
                }
            }

            // Setup Stop Bits
            StopBits = new ObservableCollection<ComPortOpt_StopBits>
            {
                new ComPortOpt_StopBits { StopBits = "1" },
                new ComPortOpt_StopBits { StopBits = "2" }
            };
            // Falls back to one stop bit.
            SelectedStopBit = StopBits[0];
            for (int i = 0; i < StopBits.Count; i++)
            {
                if (Properties.Settings.Default.stopBits.ToString() == StopBits[i].StopBits)
                {
                    SelectedStopBit = StopBits[i];
                }
            }

            // Add default modbus address

            if ((Properties.Settings.Default.modbusAddress >= 1) && (Properties.Settings.Default.modbusAddress <= 247))
            {
                // Saved addresses are used only within 1 to 247; anything else resets to 1. Both
                // cases pass the ModbusAddr setter's 1 to 254 check.
                ModbusAddr = Properties.Settings.Default.modbusAddress;
            }
            else
            {
                ModbusAddr = 1;
            }

            // Defines the button command for refreshing comm ports
            Button_RefreshComPorts = new RelayCommand(ScanComPorts, ButtonIsEnabled);
            // The connect command has no CanExecute, so the view depends on IsEnabled to block
            // repeat clicks during a connect.
            Button_Connect = new AsyncRelayCommand(Connect);

            // Subscribe to broadcasts for this page only
            Mediator.Subscribe("ModbusCommsTx", ModbusCommsTx);
            // These handlers can be triggered from elsewhere in the program through the Mediator,
            // not only by this view's buttons.
            Mediator.Subscribe("ForceDisconnect", ForceDisconnect);
            Mediator.Subscribe("CommsViewModelUpdateGUI", CommsViewModelUpdateGUI);

        }
        #endregion

        #region Methods

        /// <summary>
        /// CanExecute for the refresh command, which leaves the button always enabled.
        /// </summary>
        private bool ButtonIsEnabled()
        {
            return true;
        }

        /// <summary>
        /// Rebuilds the port list from the names the OS reports, giving each entry its index as Id.
        /// It reselects the saved port when present; if no name matches, SelectedComPort keeps its
        /// previous object.
        /// </summary>
        void ScanComPorts()
        {
            // A new collection is assigned before adding, so the ComPorts setter notifies the view
            // once and later Adds go through the collection's own notifications.
            ComPorts = new();
            string[] ports = SerialPort.GetPortNames();

            for (int i = 0; i < ports.Length; i++)
            {
                ComPorts.Add(new ComPort
                {
                    Id = i,
                    Number = ports[i],
                });
                System.Diagnostics.Trace.WriteLine("Add com port " + ports[i]);
                // Indexing ComPorts by i works because each port is added at the same index as in
                // the ports array.
                if (ports[i] == Properties.Settings.Default.comPort)
                {
                    SelectedComPort = ComPorts[i];
                }
            }
        }

        /// <summary>
        /// Toggles the connection. When CONNECTED it tears the link down. Otherwise it copies the
        /// selected options into the probe, reads the startup register blocks, and on success saves
        /// the options for next time. Either way it ends by broadcasting a GUI refresh to every
        /// view model.
        /// </summary>
        async Task Connect()
        {
            // A disconnect closes the port and resets the probe, returning it to DISCONNECTED with
            // the Connect label.
            if (Probe.Status == MainProbe.State.CONNECTED)
            {
                _serialPort.Close();
                Probe.Status = MainProbe.State.DISCONNECTED;
                ConnectDisconnect = Resources.Languages.Language.Connect;
                Connected = Visibility.Hidden;
                Probe.Reset();
            }
            else
            {
                // Nothing happens without a selected port; the status and label stay as they were.
                if (_selected_com_port == null)
                {
                    return;
                }

                // COMMUNICATING makes IsEnabled false; the explicit notification is needed because
                // IsEnabled is computed.
                Probe.Status = MainProbe.State.COMMUNICATING;
                ConnectDisconnect = Resources.Languages.Language.Communicating;
                NotifyPropertyChanged("IsEnabled");

                // Setup com port
                _probe.ComPort = _selected_com_port.Number;
                // The option strings come from the fixed lists built in the constructor, so they
                // parse as integers.
                _probe.BaudRate = int.Parse(_selected_baud_rate.Baud);
                _probe.DataBits = int.Parse(_selected_data_bits);

                // Parity is recognised by comparing against the same localized strings used to
                // build the list; any other text throws here, after Status was already set to
                // COMMUNICATING.
                if (_selected_parity.Parity == Resources.Languages.Language.Odd)
                {
                    _probe.Parity = Parity.Odd;
                }
                else if (_selected_parity.Parity == Resources.Languages.Language.Even)
                {
                    _probe.Parity = Parity.Even;
                }
                else if (_selected_parity.Parity == Resources.Languages.Language.None)
                {
                    _probe.Parity = Parity.None;
                }
                else
                {
                    throw new Exception("Cannot parse selected comm port parity.");
                }

                // Only the "1" and "2" entries offered in the constructor are mapped; any other
                // text throws.
                switch (_selected_stop_bit.StopBits)
                {
                    case "1": _probe.StopBits = System.IO.Ports.StopBits.One; break;
                    case "2": _probe.StopBits = System.IO.Ports.StopBits.Two; break;
                    default: throw new Exception("Cannot parse selected comm port stop bits.");
                }
                // The probe now holds every setting that OpenSerialPort needs; the port itself is
                // opened lazily by ModbusCommsTx.
                _probe.ModbusAddr = _selected_modbus_addr;

                // This local bool hides the Visibility field of the same name; the field is
                // updated through the Connected property further down.
                bool _connected = false;

                // Connect to probe and obtain needed values to let the user know its active
                await Task.Run(() => _connected = GetModbusFiles());

                // On failure the status goes back to DISCONNECTED. This overrides the CONNECTED
                // status that ModbusCommsTx sets when its own attempts fail.
                if (!_connected)
                {
                    Probe.Status = MainProbe.State.DISCONNECTED;
                    ConnectDisconnect = Resources.Languages.Language.Connect;
                    NotifyPropertyChanged("IsEnabled");
                }
                else
                {
                    // Set after GetModbusFiles returns, replacing whatever status the last
                    // ModbusCommsTx call left.
                    Probe.Status = MainProbe.State.CONNECTED;
                    ConnectDisconnect = Resources.Languages.Language.Disconnect;
                    NotifyPropertyChanged("IsEnabled");

                    // Save settings for next connection
                    Properties.Settings.Default.comPort = SelectedComPort.Number;
                    // If a parse throws, the remaining assignments in this block are skipped, but
                    // the port name set above is still saved by the Save call below.
                    try
                    {
                        Properties.Settings.Default.baudRate = int.Parse(SelectedBaudRate.Baud);
                        Properties.Settings.Default.databits = int.Parse(SelectedDataBits);
                        Properties.Settings.Default.parity = SelectedParity.Parity;
                        Properties.Settings.Default.stopBits = int.Parse(SelectedStopBit.StopBits);
                        Properties.Settings.Default.modbusAddress = _selected_modbus_addr;
                    }
                    catch (Exception)
                    {
                        System.Diagnostics.Trace.WriteLine("Failed to parse baud rate to an int.");
                    }
                    // Settings are persisted only after a successful connect, so failed attempts
                    // never overwrite the stored options.
                    Properties.Settings.Default.Save();

                    // Shows the device detail fields that CommsViewModelUpdateGUI fills from the
                    // probe's Modbus memory.
                    Connected = Visibility.Visible;
                }
            }
            
            // Update GUI
            Mediator.Publish("CommsViewModelUpdateGUI", null);
            // Each listening view model refreshes itself from the probe's new status.
            Mediator.Publish("HomeViewModelUpdateGUI", null);
            Mediator.Publish("ConfigViewModelUpdateGUI", null);
            Mediator.Publish("ModbusViewModelUpdateGUI", null);
            Mediator.Publish("MeasurementViewModelUpdateGUI", null);
            Mediator.Publish("FirmwareUpdateViewModelUpdateGUI", null);
        }

        /// <summary>
        /// Close serial port if currently open
        /// </summary>
        /// <param name="a_dictionary"></param>
        private void ForceDisconnect(object a_dictionary)
        {
            // A request while already disconnected only logs an error, and the GUI refresh
            // broadcasts below are still sent.
            if (Probe.Status == MainProbe.State.DISCONNECTED)
            {
                Dictionary<string, string> _log = new() { { "Source", "CommsToolbar" }, { "Object", "Disconnect" }, { "Error", "No device connected." } };
                Mediator.Publish("LogError", _log);
            }
            else
            {
                // Same teardown as the disconnect branch of Connect: the port is closed, the
                // status is reset, and the probe data is cleared through Probe.Reset.
                _serialPort.Close();
                Probe.Status = MainProbe.State.DISCONNECTED;
                ConnectDisconnect = Resources.Languages.Language.Connect;
                Connected = Visibility.Hidden;
                Probe.Reset();
            }

            // Update GUI
            Mediator.Publish("CommsViewModelUpdateGUI", null);
            Mediator.Publish("HomeViewModelUpdateGUI", null);
            Mediator.Publish("ConfigViewModelUpdateGUI", null);
            Mediator.Publish("ModbusViewModelUpdateGUI", null);
            Mediator.Publish("MeasurementViewModelUpdateGUI", null);
            Mediator.Publish("FirmwareUpdateViewModelUpdateGUI", null);
        }

        /// <summary>
        /// Build and send a single message to read a address group defined in Modbus.json
        /// </summary>
        /// <param name="a_dictionary"> address to start at and number of registers to read</param>
        public void ModbusCommsTx(object a_dictionary)
        {
            // The payload must be a Dictionary<string, object>; a different type makes this cast
            // throw. "ControlChar" is required, and the encoder and parser read the other keys.
            Dictionary<string, object> _dictionary = (Dictionary<string, object>)a_dictionary;
            int _num_tx_packets;

            // Check we have every value needed
            if (!_dictionary.ContainsKey("ControlChar")) { return; }

            // The trace records the control character of every request handled.
            System.Diagnostics.Trace.WriteLine($"ModbusCommsTx, {_dictionary["ControlChar"]}");

            // Clear previous error in case this is a repeat tx for the same error
            Probe.ActiveError = MainProbe.ErrorCodes.NONE;

            // Build Modbus message
            _num_tx_packets = _modbus_packet_encoder.BuildModbusMessage(Probe, _dictionary);

            // Zero packets means the encoder produced nothing to send, so the method returns
            // without touching the status or the port.
            if (_num_tx_packets == 0)
            {
                return;
            }

            // Update GUI to indicate active comms
            if (Probe.Status != MainProbe.State.UPDATING)
            {
                // During a firmware update the UPDATING status is kept so the update view stays in
                // control; otherwise the GUI shows that a request is running.
                Probe.Status = MainProbe.State.COMMUNICATING;
                Mediator.Publish("CommsViewModelUpdateGUI", null);
            }

            // Process Tx buffer
            for (int i = 0; i < _num_tx_packets; i++)
            {
                // If updating, indicate that a new packet is being sent
                if (Probe.Status == MainProbe.State.UPDATING)
                {
                    // For example, the second of five packets logs "Sending packet 2 out of 5".
                    Mediator.Publish("UpdateFirmwareUpdateCommsLog", $"Sending packet {i + 1} out of {_num_tx_packets}");
                }

                // Each packet gets up to txAttempts write/listen cycles. A cycle ends early on a
                // good reply (break), or moves to the next attempt after silence or a parse
                // failure; an exception reply returns at once.
                for (int j = 0; j < Properties.Settings.Default.txAttempts; j++)
                {
                    // Try to open serial port if currently closed for some reason
                    if (!_serialPort.IsOpen)
                    {
                        // A failed open abandons the whole request: the status goes back to
                        // CONNECTED with NO_RESPONSE, and no further attempts are made.
                        if (!OpenSerialPort())
                        {
                            Mediator.Publish("BackAndForthComms", "Cannot open serial port " + _probe.ComPort);
                            Probe.MsgRxd = false;
                            Probe.ActiveError = MainProbe.ErrorCodes.NO_RESPONSE;
                            Probe.Status = MainProbe.State.CONNECTED;
                            Mediator.Publish("CommsViewModelUpdateGUI", null);
                            return;
                        }
                    }

                    // Send Modbus Read Command
                    if (!WriteToSerialPort(Probe.TxBuff[i]))
                    {
                        Mediator.Publish("BackAndForthComms", "Cannot write to serial port " + _probe.ComPort);
                    }

                    // Check for reboot
                    if (_dictionary.ContainsKey("Register"))
                    {
                        // For the reboot register the method returns right after the write without
                        // listening. The MsgRxd and status updates further down are not reached.
                        if (_dictionary["Register"] == _probe.ModbusMemory.GetModbusRegisterInfo("Reboot_Product"))
                        {
                            return;
                        }
                    }

                    // Process Rx buffer
                    Array.Clear(Probe.RxBuff, 0, Probe.RxBuff.Length);
                    // Both are cleared so a stale reply from a previous attempt cannot be mistaken
                    // for this one.
                    Probe.MsgRxd = false;

                    // Wait for a result from the serial port
                    int _bytes_rxd = 0;

                    // If currently updating wait a lot longer for the flash to erase without timing out
                    // txAttempts will control the amount of times this long wait happens
                    if (Probe.Status == MainProbe.State.UPDATING)
                    {
                        // During an update the device may take a long time, such as while flash is
                        // erased, so up to 30 listens run back to back. Each silent listen lasts
                        // about 600 ms and closes the port, so one attempt can wait about 18 s.
                        for (int bigWait = 0; bigWait < 30; bigWait++)
                        {
                            // The cast expects the "ControlChar" value to be a
                            // MainProbe.ModbusControlChars.
                            _bytes_rxd = ListenToSerialPort((MainProbe.ModbusControlChars)_dictionary["ControlChar"]);

                            if (_bytes_rxd > 0) { break; }

                            // Try to open serial port if interrupted
                            if (!_serialPort.IsOpen)
                            {
                                OpenSerialPort();
                            }
                        }
                    }
                    else
                    {
                        // Outside an update a single listen is made; with no data it gives up
                        // after about 600 ms.
                        _bytes_rxd = ListenToSerialPort((MainProbe.ModbusControlChars)_dictionary["ControlChar"]);
                    }

                    // If no response received
                    if (_bytes_rxd == 0)
                    {
                        // ListenToSerialPort normally closes the port itself before returning 0.
                        // The next attempt reopens it through OpenSerialPort.
                        _serialPort.Close();
                        continue;
                    }


                    // Record how many bytes where received
                    _probe.BytesRxd = _bytes_rxd;

                    // Error Responses
                    if (Probe.RxBuff[1] == 0x83)
                    {

                        // 0x83 in the function byte is the Modbus exception reply to function 0x03
                        // (read holding registers). Byte 2 holds the exception code, and the raw
                        // reply is logged in hex.
                        Mediator.Publish("BackAndForthComms", "Rx: " + BitConverter.ToString(new ArraySegment<Byte>(_probe.RxBuff, 0, _probe.BytesRxd).ToArray()));
                        // Codes 1 to 3 are mapped here; any other code leaves ActiveError at NONE
                        // as cleared at the start.
                        switch (Probe.RxBuff[2])
                        {
                            // Invalid function code
                            case 0x01: Probe.ActiveError = MainProbe.ErrorCodes.INVALID_FUNCTION_CODE; break;
                            // Illegal data address
                            case 0x02: Probe.ActiveError = MainProbe.ErrorCodes.ILLEGAL_DATA_FLAG; break;
                            // Access denied
                            case 0x03: Probe.ActiveError = MainProbe.ErrorCodes.INSUFFICIENT_PERMISSIONS; break;
                        }
                        // An exception reply is logged and ends the request at once, with no
                        // retry; MsgRxd stays false.
                        Dictionary<string, string> _log = new() { { "Source", "CommsToolbar" }, { "Object", "Probe" }, { "Error", Probe.ActiveError.ToString() } };
                        Mediator.Publish("LogError", _log);
                        Probe.Status = MainProbe.State.CONNECTED;
                        Mediator.Publish("CommsViewModelUpdateGUI", null);
                        return;
                    }

                    // Success Response 
                    else
                    {
                        // Process Rx message
                        if (!_modbus_packet_encoder.ParseModbusMessage(Probe, _dictionary, _probe.BytesRxd))
                        {
                            // A reply the parser rejects is traced and logged, and the loop goes
                            // on to the next attempt.
                            System.Diagnostics.Trace.WriteLine("Rx: " + BitConverter.ToString(new ArraySegment<Byte>(_probe.RxBuff, 0, _probe.BytesRxd).ToArray()));
                            Dictionary<string, string> _log = new() { { "Source", "CommsToolbar" }, { "Object", "Probe" }, { "Error", Probe.ActiveError.ToString() } };
                            Mediator.Publish("LogError", _log);
                        }
                        else
                        {
                            // MsgRxd = true is what GetModbusFiles and the check below treat as
                            // success.
                            Probe.MsgRxd = true;
                            if (Probe.Status != MainProbe.State.UPDATING)
                            {
                                Mediator.Publish("BackAndForthComms", "Rx: " + BitConverter.ToString(new ArraySegment<Byte>(_probe.RxBuff, 0, _probe.BytesRxd).ToArray()));
                            }
                            else
                            {
                                Mediator.Publish("UpdateFirmwareUpdateCommsLog", "Rx: " + BitConverter.ToString(new ArraySegment<Byte>(_probe.RxBuff, 0, _probe.BytesRxd).ToArray()));
                            }
                            // Leaves the attempt loop so the next packet in TxBuff is sent.
                            break;
                        }
                    }
                }

                // If fail to get response after all attempts, display connected... but no response
                if (!Probe.MsgRxd)
                {
                    // Every attempt for this packet failed, so the remaining packets are not sent.
                    Probe.ActiveError = MainProbe.ErrorCodes.NO_RESPONSE;
                    Probe.Status = MainProbe.State.CONNECTED;
                    Mediator.Publish("CommsViewModelUpdateGUI", null);
                    return;
                }
            }

            // Reached only when every packet got a good reply; this also replaces an UPDATING
            // status.
            Probe.Status = MainProbe.State.CONNECTED; // No active communication
            Mediator.Publish("CommsViewModelUpdateGUI", null);

        }

        /// <summary>
        /// Update GUI
        /// </summary>
        /// <param name="a_not_needed"></param>
        public void CommsViewModelUpdateGUI(object a_not_needed)
        {
            // Maps the probe status onto the button text; the "Updating" label is a literal rather
            // than a localized resource.
            switch(Probe.Status)
            {
                case MainProbe.State.CONNECTED:
                    ConnectDisconnect = Resources.Languages.Language.Disconnect;
                    break;
                case MainProbe.State.DISCONNECTED:
                    ConnectDisconnect = Resources.Languages.Language.Connect;
                    break;
                case MainProbe.State.COMMUNICATING:
                    ConnectDisconnect = Resources.Languages.Language.Communicating;
                    break;
                case MainProbe.State.UPDATING:
                    ConnectDisconnect = "Updating";
                    break;
            }
            NotifyPropertyChanged("IsEnabled");

            if (Probe.Status == MainProbe.State.CONNECTED)
            { 
                // Device details are refreshed only while CONNECTED, so after a disconnect the old
                // values stay in the properties.
                ProductType = Probe.ModbusMemory.GetModbusRegisterValue("Product_Type");
                switch (Probe.Access)
                {
                    case AccessLevels.USER: AccessLevel = Resources.Languages.Language.User; break;
                    case AccessLevels.ENGINEER: AccessLevel = Resources.Languages.Language.Engineer; break;
                    case AccessLevels.ADMIN: AccessLevel = Resources.Languages.Language.Admin; break;
                    case AccessLevels.SERVICE: AccessLevel = Resources.Languages.Language.Service; break;
                    case AccessLevels.PRODUCTION: AccessLevel = Resources.Languages.Language.Production; break;
                    default: AccessLevel = "Unknown"; break;
                }
                SerialNumber = Probe.ModbusMemory.GetModbusRegisterValue("Unit_Serial_Number");
                DeviceName = Probe.ModbusMemory.GetModbusRegisterValue("Device_Name");
                // Drops the trailing padding of the fixed-length name register; the ?. skips this
                // when no name was returned.
                DeviceName = DeviceName?.TrimEnd();
            }
        }

        /// <summary>
        /// Read required register files in Modbus.json
        /// </summary>
        /// <returns> Success / Failure to return required physical files </returns>
        bool GetModbusFiles()
        {
            // Nine register blocks, each given as {start register, register count}, are read one
            // by one; the reads stop at the first block without a good reply.
            foreach (int[] item in new int[][]
            {
                    new int[] {40034, 20}, // Access level
                    new int[] {40714, 20}, // Device Name
                    new int[] {40990, 34}, // Express
                    new int[] {41136, 10}, // Probe
                    new int[] {41156, 4},  // Manufacturing
                    new int[] {41334, 2},  // Modbus features
                    new int[] {41338, 4},  // Channel 1
                    new int[] {41344, 2},  // Diagnostics
                    new int[] {41352, 4}, // Channel 2
            })
            {
                // The request goes through the Mediator to ModbusCommsTx rather than a direct
                // call, using the same path as the other views.
                Dictionary<string, object> _dictionary = new() { { "ControlChar", MainProbe.ModbusControlChars.READ_HOLDING_REGISTERS }, { "Offset", item[0] }, { "Len", item[1] } };
                Mediator.Publish("ModbusCommsTx", _dictionary);

                // Probe.MsgRxd is read as soon as Publish returns, so this check depends on the
                // ModbusCommsTx handler having finished before then.
                if (!Probe.MsgRxd)
                {
                    Dictionary<string, string> _log = new() { { "Source", "CommsToolbar" }, { "Object", "Probe" }, { "Error", Probe.ActiveError.ToString() } };
                    Mediator.Publish("LogError", _log);
                    return false;
                }
            }
            // True only when all nine blocks were read.
            return true;
        }

        private bool OpenSerialPort()
        {
            // Returns false, after logging the exception message, if any setting is rejected or
            // the port cannot be opened, for example when it is missing or in use.
            try
            {
                // User settings port information
                _serialPort.PortName = _probe.ComPort;
                _serialPort.BaudRate = _probe.BaudRate;
                _serialPort.Parity = _probe.Parity;
                _serialPort.StopBits = _probe.StopBits;
                // 10 s read and write timeouts apply to blocking SerialPort calls;
                // ReadFromSerialPort uses its own 25 ms cancellation instead.
                _serialPort.WriteTimeout = 10000;
                _serialPort.ReadTimeout = 10000;
                // A 4200-byte write buffer, so a whole large Tx packet fits at once.
                _serialPort.WriteBufferSize = 4200;
                _serialPort.DataBits = _probe.DataBits;

                // All settings are applied before Open so they take effect for this session.
                _serialPort.Open();
            }
            catch (Exception e)
            {
                // Handle exception
                Dictionary<string, string> _log = new() { { "Source", "CommsToolbar" }, { "Object", "SerialPort" }, { "Error", e.Message } };
                Mediator.Publish("LogError", _log);
                return false;
            }

            return true;
        }

        private bool WriteToSerialPort(Byte[] a_tx_buff)
        {
            try
            {
                // Sends the whole buffer, then logs it in hex (for example "01-03-9C-42-00-14-…")
                // to the log for the current status.
                _serialPort.Write(a_tx_buff, 0, a_tx_buff.Length);


                // For simplicity use the other backAndForth if possible
                if (Probe.Status != MainProbe.State.UPDATING)
                {
                    // The normal comms log is used unless a firmware update is running, in which
                    // case the update view's log receives the text.
                    Mediator.Publish("BackAndForthComms", "Tx: " + BitConverter.ToString(a_tx_buff));
                }
                else
                {
                    Mediator.Publish("UpdateFirmwareUpdateCommsLog", "Tx: " + BitConverter.ToString(a_tx_buff));
                }

            }
            catch (Exception e)
            {
                // Handle exception
                Dictionary<string, string> _log = new() { { "Source", "CommsToolbar" }, { "Object", "SerialPort" }, { "Error", e.Message } };
                Mediator.Publish("LogError", _log);
                return false;
            }

            return true;
        }

        private Int32 ReadFromSerialPort(Byte[] a_rx_buffer, Int32 a_rx_buff_index)
        {
            int _bytes_rxd = 0;

            // Check how many bytes are currently in the Rx buffer
            int _bytes_to_read;
            // BytesToRead is a snapshot; bytes arriving after it are left for the next poll.
            _bytes_to_read = _serialPort.BytesToRead;

            // If there is no data, return early
            if (_bytes_to_read == 0)
            {
                // Returning 0 here is what ListenToSerialPort treats as a quiet interval.
                return _bytes_to_read;
            }

            // Read the bytes from the serial port
            using CancellationTokenSource cts = new(new TimeSpan(0, 0, 0, 0, 25)); // Timeout after 25 milliseconds
            try
            {
                // Reads into the buffer starting at the caller's offset, so successive polls
                // append. If the 25 ms token cancels the read, Wait throws an AggregateException,
                // which is logged, and 0 is returned.
                _serialPort.BaseStream.ReadAsync(a_rx_buffer, a_rx_buff_index, _bytes_to_read, cts.Token).Wait();
                // The count reported is the BytesToRead snapshot, not the value ReadAsync returns.
                _bytes_rxd = _bytes_to_read;
            }
            catch (Exception e)
            {
                // Handle exception
                Dictionary<string, string> _log = new() { { "Source", "CommsToolbar" }, { "Object", "SerialPort" }, { "Error", e.Message } };
                Mediator.Publish("LogError", _log);
            }
            return _bytes_rxd;
        }

        /// <summary>
        /// Listen for a response to the current message on the serial port.
        /// Waits until the serial port buffer stops filling.
        /// </summary>
        /// <returns> Number of bytes received </returns>
        private Int32 ListenToSerialPort(MainProbe.ModbusControlChars a_ctrl_char)
        {
            // Response message size
            Int32 fcnExpectedPacketSize = 100000;

            // Valid packet size
            Int32 fcnBytesRead = 0;

            // Counts 100 ms polls; a quiet poll ends listening only once this passes 5.
            int attemptWait = 0; // Amount of time tried to wait for a response

            // Wait for a response
            while (true)
            {
                // Wait a little bit for processing
                Thread.Sleep(100);
                // Example: a 25-byte reply split 16 then 9 fills RxBuff[0..24] over polls 1 and 2.
                // Polls 3 to 6 read nothing, and at poll 6 the port is closed and 25 is returned.
                attemptWait = attemptWait + 1;

                // Check if the serial port closed during communications (such as receiving a packet with no stop bit)
                if (!_serialPort.IsOpen) 
                {
                    // A port closed by an earlier listen, or dropped mid-exchange, ends listening
                    // with 0 bytes.
                    Dictionary<string, string> _log = new() { { "Source", "CommsToolbar" }, { "Object", "Serial Port" }, { "Error", "Port timed out and closed." } };
                    Mediator.Publish("LogError", _log);
                    return 0;
                }
                    
                // Read the serial port buffer
                Probe.BytesRxd = ReadFromSerialPort(Probe.RxBuff, fcnBytesRead);

                // Count the number of bytes that have been received
                fcnBytesRead += Probe.BytesRxd;

                if (_serialPort == null) 
                { 
                    return 0; 
                }
                // If no more data arrives after the first few waits, close the port and stop listening
                if (_probe.BytesRxd == 0 && attemptWait > 5) 
                { 
                    // Closing here means every ordinary reply leaves the port closed, so
                    // ModbusCommsTx reopens it for the next write.
                    _serialPort.Close(); 
                    break; 
                }


                // Firmware write responses are short, so stop as soon as one has been received
                if (a_ctrl_char == MainProbe.ModbusControlChars.WRITE_FIRMWARE)
                    fcnExpectedPacketSize = 7;

                // The expected size is 100000 unless the request is WRITE_FIRMWARE, so in practice
                // only firmware writes stop here, as soon as 7 or more bytes have arrived, and
                // they leave the port open.
                if (fcnBytesRead >= fcnExpectedPacketSize) { break; }
            }

            // Number of bytes received
            return fcnBytesRead;

        }
        #endregion
    }
}
