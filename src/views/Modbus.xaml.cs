/*
 * User control code-behind whose constructor builds the element tree from its XAML and does
 * nothing else.
 */
using CommunityToolkit.Mvvm.Messaging;
using System.Windows.Controls;

namespace Manager.Views {
    #region CODEBEHIND
    public partial class Modbus : UserControl {
        public Modbus() {
            InitializeComponent();
        }
    }
    #endregion
}
