/*
 * Reads a comma-separated production file into a dictionary keyed by the integer in each row's
 * first column, and writes it back. Load parses every row before it replaces product_db, the
 * header and the path, so a failed load leaves the earlier data in place. Write rebuilds the file
 * from that header and those rows, turning dates back into the text format Load reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Manager.Models
{
    /// <summary>
    /// The production database: a CSV file with a header line and one row of 15 columns per MUI.
    /// </summary>
    public class Database
    {
        /// <summary>
        /// These are positions of named columns in a row; of them only DateBuild and Status are
        /// converted from text by Load.
        /// </summary>
        public enum DBPositionIndex
        {
            ProbeSerial = 2,
            DateBuild = 3,
            PCBA = 4,
            UnitSerial = 5,
            DateEntry = 6,
            DeviceLocale = 7,
            Version = 8,
            Status = 14
        }

        private const int COLUMNS = 15;
        private const string DATE_FORMAT = "dd/MM/yyyy";

        private string _path;
        private string _header;

        /// <summary>
        /// Each value holds the row's 15 cells: trimmed strings, except an int at column 0 and at
        /// Status and a DateTime at DateBuild.
        /// </summary>
        public Dictionary<int, dynamic[]> product_db = new Dictionary<int, dynamic[]>();

        /// <summary>
        /// Read the database file. A relative path is taken from the program's folder.
        /// </summary>
        /// <returns> 0 when read, non-zero when it cannot be </returns>
        public int Load(string a_path)
        {
            try
            {
                string _full_path = Path.Combine(AppContext.BaseDirectory, a_path);
                string[] _lines = File.ReadAllLines(_full_path);
                Dictionary<int, dynamic[]> _rows = new Dictionary<int, dynamic[]>();

                // The first line is taken as the header and blank lines are ignored; an empty file
                // makes _lines[0] below throw, which returns 1.
                foreach (string _line in _lines.Skip(1).Where(x => x.Trim() != ""))
                {
                    string[] _cells = _line.Split(',');
                    if (_cells.Length != COLUMNS)
                    {
                        return 2;
                    }
                    int _mui = int.Parse(_cells[0], CultureInfo.InvariantCulture);
                    dynamic[] _row = _cells.Select(x => (dynamic)x.Trim()).ToArray();
                    _row[0] = _mui;
                    _row[(int)DBPositionIndex.DateBuild] = DateTime.ParseExact(_cells[(int)DBPositionIndex.DateBuild].Trim(), DATE_FORMAT, CultureInfo.InvariantCulture);
                    _row[(int)DBPositionIndex.Status] = int.Parse(_cells[(int)DBPositionIndex.Status], CultureInfo.InvariantCulture);
                    // A repeated first-column value makes Add throw, so the load returns 1 and
                    // keeps the old data.
                    _rows.Add(_mui, _row);
                }

                _header = _lines[0];
                _path = _full_path;
                product_db = _rows;
            }
            catch (Exception _e)
            {
                System.Diagnostics.Trace.WriteLine($"Exception {_e}");
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Write the database back to the file it was last loaded from.
        /// </summary>
        public bool Write()
        {
            try
            {
                List<string> _lines = new List<string>() { _header };
                foreach (object[] _row in product_db.Values)
                {
                    // Dates go back out in the dd/MM/yyyy form that Load parses; every other cell
                    // is written as invariant-culture text.
                    _lines.Add(string.Join(",", _row.Select(x => x is DateTime _date ? _date.ToString(DATE_FORMAT, CultureInfo.InvariantCulture) : Convert.ToString(x, CultureInfo.InvariantCulture))));
                }
                // Only a successful Load sets _path; before that it is null, so this call throws
                // and false is returned.
                File.WriteAllLines(_path, _lines);
            }
            catch (Exception _e)
            {
                System.Diagnostics.Trace.WriteLine($"Exception {_e}");
                return false;
            }
            return true;
        }
    }
}
