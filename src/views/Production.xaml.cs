/*
 * Code-behind for a WPF window whose constructor does nothing beyond loading and connecting the
 * layout declared in its XAML.
 */
using System.IO.Ports;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Manager.Views {
    #region CODEBEHIND
    public partial class Production : Window {
        public Production() {
            InitializeComponent();
        }
    }
    #endregion
}
