/*
 * Watches the signed-in user's app light/dark registry setting and asks the main window to refresh
 * its theme whenever that value changes. GetWindowsTheme reads the same value directly. The
 * constructor starts watching at once, so creating the object is all a caller has to do. WMI
 * raises change events on its own thread, so each event is passed to the window's dispatcher
 * before UpdateTheme runs.
 */
using Telreria.TechClient;
using System;
using System.Globalization;
using System.Management;
using System.Security.Principal;
using Microsoft.Win32;

namespace TechClient
{
    internal class ThemeWatcher
    {
        private MainWindow MainWindow;

        private const string RegistryKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        private const string RegistryValueName = "AppsUseLightTheme";

        public ThemeWatcher(MainWindow MainWindow)
        {
            this.MainWindow = MainWindow;
            WatchTheme();
        }

        public void WatchTheme()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();

            // WMI registry events cannot watch HKEY_CURRENT_USER, so the query targets HKEY_USERS
            // and puts the user's SID first in the key path. Backslashes are doubled because WQL
            // string literals treat a backslash as an escape.
            string query = string.Format(
                CultureInfo.InvariantCulture,
                @"SELECT * FROM RegistryValueChangeEvent WHERE Hive = 'HKEY_USERS' AND KeyPath = '{0}\\{1}' AND ValueName = '{2}'",
                identity.User.Value,
                RegistryKeyPath.Replace(@"\", @"\\"),
                RegistryValueName);

            // Any failure to build or start the watcher is swallowed. The application then keeps
            // its current theme and does not follow later changes.
            try
            {
                ManagementEventWatcher watcher = new ManagementEventWatcher(query);
                watcher.EventArrived += (_, args) =>
                {
                    MainWindow.Dispatcher.Invoke(() =>
                    {
                        MainWindow.UpdateTheme();
                    });
                };

                // Start listening for events
                watcher.Start();
            }
            catch (Exception)
            {
            }
        }

        public WindowsTheme GetWindowsTheme()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath))
            {
                object registryValueObject = key?.GetValue(RegistryValueName);
                // A missing key or value counts as Light.
                if (registryValueObject == null)
                {
                    return WindowsTheme.Light;
                }

                // Assumes the value is stored as a DWORD. A value of 0 means dark and any positive
                // value means light.
                int registryValue = (int)registryValueObject;

                return registryValue > 0 ? WindowsTheme.Light : WindowsTheme.Dark;
            }
        }
        public enum WindowsTheme
        {
            Light,
            Dark
        }
    }
}
