/*
 * WPF user control code-behind whose constructor only builds its XAML-declared layout.
 */
using System.Windows.Controls;

namespace Manager.Views {
    #region CODEBEHIND
    public partial class FirmwareUpdate : UserControl {
        public FirmwareUpdate() {
            InitializeComponent();
        }
    }
    #endregion
}
