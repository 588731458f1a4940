/*
 * Raises PropertyChanged for a named property; view models call it after changing state so bound
 * views refresh.
 */
using System.ComponentModel;

namespace Manager.ViewModels
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(string a_property_name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(a_property_name));
        }
    }
}
