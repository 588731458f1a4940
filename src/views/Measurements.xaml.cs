/*
 * User control code-behind whose constructor loads the elements declared in its XAML markup.
 */
using System.Windows.Controls;

namespace Manager.Views {
    #region CODEBEHIND
    public partial class Measurements : UserControl {
        public Measurements() {
            InitializeComponent();
        }
    }
    #endregion
}
