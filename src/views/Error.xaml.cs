/*
 * Code-behind for the Error window, which only loads its XAML.
 */
using System.Windows;

namespace Manager.Views {
    #region CODEBEHIND
    public partial class Error : Window {
        public Error() {
            InitializeComponent();
        }
    }
    #endregion
}
