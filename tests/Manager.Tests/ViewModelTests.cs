/*
 * Runs the view models against FakeComms and the real settings. The options and settings dialogs
 * save into Properties.Settings, and ConfigViewModel and HomeViewModel read and write registers by
 * publishing ModbusCommsTx. FirmwareUpdateViewModel hands the whole image over in one message.
 * Tests that save settings call Reset at the end so later tests start from the defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Manager.Models;
using Manager.Operations;
using Manager.Resources.Languages;
using Manager.ViewModels;
using Xunit;

namespace Manager.Tests
{
    public class ViewModelTests
    {
        [Fact]
        public void MeasurementOptionsSaveWhatTheMeasurementsReadAndRedrawThePlot()
        {
            int _redraws = 0;
            // Mediator has no way to remove a subscription, so this one stays for the rest of the
            // run. The counter is local to this test, so the assert counts only redraws published
            // during it.
            Mediator.Subscribe("RedrawPlot", x => _redraws++);
            MeasurementOptionsViewModel _options = new MeasurementOptionsViewModel() { SelectedVelocityUnit = "ft/m", SelectedTemperatureUnit = "Fahrenheit", VoltageVisible = false };

            _options.Button_Save.Execute(null);

            Assert.Equal("ft/m", Properties.Settings.Default.velocityUnits);
            Assert.Equal("Fahrenheit", Properties.Settings.Default.temperatureUnits);
            Assert.False(Properties.Settings.Default.voltageVisible);
            // The test never set velocityVisible, yet it is saved as true.
            Assert.True(Properties.Settings.Default.velocityVisible);
            Assert.Equal(1, _redraws);
            // Reset puts every setting back to its default.
            Properties.Settings.Default.Reset();
        }

        [Fact]
        public void SettingsSaveTheDefaultsTheToolbarStartsFrom()
        {
            // Parity is chosen by its localized label but stored as the name Odd. The baud rate
            // and stop bits are given as text but stored as numbers.
            SettingsViewModel _settings = new SettingsViewModel() { SelectedBaudRate = "9600", SelectedParity = Language.Odd, SelectedStopBit = "2", DatabasePath = "other.csv" };

            _settings.Button_Save.Execute(null);

            Assert.Equal(9600, Properties.Settings.Default.baudRate);
            Assert.Equal("Odd", Properties.Settings.Default.parity);
            Assert.Equal(2, Properties.Settings.Default.stopBits);
            Assert.Equal("other.csv", Properties.Settings.Default.productionDB);
            Properties.Settings.Default.Reset();
        }

        [Fact]
        public async Task ConfigLoadOfVelocityTabReadsItsRegistersIntoTheChoices()
        {
            // Start clears the shared state. Each register named in Answers gets that value when a
            // message for it is published.
            MainProbe _probe = FakeComms.Start(AccessLevels.USER);
            _probe.ModbusMemory.GetModbusRegisterInfo("Device_Name").Value = "Probe";
            _probe.ModbusMemory.GetModbusRegisterInfo("Application_Name").Value = "Manager";
            FakeComms.Answers["Measurement_Time"] = 10;
            FakeComms.Answers["Measurement_Interval"] = 10;
            FakeComms.Answers["Bi_Directional_Velocity"] = 1;
            // Tab 2 selects the velocity tab, and loading it sends eight messages.
            ConfigViewModel _config = new ConfigViewModel(_probe) { SelectedTab = 2 };

            await _config.Button_Load.ExecuteAsync(null);

            Assert.Equal(8, FakeComms.Sent.Count);
            // A value of 10 selects entry 9 of MeasurementTimes but entry 10 of
            // MeasurementIntervals, so the two lists place values at different positions.
            Assert.Equal(_config.MeasurementTimes[9], _config.SelectedMeasurementTimes);
            Assert.Equal(_config.MeasurementIntervals[10], _config.SelectedMeasurementIntervals);
            Assert.True(_config.BidirectionVelocity);
            // After the load the probe is back in CONNECTED.
            Assert.Equal(MainProbe.State.CONNECTED, _probe.Status);
        }

        [Fact]
        public async Task ConfigLoadOfProductionTabReadsTheDeviceLocaleThatSaveWrites()
        {
            MainProbe _probe = FakeComms.Start(AccessLevels.PRODUCTION);
            _probe.ModbusMemory.GetModbusRegisterInfo("Device_Name").Value = "Probe";
            _probe.ModbusMemory.GetModbusRegisterInfo("Application_Name").Value = "Manager";
            ConfigViewModel _config = new ConfigViewModel(_probe) { SelectedTab = 3 };

            await _config.Button_Load.ExecuteAsync(null);

            // At least one of the sent messages must be a single-register read of Device_Locale.
            Assert.Contains(FakeComms.Sent, x => ((ModbusRegister)x["Register"]).Name == "Device_Locale"
                && (MainProbe.ModbusControlChars)x["ControlChar"] == MainProbe.ModbusControlChars.READ_HOLDING_REGISTER);
        }

        [Fact]
        public async Task LoginWritesTheCodeAndTakesTheLevelTheProbeGrants()
        {
            MainProbe _probe = FakeComms.Start(AccessLevels.USER);
            // The probe answers Access_Mode with 3, which must raise the access level to ADMIN.
            FakeComms.Answers["Access_Mode"] = 3;
            HomeViewModel _home = new HomeViewModel(_probe) { Password = "7856" };

            await _home.Button_Login.ExecuteAsync(null);

            // The four hex digits become two bytes, high first: "7856" is sent as 0x78, 0x56, and
            // then Access_Mode is read back.
            Assert.Equal("Access_Code", ((ModbusRegister)FakeComms.Sent[0]["Register"]).Name);
            Assert.Equal(new byte[] { 0x78, 0x56 }, FakeComms.Sent[0]["Payload"]);
            Assert.Equal("Access_Mode", ((ModbusRegister)FakeComms.Sent[1]["Register"]).Name);
            Assert.Equal(AccessLevels.ADMIN, _probe.Access);
        }

        [Fact]
        public async Task LoginWithoutAnAnswerKeepsTheLevelAndLogsTheError()
        {
            MainProbe _probe = FakeComms.Start(AccessLevels.USER);
            // With no answer, Access stays USER and exactly one LogError carries NO_RESPONSE.
            FakeComms.Silent = true;
            HomeViewModel _home = new HomeViewModel(_probe) { Password = "7856" };

            await _home.Button_Login.ExecuteAsync(null);

            Assert.Equal(AccessLevels.USER, _probe.Access);
            Assert.Equal("NO_RESPONSE", FakeComms.Errors.Single()["Error"]);
        }

        [Fact]
        public async Task LoginWithTextThatIsNotAHexCodeSendsNothing()
        {
            MainProbe _probe = FakeComms.Start(AccessLevels.USER);
            HomeViewModel _home = new HomeViewModel(_probe) { Password = "78G6" };

            // "78G6" is not hex, so nothing is sent, one error is logged and the access level is
            // unchanged.
            await _home.Button_Login.ExecuteAsync(null);

            Assert.Empty(FakeComms.Sent);
            Assert.Single(FakeComms.Errors);
            Assert.Equal(AccessLevels.USER, _probe.Access);
        }

        [Fact]
        public async Task FirmwareIsSentAsOneMessageWhileUpdating()
        {
            MainProbe _probe = FakeComms.Start(AccessLevels.USER);
            FirmwareUpdateViewModel _firmware = new FirmwareUpdateViewModel(_probe);
            byte[] _image = new byte[] { 1, 2, 3, 4, 5 };

            // The image goes out in one WRITE_FIRMWARE message as the same array, not a copy. The
            // probe is UPDATING while it is sent and CONNECTED afterwards.
            await _firmware.SendFirmware(_image);

            Assert.Equal(MainProbe.ModbusControlChars.WRITE_FIRMWARE, FakeComms.Sent.Single()["ControlChar"]);
            Assert.Same(_image, FakeComms.Sent.Single()["Payload"]);
            Assert.Equal(MainProbe.State.UPDATING, FakeComms.StatusWhenSent.Single());
            Assert.Equal(MainProbe.State.CONNECTED, _probe.Status);
        }
    }
}
