/*
 * Polls a Modbus probe once a second and plots voltage, temperature, signal quality and velocity
 * readings against time. A System.Timers.Timer counts seconds in _interval_timer. When the count
 * reaches the interval set by the device's Measurement_Interval register, the tick publishes one
 * read request per series over the Mediator. It then appends each returned register value to that
 * series' history, pushes the newest point into the matching OxyPlot line series and rescales the
 * axes. CreatePlotModel rebuilds the whole chart from the stored histories and the unit and
 * visibility settings; RedrawPlot converts stored values to newly chosen units before rebuilding,
 * and a disconnect clears the visible histories. Each ChartSeries.Key serves both as the Modbus
 * register name and as the y-axis key that links a line series to its axis.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.VisualBasic;
using Manager.Models;
using Manager.Operations;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Manager.Resources.Languages;
using Manager.Views;
using Manager.Properties;
using System.Linq;
using System.Timers;
using System.Windows.Threading;

namespace Manager.ViewModels
{
    public class MeasurementsViewModel : ViewModelBase
    {
        // Variables for graphing of measurement values        
        private double _xValue = 1;
        /// <summary>
        /// Four series kept in a fixed order (voltage, temperature, signal quality, velocity), so
        /// index 0 is the voltage series, whose timestamps set the left edge of the time axis. In
        /// each series, Points and Datetimes are parallel lists: entry i of one belongs with entry
        /// i of the other.
        /// </summary>
        private List<ChartSeries> _chartseries = new List<ChartSeries>();

        // Mapping of units to conversion factors
        private Dictionary<string, double> DISTANCE_CONVERSIONS = new Dictionary<string, double>() { { "mm", 1 }, { "cm", 10 }, { "m", 1000 }, { "in", 25.4 }, { "ft", 304.8 } };
        /// <summary>
        /// Factors relative to seconds. The key "m" also appears in the distance table as metres;
        /// RedrawPlot uses this table only for the part after the slash, so "ft/m" is read as feet
        /// per minute.
        /// </summary>
        private Dictionary<string, double> TIME_CONVERSIONS = new Dictionary<string, double>() { { "s", 1 }, { "m", 60 } };
        /// <summary>
        /// These are not offsets but the two halves of the 9/5 ratio between the scales. RedrawPlot
        /// divides new by current to get 1.8 or 0.5556 and handles the 32 degree offset itself.
        /// Lookups use the series' UoM string as the key, so a unit string not present here throws
        /// KeyNotFoundException.
        /// </summary>
        private Dictionary<string, double> TEMPERATURE_CONVERSIONS = new Dictionary<string, double>() { { "Celsius", 5 }, { "Fahrenheit", 9 } };

        // Variables for reading Modbus values
        System.Timers.Timer measurementTimer = new System.Timers.Timer();
        /// <summary>
        /// Seconds counted while connected since the last read. The tick compares it with the
        /// interval length in seconds, and ForceMeasurement and the first-reading check preload it
        /// to shorten the wait.
        /// </summary>
        private int _interval_timer;

        // Backing fields for properties
        private MainProbe _probe;
        private PlotModel _plot_model;
        private PlotModel _histo_model;
        private string _velocity_reading;
        private Brush _velocity_colour;
        private string _signal_quality_reading;
        private string _temperature_reading;
        private string _voltage_reading;

        // Setup services
        private IWindowService windowServiceMeasurementOptions;
        /// <summary>
        /// Built once with the view model; OpenMeasurementOptions hands it out through the
        /// IWindowService field on first use.
        /// </summary>
        private WindowMeasurementOptions windowMeasurementOptions = new WindowMeasurementOptions();

        // Define properties
        public string TabTitle { get; protected set; }
        public PlotModel PlotModel
        {
            get
            {
                return _plot_model;
            }

            set
            {
                _plot_model = value;
                NotifyPropertyChanged("PlotModel");
            }
        }
        public PlotModel HistoModel
        {
            get
            {
                return _histo_model;
            }

            set
            {
                _histo_model = value;
                NotifyPropertyChanged("HistoModel");
            }
        }
        public MainProbe Probe
        {
            get { return _probe; }
            set { _probe = value; NotifyPropertyChanged("Probe"); }
        }
        /// <summary>
        /// True only while the probe is CONNECTED, so bound controls go disabled during the
        /// COMMUNICATING state the tick sets around a read. Reads Probe with no null check.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                if (Probe.Status == MainProbe.State.CONNECTED)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        public string VelocityReading
        {
            get { return _velocity_reading; }
            set { _velocity_reading = value; NotifyPropertyChanged("VelocityReading"); }
        }
        public Brush VelocityColour
        {
            get { return _velocity_colour; }
            set { _velocity_colour = value; NotifyPropertyChanged("VelocityColour"); }
        }
        public string SignalQualityReading
        {
            get { return _signal_quality_reading; }
            set { _signal_quality_reading = value; NotifyPropertyChanged("SignalQualityReading"); }
        }
        public string TemperatureReading
        {
            get { return _temperature_reading; }
            set { _temperature_reading = value; NotifyPropertyChanged("TemperatureReading"); }
        }
        public string VoltageReading
        {
            get { return _voltage_reading; }
            set { _voltage_reading = value; NotifyPropertyChanged("VoltageReading"); }
        }
        public ICommand Button_ForceMeasurement { get; set; }
        public ICommand Button_MeasurementOptions { get; set; }

        // Constructor for measurements ViewModel
        public MeasurementsViewModel(MainProbe a_probe)
        {
            TabTitle = Language.Measurements;

            // Bind the Modbus property to local variable
            _probe = a_probe;

            // The velocity unit setting picks both the register/axis key and the tracker's decimal
            // places: "cm/s" reads register Velocity_cms and shows y to two decimals. In the
            // OxyPlot tracker format, {1} and {3} are the axis titles and {2} and {4} are the x
            // and y values. An unrecognised unit falls back to mm/s.
            string velocity_key;
            string velocity_tracker;
            switch (Properties.Settings.Default.velocityUnits)
            {
                case "mm/s":
                    velocity_key = "Velocity_mms";
                    velocity_tracker = "{1}: {2}\n{3}: {4:0.#}";
                    break;
                case "cm/s":
                    velocity_key = "Velocity_cms";
                    velocity_tracker = "{1}: {2}\n{3}: {4:0.##}";
                    break;
                case "m/s":
                    velocity_key = "Velocity_Ms";
                    velocity_tracker = "{1}: {2}\n{3}: {4:0.###}";
                    break;
                case "in/s":
                    velocity_key = "Velocity_ins";
                    velocity_tracker = "{1}: {2}\n{3}: {4:0.##}";
                    break;
                case "ft/s":
                    velocity_key = "Velocity_fts";
                    velocity_tracker = "{1}: {2}\n{3}: {4:0.###}";
                    break;
                case "ft/m":
                    velocity_key = "Velocity_ftm";
                    velocity_tracker = "{1}: {2}\n{3}: {4:0.#}";
                    break;
                default:
                    velocity_key = "Velocity_mms";
                    velocity_tracker = "{1}: {2}\n{3}: {4:0.#}";
                    break;
            }

            // Only the exact settings strings "Celcius" and "Fahrenheit" are matched; anything
            // else reads the Temperature_C register.
            string temperature_key;
            switch (Properties.Settings.Default.temperatureUnits)
            {
                case "Celcius":
                    temperature_key = "Temperature_C";
                    break;
                case "Fahrenheit":
                    temperature_key = "Temperature_F";
                    break;
                default:
                    temperature_key = "Temperature_C";
                    break;
            }

            // Series start with empty histories and take their visibility from settings. Every
            // series is polled on each read whether or not it is visible, so showing a hidden
            // series later brings back its full history.
            _chartseries.Add(new ChartSeries() { Key = "Voltage", Title = Language.Voltage, UoM = "V", Visible = Manager.Properties.Settings.Default.voltageVisible, Points = new List<double>(), Datetimes = new List<double>(), Color = OxyColors.Red, Tracker = "{1}: {2}\n{3}: {4:0.#}"});
            _chartseries.Add(new ChartSeries() { Key = temperature_key, Title = Language.Temperature, UoM = Manager.Properties.Settings.Default.temperatureUnits, Visible = Manager.Properties.Settings.Default.temperatureVisible, Points = new List<double>(), Datetimes = new List<double>(), Color = OxyColors.Blue, Tracker = "{1}: {2}\n{3}: {4:0.#}" });
            _chartseries.Add(new ChartSeries() { Key = "Signal_Quality", Title = Language.SignalQuality, UoM = "%", Visible = Manager.Properties.Settings.Default.qualityVisible, Points = new List<double>(), Datetimes = new List<double>(), Color = OxyColors.Orange, Tracker = "{1}: {2}\n{3}: {4:0.#}" });
            // Velocity and temperature take their UoM from the raw settings string. RedrawPlot
            // later compares that string against the settings to decide whether stored values need
            // converting.
            _chartseries.Add(new ChartSeries() { Key = velocity_key, Title = Language.Velocity, UoM = Properties.Settings.Default.velocityUnits, Visible = Properties.Settings.Default.velocityVisible, Points = new List<double>(), Datetimes = new List<double>(), Color = OxyColors.Green, Tracker = velocity_tracker });


            // Create mediator event handlers
            this.Button_ForceMeasurement = new RelayCommand(this.ForceMeasurement, this.ButtonIsEnabled);
            this.Button_MeasurementOptions = new RelayCommand(this.OpenMeasurementOptions, this.ButtonIsEnabled);
            // Other view models can trigger a unit-aware redraw, or a status refresh of this one,
            // by publishing these message names.
            Mediator.Subscribe("RedrawPlot", RedrawPlot);
            Mediator.Subscribe("MeasurementViewModelUpdateGUI", MeasurementViewModelUpdateGUI);



            // Assign chart model
            PlotModel = CreatePlotModel();
            HistoModel = CreateHistoModel();

            // Assign timer event and interval
            measurementTimer.Elapsed += new ElapsedEventHandler(measurementTimer_Tick);
            // At 1000 ms, each Elapsed event counts as one second of _interval_timer.
            // System.Timers.Timer raises Elapsed on a thread-pool thread, which is why the tick
            // sends InvalidatePlot through the application dispatcher.
            measurementTimer.Interval = 1000;

            // Start measurement loop.
            measurementTimer.Start();
        }

        // Command bindings

        private bool ButtonIsEnabled()
        {
            return true;
        }
        /// <summary>
        /// Writes zero to the Measurements_Complete holding register. It then sets the local
        /// countdown from the device's Measurement_Interval and Measurement_Time registers, so the
        /// next scheduled poll follows the device's own timing.
        /// </summary>
        private void ForceMeasurement()
        {
            // Send the command request
            ushort dummy = 0;
            byte[] int_bytes = BitConverter.GetBytes(dummy);
            // BitConverter yields the machine's byte order, which is little-endian on usual
            // Windows hardware; reversing gives the big-endian order Modbus registers use. With
            // the value zero both orders are identical, but the reversal matters if the payload
            // changes.
            Array.Reverse(int_bytes);
            Dictionary<string, object> msg = new Dictionary<string, object>()
            {
                { "Register", _probe.ModbusMemory.GetModbusRegisterInfo("Measurements_Complete") },
                { "ControlChar", MainProbe.ModbusControlChars.WRITE_HOLDING_REGISTER },
                { "Payload",  int_bytes}
            };
            Mediator.Publish("ModbusCommsTx", msg);

            // Align the countdown with the device's current measurement time
            dynamic measurement_interval = _probe.ModbusMemory.GetModbusRegisterValue("Measurement_Interval");
            // Maps the Measurement_Interval register value to seconds and has to match the table
            // in measurementTimer_Tick; indexes 0 and 10 both mean 3600 s.
            List<int> intervals = new List<int>() { 3600, 15, 30, 60, 120, 300, 600, 900, 1200, 1800, 3600 };
            dynamic measurement_time = _probe.ModbusMemory.GetModbusRegisterValue("Measurement_Time");
            // Leaves the countdown untouched when either register is still null or the index falls
            // outside 0–10, the valid positions of the 11-entry table.
            if (measurement_interval == null || measurement_time == null || measurement_interval < 0 || measurement_interval >= 11)
            {
                //unexpected value for measurement interval or time
                return;
            }
            // The time already elapsed on the device becomes a head start: index 3 (60 s) with
            // Measurement_Time 20 sets the count to 40, so the tick reads after 20 more connected
            // seconds. A Measurement_Time larger than the interval gives a negative count and a
            // longer wait.
            _interval_timer = intervals[measurement_interval] - measurement_time;
        }
        private void OpenMeasurementOptions()
        {
            // The service field is filled lazily with the window built in the field initialiser,
            // so every call reuses that one object and calls CreateWindow on it again.
            if (windowServiceMeasurementOptions == null)
            {
                windowServiceMeasurementOptions = windowMeasurementOptions;
            }
            windowServiceMeasurementOptions.CreateWindow();
        }


        // Timer for measurements
        private void measurementTimer_Tick(object sender, EventArgs e)
        {
            // Ticks while not connected neither count nor read, so the countdown pauses during a
            // disconnection instead of resetting.
            if (_probe.Status != MainProbe.State.CONNECTED)
            {
                //Do not send read requests if modbus device not connected
                return;
            }

            DateTime current_time = DateTime.Now;

            //Countdown to next imminent measurement
            _interval_timer += 1;
            // The register value is dynamic. The null and range checks run before it indexes the
            // table, and each failed check returns after the count has already advanced.
            dynamic measurement_interval = _probe.ModbusMemory.GetModbusRegisterValue("Measurement_Interval");
            if (measurement_interval == null)
            {
                // Exit if value is null
                return;
            }
            if (measurement_interval < 0 || measurement_interval >= 11)
            {
                //unexpected value for measurement interval
                return;
            }

            // Measurement intervals in seconds, indexed by the interval register value
            List<int> intervals = new List<int>() { 3600, 15, 30, 60, 120, 300, 600, 900, 1200, 1800, 3600 };

            //Don't send new requests unless the interval has been met to prevent spamming the slave device
            if (_interval_timer < intervals[measurement_interval])
            {
                return;
            }
            // Resetting before the reads means a failed read still waits a full interval before
            // the next attempt; with index 1 (15 s), reads happen every 15 connected ticks.
            _interval_timer = 0;

            // Status is COMMUNICATING for the duration of the reads, and every view model is told
            // to refresh so its controls reflect that. The same broadcast follows both the failure
            // exit and the normal end, with status back at CONNECTED.
            Probe.Status = MainProbe.State.COMMUNICATING;
            Mediator.Publish("CommsViewModelUpdateGUI", null);
            Mediator.Publish("HomeViewModelUpdateGUI", null);
            Mediator.Publish("ConfigViewModelUpdateGUI", new Dictionary<string, bool>()
            {
                {"UpdateOptions", false}
            });
            Mediator.Publish("MeasurementViewModelUpdateGUI", null);
            Mediator.Publish("ModbusViewModelUpdateGUI", null);
            Mediator.Publish("FirmwareUpdateViewModelUpdateGUI", null);

            // Request measurements from series registers and update graph data series
            foreach (ChartSeries series in _chartseries)
            {

                // Send the Modbus request for data
                Dictionary<string, object> msg = new Dictionary<string, object>()
                {
                    { "ControlChar", MainProbe.ModbusControlChars.READ_HOLDING_REGISTER },
                    { "Register", _probe.ModbusMemory.GetModbusRegisterInfo(series.Key) }
                };
                // _probe.MsgRxd is checked straight after Publish returns, so the outcome is
                // whatever the probe holds at that moment. The value itself is then taken from the
                // probe's Modbus memory, not from the message.
                Mediator.Publish("ModbusCommsTx", msg);

                // Check for a response
                

                if (!_probe.MsgRxd)
                {
                    // Log the error and exit if we didn't receive a response for whatever reason
                    Dictionary<string, string> error = new Dictionary<string, string>()
                    {
                        {"Source", "CommsToolbar" },
                        { "Object", "Probe" },
                        { "Error", _probe.ActiveError.ToString() }
                    };
                    // A missing response stops the whole poll. Series already read this tick keep
                    // their new points, later series get none, and the axes and labels wait for a
                    // later successful tick.
                    Mediator.Publish("LogError", error);

                    // Restores CONNECTED before returning, so the view models do not stay in the
                    // communicating state.
                    Probe.Status = MainProbe.State.CONNECTED;
                    Mediator.Publish("CommsViewModelUpdateGUI", null);
                    Mediator.Publish("HomeViewModelUpdateGUI", null);
                    Mediator.Publish("ConfigViewModelUpdateGUI", new Dictionary<string, bool>()
                    {
                        {"UpdateOptions", false}
                    });
                    Mediator.Publish("MeasurementViewModelUpdateGUI", null);
                    Mediator.Publish("ModbusViewModelUpdateGUI", null);
                    Mediator.Publish("FirmwareUpdateViewModelUpdateGUI", null);
                    return;
                }

                // Add the new data
                dynamic reading = _probe.ModbusMemory.GetModbusRegisterValue(series.Key);
                // A null register value adds neither a point nor a timestamp, which keeps Points
                // and Datetimes the same length.
                if (reading != null)
                {
                    series.Points.Add(reading);
                    // Keeps adding datetime to chart series with data points
                    series.Datetimes.Add(DateTimeAxis.ToDouble(current_time));
                }
            }

            // Extend the graph axes to fit the new data
            foreach (ChartSeries series in _chartseries)
            {
                // Hidden series keep collecting data but have no axis or line series in the
                // current PlotModel. Only visible series with at least one point are pushed to the
                // chart.
                if (series.Visible && series.Points.Count > 0)
                {
                    // Append the new datapoints and edit their references
                    for (int i = 0; i < PlotModel.Series.Count; i++)
                    {
                        // Each line series is matched to its history by YAxisKey, which
                        // CreatePlotModel sets to the series Key. Only the newest value is
                        // appended, because earlier ones were copied in when the model was built.
                        if ((PlotModel.Series[i] as LineSeries).YAxisKey == series.Key)
                        {
                            (PlotModel.Series[i] as LineSeries).Points.Add(new DataPoint(DateTimeAxis.ToDouble(current_time), series.Points[series.Points.Count - 1]));
                        }

                        // The four reading labels show the newest value to one decimal, and
                        // velocity turns red when negative. These assignments are made from within
                        // the loop over PlotModel.Series.
                        if (series.Key.StartsWith("Velocity"))
                        {
                            VelocityReading = series.Points[series.Points.Count - 1].ToString("0.0");
                            if (series.Points[series.Points.Count - 1] < 0)
                            {
                                VelocityColour = Brushes.Red;
                            }
                            else
                            {
                                VelocityColour = Brushes.Black;
                            }
                        }

                        if (series.Key.StartsWith("Signal_Quality"))
                        {
                            SignalQualityReading = series.Points[series.Points.Count - 1].ToString("0.0");
                        }

                        if (series.Key.StartsWith("Temperature"))
                        {
                            TemperatureReading = series.Points[series.Points.Count - 1].ToString("0.0");
                        }

                        if (series.Key.StartsWith("Voltage"))
                        {
                            VoltageReading = series.Points[series.Points.Count - 1].ToString("0.0");
                        }
                    }

                    // Adjust the bounds of graph axes
                    for (int i = 0; i < PlotModel.Axes.Count; i++)
                    {
                        // In OxyPlot, DateTimeAxis derives from LinearAxis, so the cast also works
                        // on the time axis. That axis never sets a Key, so it matches no series.
                        if ((PlotModel.Axes[i] as LinearAxis).Key == series.Key)
                        {
                            // Signal quality is a percentage, so its axis is fixed at 0–100 with
                            // one major step covering the whole span.
                            if (series.Key == "Signal_Quality")
                            {
                                // Y-axis for "Signal Quality" chart series
                                PlotModel.Axes[i].Minimum = 0;
                                PlotModel.Axes[i].Maximum = 100;
                                PlotModel.Axes[i].MajorStep = 100;
                            }
                            else
                            {
                                // Other axes start at zero unless a negative value exists; then
                                // they start at the smallest value rounded to one decimal.
                                if (series.Points.Min() >= 0)
                                {
                                    PlotModel.Axes[i].Minimum = 0;
                                }
                                else
                                {
                                    PlotModel.Axes[i].Minimum = Math.Round(series.Points.Min(), 1);
                                }
                                double max;
                                // The top of the axis is 110% of the largest magnitude. A max of
                                // 12.34 rounds to 12.3 and gives 13.5; an all-zero history uses
                                // 100 and gives 110; a negative max uses its absolute value, so -4
                                // gives 4.4. MajorStep takes the same value.
                                if (series.Points.Max() == 0)
                                {
                                    max = 100;
                                }
                                else if (series.Points.Max() < 0)
                                {
                                    max = Math.Round(series.Points.Max() * -1, 1);
                                }
                                else
                                {
                                    max = Math.Round(series.Points.Max(), 1);
                                }
                                PlotModel.Axes[i].Maximum = Math.Round(max + (max / 10), 1);
                                PlotModel.Axes[i].MajorStep = Math.Round(max + (max / 10), 1);
                            }
                        }
                    }
                }
            }

            // Reads succeeded for every series, so status returns to CONNECTED and the same
            // refresh broadcast goes out.
            Probe.Status = MainProbe.State.CONNECTED;
            Mediator.Publish("CommsViewModelUpdateGUI", null);
            Mediator.Publish("HomeViewModelUpdateGUI", null);
            Mediator.Publish("ConfigViewModelUpdateGUI", new Dictionary<string, bool>()
            {
                {"UpdateOptions", false}
            });
            Mediator.Publish("MeasurementViewModelUpdateGUI", null);
            Mediator.Publish("ModbusViewModelUpdateGUI", null);
            Mediator.Publish("FirmwareUpdateViewModelUpdateGUI", null);

            // Pan graph along X-axis with moving data
            // Change the axis to zoom to the range [timestamp of oldest measurement], [current time]
            if (_chartseries[0].Datetimes.Count > 0)
            {
                // Axes[0] is the DateTimeAxis added first in CreatePlotModel. The window runs from
                // the voltage series' first timestamp to now, so it widens with every poll. With
                // no voltage timestamps, the minimum keeps its previous value.
                PlotModel.Axes[0].Minimum = _chartseries[0].Datetimes[0];
            }
            PlotModel.Axes[0].Maximum = DateTimeAxis.ToDouble(DateTime.Now);

            // Refresh the graph data with new points
            Application.Current.Dispatcher.Invoke(() => {
                // InvalidatePlot(true) makes OxyPlot re-read the series data. It is invoked
                // synchronously on the WPF application dispatcher because this handler runs on a
                // timer thread.
                PlotModel.InvalidatePlot(true);
                _xValue++;
            });

            // Check to see if first reading has been completed
            if (PlotModel.Series.Count > 0 && (PlotModel.Series[0] as LineSeries).Points.Count < 2)
            {
                // If the first plotted series has fewer than two points, the count is set one
                // short of the interval so the next tick polls again. After the very first read,
                // this gives a second point one second later instead of a full interval later.
                _interval_timer = intervals[measurement_interval] - 1;
            }
        }

        // Method for generating a line series graph
        private PlotModel CreatePlotModel()
        {
            // Calculate number of visible series, used to calculate y-axis extents
            double span_of_each_yaxis = 1;
            // Rebuilds the chart from the stored histories. It first re-derives keys, trackers and
            // visibility from settings and writes them back into _chartseries, then gives each
            // visible series its own y-axis band and replays its history into a new line series.
            double gap_between_each_yaxis = 0.0;
            int num_series_visible = 0;
            string velocity_key;
            string velocity_tracker;
            // Same mapping as the constructor. Rewriting the keys below is what switches the
            // polled register and the axis key after a units change.
            switch (Properties.Settings.Default.velocityUnits)
            {
                case "mm/s":
                    velocity_key = "Velocity_mms";
                    velocity_tracker = "{1}: {2}\n{3}: {4:0.#}";
                    break;
                case "cm/s":
                    velocity_key = "Velocity_cms";
                    velocity_tracker = "{1}: {2}\n{3}: {4:0.##}";
                    break;
                case "m/s":
                    velocity_key = "Velocity_Ms";
                    velocity_tracker = "{1}: {2}\n{3}: {4:0.###}";
                    break;
                case "in/s":
                    velocity_key = "Velocity_ins";
                    velocity_tracker = "{1}: {2}\n{3}: {4:0.##}";
                    break;
                case "ft/s":
                    velocity_key = "Velocity_fts";
                    velocity_tracker = "{1}: {2}\n{3}: {4:0.###}";
                    break;
                case "ft/m":
                    velocity_key = "Velocity_ftm";
                    velocity_tracker = "{1}: {2}\n{3}: {4:0.#}";
                    break;
                default:
                    velocity_key = "Velocity_mms";
                    velocity_tracker = "{1}: {2}\n{3}: {4:0.#}";
                    break;
            }


            string temperature_key;
            switch (Properties.Settings.Default.temperatureUnits)
            {
                case "Celcius":
                    temperature_key = "Temperature_C";
                    break;
                case "Fahrenheit":
                    temperature_key = "Temperature_F";
                    break;
                default:
                    temperature_key = "Temperature_C";
                    break;
            }

            // Series are found by key prefix, so a renamed velocity or temperature key is still
            // recognised on the next rebuild.
            for (int i = 0; i < _chartseries.Count; i++)
            {
                if (_chartseries[i].Key.StartsWith("Velocity"))
                {
                    _chartseries[i].Key = velocity_key;
                    _chartseries[i].Visible = Manager.Properties.Settings.Default.velocityVisible;
                    _chartseries[i].Tracker = velocity_tracker;
                }

                if (_chartseries[i].Key.StartsWith("Signal_Quality"))
                {
                    _chartseries[i].Visible = Manager.Properties.Settings.Default.qualityVisible;
                }

                if (_chartseries[i].Key.StartsWith("Temperature"))
                {
                    _chartseries[i].Key = temperature_key;
                    _chartseries[i].Visible = Manager.Properties.Settings.Default.temperatureVisible;
                }

                if (_chartseries[i].Key.StartsWith("Voltage"))
                {
                    _chartseries[i].Visible = Manager.Properties.Settings.Default.voltageVisible;
                }
            }
            foreach (ChartSeries series in _chartseries)
            {
                if (series.Visible)
                {
                    num_series_visible++;
                }
            }
            // Visible y-axes are stacked vertically, each taking an equal share of the height with
            // 0.03 gaps between. For 4 visible series the span is (1 - 0.09) / 4 = 0.2275, giving
            // bands that start at 0, 0.2575, 0.515 and 0.7725, with the last ending at 1.0. With
            // one or no visible series, an axis uses the full height.
            if (num_series_visible > 1) // only make the y-axes overlap if there's more than 1
            {
                span_of_each_yaxis = ((1 - (0.03 * (num_series_visible - 1))) / num_series_visible);
                gap_between_each_yaxis = 0.03;
            }
            else
            {
                span_of_each_yaxis = 1;
                gap_between_each_yaxis = 0;
            }

            PlotModel plotModel = new PlotModel();
            double yaxis_start = 0;
            double yaxis_end = span_of_each_yaxis;

            // Before any voltage reading, the time axis shows the last 10 seconds, so an empty
            // chart still has a usable range.
            double x_axis_minimum;
            if (_chartseries[0].Datetimes.Count > 0)
            {
                x_axis_minimum = _chartseries[0].Datetimes[0]; // Set X-axis minimum to the first reading when it is available
            }
            else
            {
                x_axis_minimum = DateTimeAxis.ToDouble(DateTime.Now.AddSeconds(-10)); // Otherwise, set it to 10 seconds in the past
            }

            // Time on the x-axis
            plotModel.Axes.Add(new DateTimeAxis()
            {
                Title = Language.Time,
                Position = AxisPosition.Bottom,
                Minimum = x_axis_minimum,
                Maximum = DateTimeAxis.ToDouble(DateTime.Now),
                MinorStep = 60,
                MinorGridlineStyle = LineStyle.Dot,
                StringFormat = "HH:mm:ss",
                IsZoomEnabled = false,
                IsPanEnabled = true
            });

            // Series axes
            foreach (ChartSeries series in _chartseries)
            {
                if (series.Visible)
                {
                    // Set minimum and maximum for each axis
                    double y_axis_minimum = 0;
                    double y_axis_maximum = 100;
                    if (series.Points.Count > 0)
                    {
                        // The initial y range is 0–100 for an empty history. Otherwise the minimum
                        // is 0 for all-positive data, or the smallest value plus 10% of itself, so
                        // -20 gives -22 and 0 gives 0.
                        if (series.Points.Min() > 0)
                        {
                            y_axis_minimum = 0;
                        }
                        else
                        {
                            y_axis_minimum = series.Points.Min() + (series.Points.Min() / 10);
                        }
                        // The maximum is the largest magnitude plus 10%, or 10 when that comes to
                        // 0: a max of 50 gives 55 and a max of -4 gives 4.4. Unlike the tick,
                        // these bounds are not rounded.
                        if (series.Points.Max() < 0)
                        {
                            y_axis_maximum = series.Points.Max() * -1;
                        }
                        else
                        {
                            y_axis_maximum = series.Points.Max();
                        }
                        y_axis_maximum = (y_axis_maximum + (y_axis_maximum) / 10);
                        if (y_axis_maximum == 0)
                        {
                            y_axis_maximum += 10;
                        }
                    }
                    // The axis Key equals the series Key. The tick uses that link to find this
                    // axis, and the line series' YAxisKey uses it to attach to the axis.
                    plotModel.Axes.Add(new LinearAxis()
                    {
                        Title = series.Title + "\n(" + series.UoM + ")",
                        Key = series.Key,
                        Minimum = y_axis_minimum,
                        Maximum = y_axis_maximum,
                        MajorStep = y_axis_maximum,
                        MajorGridlineStyle = LineStyle.Solid,
                        MinorGridlineStyle = LineStyle.Dot,
                        EndPosition = yaxis_end,
                        StartPosition = yaxis_start,
                        IsZoomEnabled = false
                    });
                    // A series with history gets its newest value in the legend title, and every
                    // stored point is replayed with its matching timestamp. An empty series gets a
                    // plain title and no points.
                    if (series.Points.Count() > 0)
                    {
                        plotModel.Series.Add(new LineSeries
                        {
                            Title = series.Title + " " + series.Points[series.Points.Count - 1].ToString("0.0"),
                            YAxisKey = series.Key,
                            TrackerFormatString = series.Tracker,
                            Color = series.Color
                        });
                        for (int i = 0; i < series.Points.Count(); i++)
                        {
                            (plotModel.Series[plotModel.Series.Count - 1] as LineSeries).Points.Add(new DataPoint(series.Datetimes[i], series.Points[i]));
                        }
                    }
                    else
                    {
                        plotModel.Series.Add(new LineSeries
                        {
                            Title = series.Title,
                            YAxisKey = series.Key,
                            TrackerFormatString = series.Tracker,
                            Color = series.Color
                        });
                    }
                    // Moves to the next band only after a visible series, so hidden series leave
                    // no gap.
                    yaxis_start += (span_of_each_yaxis + gap_between_each_yaxis);
                    yaxis_end = yaxis_start + span_of_each_yaxis;
                }
            }
            return plotModel;
        }
        /// <summary>
        /// Builds the second chart model: a fixed 0–5000 bottom axis and one empty rectangle bar
        /// series. It is recreated each time the line chart is rebuilt.
        /// </summary>
        private PlotModel CreateHistoModel()
        {
            PlotModel plotModel = new PlotModel();
            plotModel.Axes.Add(new LinearAxis()
            {
                Title = Language.Time,
                Position = AxisPosition.Bottom,
                Minimum = 0,
                Maximum = 5000,
                MinorStep = 100,
                MinorGridlineStyle = LineStyle.Dot,
                IsZoomEnabled = false,
                IsPanEnabled = true
            });
            plotModel.Series.Add(new RectangleBarSeries { Title = "test" });
            return plotModel;
        }


        // Create a method to redraw the whole plot in the event that user changes measurement units
        public void RedrawPlot(Object arg)
        {
            // if the local operation results don't match user preferences perform the operation and convert the values
            foreach (ChartSeries series in _chartseries)
            {
                // Converts stored velocity values in place when the series unit differs from the
                // setting. The key is not changed here; CreatePlotModel renames it afterwards, so
                // conversion has to come before the rebuild.
                if (series.Key.StartsWith("Velocity"))
                {
                    if (series.UoM != Properties.Settings.Default.velocityUnits)
                    {
                        // Perform the operation
                        double op_value = 0.0;
                        // Both units must have a distance/time form, and the parts are compared
                        // position by position and converted separately. So mm/s to ft/m divides
                        // by 304.8 for the distance and by 1/60 for the time, which multiplies by
                        // 60.
                        string[] UoM_current = series.UoM.Split('/');
                        string[] UoM_new = Properties.Settings.Default.velocityUnits.Split('/');
                        for (int i = 0; i < UoM_new.Length; i++)
                        {
                            if (UoM_new[i] != UoM_current[i])
                            {
                                if (i == 0) //mm or m = * 1000
                                {
                                    // Distance ratio is new over current: mm to cm gives 10 / 1 =
                                    // 10, so 50 mm/s becomes 5 cm/s after the division below.
                                    op_value = DISTANCE_CONVERSIONS[UoM_new[i]] / DISTANCE_CONVERSIONS[UoM_current[i]];
                                }
                                else if (i == 1) //s or m = / 60
                                {
                                    // Time ratio is current over new because time is in the
                                    // denominator: s to m gives 1 / 60, and dividing by it
                                    // multiplies by 60, so 2 ft/s becomes 120 ft/m.
                                    op_value = TIME_CONVERSIONS[UoM_current[i]] / TIME_CONVERSIONS[UoM_new[i]];
                                }
                                for (int j = 0; j < series.Points.Count; j++)
                                {
                                    series.Points[j] /= op_value;
                                }
                            }
                            // UoM is updated after each part; the parts already split from the old
                            // unit still drive the remaining comparisons.
                            series.UoM = Properties.Settings.Default.velocityUnits;
                        }
                    }
                }

                if (series.Key.StartsWith("Temperature"))
                {
                    if (series.UoM != Properties.Settings.Default.temperatureUnits)
                    {
                        string UoM_current = series.UoM;
                        string UoM_new = Properties.Settings.Default.temperatureUnits;
                        if (UoM_current != UoM_new)
                        {
                            // F-32/9*5 = C
                            // C/5*9+32 = F
                            double op_value = TEMPERATURE_CONVERSIONS[UoM_new] / TEMPERATURE_CONVERSIONS[UoM_current];
                            // Direction is chosen by which factor is larger. To Fahrenheit, the
                            // ratio 9/5 is applied before adding 32, so 20 becomes 36 then 68. To
                            // Celsius, the ratio 5/9 is applied after removing 32, so 68 becomes
                            // 36 then 20.
                            if (TEMPERATURE_CONVERSIONS[UoM_new] > TEMPERATURE_CONVERSIONS[UoM_current])
                            {
                                for (int j = 0; j < series.Points.Count; j++)
                                {
                                    series.Points[j] *= op_value;
                                    series.Points[j] += 32;
                                }
                            }
                            else
                            {
                                for (int j = 0; j < series.Points.Count; j++)
                                {
                                    series.Points[j] -= 32;
                                    series.Points[j] *= op_value;
                                }
                            }
                        }
                        series.UoM = Properties.Settings.Default.temperatureUnits;
                    }
                }
            }

            // Create the new plot and send for redraw
            PlotModel = CreatePlotModel();
            HistoModel = CreateHistoModel();
            // Dispatcher.CurrentDispatcher is the dispatcher of whichever thread published
            // RedrawPlot, which need not be the application dispatcher the timer tick uses.
            Dispatcher.CurrentDispatcher.Invoke(() => {
                PlotModel.InvalidatePlot(true);
            });
        }

        // Create a method to redraw the output panel labels when user selects new Modbus device
        public void MeasurementViewModelUpdateGUI(Object arg)
        {
            // Update button colours
            NotifyPropertyChanged("Probe");
            // Raised on every call, including the refreshes the tick publishes around each read,
            // so controls bound to IsEnabled follow the probe status.
            NotifyPropertyChanged("IsEnabled");

            //If Modbus recently disconnected then clear the plot
            if (_probe.Status == MainProbe.State.DISCONNECTED)
            {
                foreach (ChartSeries series in _chartseries)
                {
                    if (series.Visible)
                    {
                        // On disconnect, only visible series lose their histories; hidden ones
                        // keep their data and show it again once made visible.
                        series.Points.Clear();
                        series.Datetimes.Clear();
                    }
                }

                // Create the new plot and send for redraw
                PlotModel = CreatePlotModel();
                HistoModel = CreateHistoModel();
                Dispatcher.CurrentDispatcher.Invoke(() => {
                    PlotModel.InvalidatePlot(true);
                });
            }
        }
    }
}
