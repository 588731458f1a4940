/*
 * Window code-behind; constructing it loads the layout declared in XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace Manager.Views {
	#region CODEBEHIND
	public partial class Settings : Window {
		public Settings () {
			InitializeComponent();
		}
	}
    #endregion
}
