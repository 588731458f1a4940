/*
 * Exercises the production database. Database loads the CSV named by the productionDB setting into
 * typed rows and writes them back, and refuses a missing file or a row it cannot parse.
 * ProductionViewModel fills its fields from that database when an UpdateDatabase message arrives.
 * Each test works on its own temporary copy of the sample, so these tests never change the sample
 * itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Manager.Models;
using Manager.Operations;
using Manager.ViewModels;
using Xunit;

namespace Manager.Tests
{
    public class DatabaseTests
    {
        /// <summary>
        /// Copies the sample from beside the test binaries to a new, uniquely named temp file. Each
        /// call makes another copy, so a test can write freely without touching the sample or
        /// another test's file.
        /// </summary>
        private static string CopyOfSample()
        {
            string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
            File.Copy(Path.Combine(AppContext.BaseDirectory, Properties.Settings.Default.productionDB), _path);
            return _path;
        }

        [Fact]
        public void SampleLoadsTypedRowsAndWritesBackTheSame()
        {
            Database _database = new Database();
            string _path = CopyOfSample();

            // Load returns 0 on success. The asserts show that cells are typed as they load: the
            // build date becomes a DateTime and Status becomes an int, with row 105 holding -1.
            Assert.Equal(0, _database.Load(_path));
            Assert.Equal(new DateTime(2025, 2, 3), _database.product_db[101][(int)Database.DBPositionIndex.DateBuild]);
            Assert.Equal(0, _database.product_db[101][(int)Database.DBPositionIndex.Status]);
            Assert.Equal(-1, _database.product_db[105][(int)Database.DBPositionIndex.Status]);

            // Two cells are changed and written, then the file is loaded into a new Database. The
            // rows must come back equal, so Write stores each value in the form Load parses back.
            _database.product_db[101][(int)Database.DBPositionIndex.UnitSerial] = "MP00101";
            _database.product_db[101][(int)Database.DBPositionIndex.Status] = 1;
            Assert.True(_database.Write());
            Database _reloaded = new Database();
            Assert.Equal(0, _reloaded.Load(_path));
            Assert.Equal(_database.product_db, _reloaded.product_db);
        }

        [Fact]
        public void MissingFileOrUnparsableRowIsRefused()
        {
            Database _database = new Database();
            // A path that does not exist gives a nonzero result. A Database that has never loaded
            // anything has nothing to write, so Write returns false.
            Assert.NotEqual(0, _database.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv")));
            Assert.False(_database.Write());

            string _path = CopyOfSample();
            // Each row breaks one field: 31/02/2025 is no real date, the last column holds "free"
            // instead of a number, and the index "1O8" has a letter O in it. Any one of these is
            // enough for Load to refuse the whole file.
            foreach (string _row in new[] { "106,B03,PS-0106,31/02/2025,2.01,,,,,,A1B2C3D4E5F60718,,,,0", "107,B03,PS-0107,03/02/2025,2.01,,,,,,A1B2C3D4E5F60718,,,,free", "1O8,B03,PS-0108,03/02/2025,2.01,,,,,,A1B2C3D4E5F60718,,,,0" })
            {
                // Keeps the sample's header line and writes the bad row alone after it, so only
                // that row can cause the refusal.
                File.WriteAllLines(_path, new[] { File.ReadAllLines(CopyOfSample())[0], _row });
                Assert.NotEqual(0, new Database().Load(_path));
            }
        }

        [Fact]
        public void ProductionWindowTakesTheUpdateIntoItsDatabaseAndDeviceValues()
        {
            // ProductionViewModel picks up the productionDB setting when it is constructed, so the
            // copy is set first. Reload then brings back the saved settings, so later tests see
            // the original path.
            Properties.Settings.Default.productionDB = CopyOfSample();
            ProductionViewModel _production = new ProductionViewModel();
            Properties.Settings.Default.Reload();

            // An update that has no DeviceLocale entry leaves the database fields unset.
            Mediator.Publish("UpdateDatabase", new Dictionary<string, string>() { { "FWVersion", "3.10" }, { "index", "102" }, { "BuildDate", "10/12/2026" }, { "Unit_Serial_Number", "MP00102" }, { "PopUp", "True" } });
            Assert.Null(_production.DtbsMfrSerialNumber);

            // With DeviceLocale present, row 102 fills the Dtbs fields from the file.
            // UnitSerialNumber, DeviceLocale and FWVersion take the device's values from the
            // message. DtbsUnitSerialNumber comes back empty.
            Mediator.Publish("UpdateDatabase", new Dictionary<string, string>() { { "FWVersion", "3.10" }, { "index", "102" }, { "BuildDate", "10/12/2026" }, { "Unit_Serial_Number", "MP00102" }, { "DeviceLocale", "IT" }, { "PopUp", "True" } });
            Assert.Equal("PS-0102", _production.DtbsMfrSerialNumber);
            Assert.Equal("03/02/2025", _production.DtbsMfrDate);
            Assert.Equal("2.01", _production.DtbsPCBVersion);
            Assert.Equal("", _production.DtbsUnitSerialNumber);
            Assert.Equal("MP00102", _production.UnitSerialNumber);
            Assert.Equal("IT", _production.DeviceLocale);
            Assert.Equal("3.10", _production.FWVersion);

            // Index 999 has no row, so nothing shown changes and the fields keep row 102's values.
            Mediator.Publish("UpdateDatabase", new Dictionary<string, string>() { { "FWVersion", "3.20" }, { "index", "999" }, { "BuildDate", "11/12/2026" }, { "Unit_Serial_Number", "MP00999" }, { "DeviceLocale", "UK" }, { "PopUp", "True" } });
            Assert.Equal("PS-0102", _production.DtbsMfrSerialNumber);
            Assert.Equal("MP00102", _production.UnitSerialNumber);
        }
    }
}
