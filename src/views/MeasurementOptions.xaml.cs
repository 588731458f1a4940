/*
 * Code-behind for a WPF window; construction calls InitializeComponent to load its XAML-defined
 * content.
 */
using System.Windows;
using System.Windows.Controls;

namespace Manager.Views {
    #region CODEBEHIND
    public partial class MeasurementOptions : Window {
        public MeasurementOptions() {
            InitializeComponent();
        }
    }
    #endregion
}
