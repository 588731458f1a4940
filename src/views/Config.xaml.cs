/*
 * Code-behind for the Config user control, which only loads its XAML.
 */
using System.Windows.Controls;

namespace Manager.Views {
    #region CODEBEHIND
    public partial class Config : UserControl {
        public Config() {
            InitializeComponent();
        }
    }
    #endregion
}
