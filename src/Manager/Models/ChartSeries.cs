using System.Collections.Generic;
using OxyPlot;

namespace Manager.Models
{
    /// <summary>
    /// One measurement series of the plot: the register it is read from and its readings.
    /// </summary>
    public class ChartSeries
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public string UoM { get; set; }
        public bool Visible { get; set; }
        public List<double> Points { get; set; }
        public List<double> Datetimes { get; set; }
        public OxyColor Color { get; set; }
        public string Tracker { get; set; }
    }
}
