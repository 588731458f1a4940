/*
 * Five classes each manage one WPF window so callers can ask for it without creating duplicates.
 * CreateWindow builds or shows the window while WindowOpen is false; otherwise it calls ShowWindow
 * to restore, raise and focus the existing one, and the Closed handler clears the flag. Settings
 * and MeasurementOptions get a new window and view model on each fresh open. Error, Production and
 * ModbusPacket reuse a window built by AttachViewModel, which must run before CreateWindow, and
 * handle Closing to hide the window or to mark ViewDestroyed.
 */
namespace Manager.Operations
{
    using System;
    using System.ComponentModel;
    using Manager.Views;
    using Manager.ViewModels;

    class WindowSettings : IWindowService
    {
        public bool WindowOpen = false;
        private Settings settings;
        public void CreateWindow()
        {
            if (WindowOpen == false)
            {
                // A new window and SettingsViewModel are made on each fresh open, so nothing from
                // a previously closed Settings window is carried over.
                settings = new Settings();
                settings.DataContext = new SettingsViewModel();
                settings.Closed += new EventHandler(CloseWindow);
                settings.Show();
                WindowOpen = true;
            }
            else
            {
                ShowWindow();
            }
        }

        /// <summary>
        /// Only valid after a first CreateWindow; before that, settings is null and this throws.
        /// </summary>
        public void ShowWindow()
        {
            if (settings.IsVisible == false)
            {
                settings.Show();
            }
            if (settings.WindowState == System.Windows.WindowState.Minimized)
            {
                settings.WindowState = System.Windows.WindowState.Normal;
            }
            settings.Activate();
            // Setting Topmost true then false brings the window in front of other windows without
            // leaving it pinned above them.
            settings.Topmost = true;
            settings.Topmost = false;
            settings.Focus();
        }

        /// <summary>
        /// Clears only the flag; the old window reference stays until the next CreateWindow
        /// replaces it.
        /// </summary>
        public void CloseWindow(object? sender, EventArgs e)
        {
            this.WindowOpen = false;
        }
    }

    class WindowMeasurementOptions : IWindowService
    {
        public bool WindowOpen = false;
        private MeasurementOptions? measurementOptions;
        public void CreateWindow()
        {
            if (WindowOpen == false)
            {
                // As with Settings, each fresh open builds a new window and
                // MeasurementOptionsViewModel.
                measurementOptions = new MeasurementOptions();
                measurementOptions.DataContext = new MeasurementOptionsViewModel();
                measurementOptions.Closed += new EventHandler(CloseWindow);
                measurementOptions.Show();
                WindowOpen = true;
            }
            else
            {
                ShowWindow();
            }
        }

        public void ShowWindow()
        {
            if (measurementOptions!.IsVisible == false)
            {
                measurementOptions.Show();
            }
            if (measurementOptions.WindowState == System.Windows.WindowState.Minimized)
            {
                measurementOptions.WindowState = System.Windows.WindowState.Normal;
            }
            measurementOptions.Activate();
            measurementOptions.Topmost = true;
            measurementOptions.Topmost = false;
            measurementOptions.Focus();
        }

        public void CloseWindow(object? sender, EventArgs e)
        {
            this.WindowOpen = false;
        }
    }

    class WindowError: IWindowService
    {
        public bool WindowOpen = false;
        public bool ViewDestroyed = false;
        private Error? error;

        /// <summary>
        /// Must run before CreateWindow, which dereferences error; each call replaces the window
        /// with a new one bound to vm.
        /// </summary>
        public void AttachViewModel(ErrorViewModel vm)
        {
            error = new Error();
            error.DataContext = vm;
        }
        public void CreateWindow()
        {
        
            if (WindowOpen == false)
            {
                // Removing and then adding each handler leaves exactly one subscription, because
                // CreateWindow can run again on the same hidden window; removing a handler that
                // was never added does nothing.
                error!.Closing -= new CancelEventHandler(HideWindow);
                error!.Closed -= new EventHandler(CloseWindow);
                error!.Closing += new CancelEventHandler(HideWindow);
                error!.Closed += new EventHandler(CloseWindow);
                error.Show();
                WindowOpen = true;
                ViewDestroyed = false;
            }
            else
            {
                ShowWindow();
            }
        }

        public void ShowWindow()
        {
            if (error!.IsVisible == false)
            {
                error.Show();
            }
            if (error.WindowState == System.Windows.WindowState.Minimized)
            {
                error.WindowState = System.Windows.WindowState.Normal;
            }
            error.Activate();
            error.Topmost = true;
            error.Topmost = false;
            error.Focus();
        }

        /// <summary>
        /// While the log has entries, the close is cancelled and the window hidden, so a later
        /// CreateWindow shows the same window with its entries. With an empty log the close goes
        /// ahead, and the view model's Visibility is set to "Hidden". WindowOpen is cleared in both
        /// cases.
        /// </summary>
        public void HideWindow(object? sender, CancelEventArgs e)
        {

            WindowOpen = false;
            ErrorViewModel vm = (ErrorViewModel) error!.DataContext;
            if(vm.ErrorLogs.Count > 0)
            {
                e.Cancel = true; // this happens when user closes window
                error.Hide();
            } else
            {
                ViewDestroyed = true; // wipe log and close
                vm.Visibility = "Hidden";
            } 
        }

        public void CloseWindow(object? sender, EventArgs e)
        {
            this.WindowOpen = false;
        }
    }

    class WindowProduction : IWindowService
    {
        public bool WindowOpen = false;
        public bool ViewDestroyed = false;
        private Production? production;
        public void AttachViewModel(ProductionViewModel vm)
        {
            // A new Production window bound to vm; after a real close it must be rebuilt here,
            // since a closed WPF window cannot be shown again.
            production = new Production();
            production.DataContext = vm;
        }
        public void CreateWindow()
        {

            if (WindowOpen == false)
            {
                production!.Closing += new CancelEventHandler(HideWindow);
                production!.Closed += new EventHandler(CloseWindow);
                production.Show();
                WindowOpen = true;
                ViewDestroyed = false;
            }
            else
            {
                ShowWindow();
            }
        }

        public void ShowWindow()
        {
            if (production!.IsVisible == false)
            {
                production.Show();
            }
            if (production.WindowState == System.Windows.WindowState.Minimized)
            {
                production.WindowState = System.Windows.WindowState.Normal;
            }
            production.Activate();
            production.Topmost = true;
            production.Topmost = false;
            production.Focus();
        }

        /// <summary>
        /// The close is not cancelled, so the window is destroyed, and ViewDestroyed records that.
        /// </summary>
        public void HideWindow(object? sender, CancelEventArgs e)
        {
            WindowOpen = false;
            ViewDestroyed = true; // only one button, nothing to worry about closing prematurely
        }

        public void CloseWindow(object? sender, EventArgs e)
        {
            this.WindowOpen = false;
        }
    }

    class WindowModbusPacket : IWindowService
    {
        public bool WindowOpen = false;
        private Views.ModbusPacket? modbus_packet;
        public bool ViewDestroyed = false;

        /// <summary>
        /// Must run before CreateWindow, which dereferences modbus_packet.
        /// </summary>
        public void AttachViewModel(ModbusPacketViewModel vm)
        {
            modbus_packet = new Views.ModbusPacket();
            modbus_packet.DataContext = vm;
        }
        public void CreateWindow()
        {

            if (WindowOpen == false)
            {
                // Same remove-then-add step as in WindowError, keeping one handler each when a
                // hidden window is shown again.
                modbus_packet!.Closing -= new CancelEventHandler(HideWindow);
                modbus_packet!.Closed -= new EventHandler(CloseWindow);
                modbus_packet!.Closing += new CancelEventHandler(HideWindow);
                modbus_packet!.Closed += new EventHandler(CloseWindow);

                modbus_packet.Show();
                WindowOpen = true;
                ViewDestroyed = false;
            }
            else
            {
                ShowWindow();
            }
        }

        public void ShowWindow()
        {
            if (modbus_packet!.IsVisible == false)
            {
                modbus_packet.Show();
            }
            if (modbus_packet.WindowState == System.Windows.WindowState.Minimized)
            {
                modbus_packet.WindowState = System.Windows.WindowState.Normal;
            }
            modbus_packet.Activate();
            modbus_packet.Topmost = true;
            modbus_packet.Topmost = false;
            modbus_packet.Focus();
        }

        /// <summary>
        /// Every user close becomes a hide, so the same window and view model survive and
        /// CreateWindow can show them again; ViewDestroyed is never set to true in this class.
        /// </summary>
        public void HideWindow(object? sender, CancelEventArgs e)
        {
            WindowOpen = false;
            e.Cancel = true; // this happens when user closes window
            modbus_packet!.Hide();
        }

        public void CloseWindow(object? sender, EventArgs e)
        {
            this.WindowOpen = false;
        }
    }
}
