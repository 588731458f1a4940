/*
 * Window code-behind whose constructor only instantiates the layout declared in its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace Manager.Views {
    #region CODEBEHIND
    public partial class ModbusPacket : Window {
        public ModbusPacket() {
            InitializeComponent();
        }
    }
    #endregion
}
