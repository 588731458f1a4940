/*
 * Code-behind for a user control that only builds its XAML content.
 */
using System.Windows.Controls;

namespace Manager.Views {
    #region CODEBEHIND
    public partial class Home : UserControl {
        public Home() {
            InitializeComponent();
        }
    }
    #endregion
}
