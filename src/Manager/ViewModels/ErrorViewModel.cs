/*
 * Collects error messages published by other view models into a list bound to the error window,
 * and sets a Visibility string so the way to the log shows while lines remain. LogError may be
 * called on any publisher's thread, so it hands its work to the UI dispatcher. A message with
 * PopUp set to True also opens the window, reattaching this view model when the previous window
 * was closed.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Manager.Models;
using Manager.Operations;

namespace Manager.ViewModels
{
    /// <summary>
    /// Error log: every "LogError" message becomes a line; one marked "PopUp" opens the window.
    /// </summary>
    class ErrorViewModel : ViewModelBase
    {
        #region Variables

        private string _visibility = "Hidden";
        private WindowError _window_error;

        #endregion

        #region Properties

        public ObservableCollection<ErrorLog> ErrorLogs { get; } = new ObservableCollection<ErrorLog>();

        /// <summary>
        /// Shows the way to the error log while lines remain.
        /// </summary>
        public string Visibility
        {
            get => _visibility;
            set
            {
                _visibility = value;
                NotifyPropertyChanged("Visibility");
            }
        }

        public ICommand Button_OpenErrorLog { get; set; }
        public ICommand Button_ClearLog { get; set; }

        #endregion

        #region Constructor

        public ErrorViewModel(WindowError a_window_error)
        {
            _window_error = a_window_error;
            // The window is attached before any log arrives, so it binds to this collection from
            // the start.
            _window_error.AttachViewModel(this);
            Button_OpenErrorLog = new RelayCommand(OpenErrorLog);
            Button_ClearLog = new RelayCommand(ClearLog);
            Mediator.Subscribe("LogError", LogError);
        }

        #endregion

        #region Methods

        public void LogError(object a_dictionary)
        {
            Dictionary<string, string> _log = (Dictionary<string, string>)a_dictionary;

            // Publishers may be on a background thread; Invoke runs the change on the UI thread
            // and blocks the publisher until it is done.
            Application.Current.Dispatcher.Invoke(() =>
            {
                ErrorLogs.Add(new ErrorLog() { Colour = "red", Source = _log["Source"], Object = _log["Object"], Error = _log["Error"] });
                Visibility = "Visible";
                // Only the exact string True opens the window.
                if (_log.ContainsKey("PopUp") && _log["PopUp"] == "True")
                {
                    OpenErrorLog();
                }
            });
        }

        private void OpenErrorLog()
        {
            if (_window_error.ViewDestroyed)
            {
                _window_error.AttachViewModel(this);
            }
            _window_error.CreateWindow();
        }

        private void ClearLog()
        {
            ErrorLogs.Clear();
            Visibility = "Hidden";
        }

        #endregion
    }
}
