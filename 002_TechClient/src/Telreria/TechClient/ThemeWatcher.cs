/*
 * Reports whether Windows apps are set to light or dark, and calls MainWindow.UpdateTheme when
 * that registry value changes. The constructor starts a WMI watcher on the current user's hive
 * under HKEY_USERS. Its events arrive off the UI thread and are marshalled through the main
 * window's dispatcher.
 */
using System;
using System.Management;
using System.Security.Principal;
using Microsoft.Win32;

namespace Telreria.TechClient
{
    class ThemeWatcher
    {
        private MainWindow MainWindow;

        public enum WindowsTheme
        {
            Light,
            Dark
        }

        private const string RegistryKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        private const string RegistryValueName = "AppsUseLightTheme";

        public ThemeWatcher(MainWindow MainWindowIn)
        {
            MainWindow = MainWindowIn;
            WatchTheme();
        }

        public void WatchTheme()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            // WQL string literals need doubled backslashes, hence the Replace. The key is
            // addressed through the user's SID because the event query goes through HKEY_USERS.
            string query = $@"SELECT * FROM RegistryValueChangeEvent WHERE Hive = 'HKEY_USERS' AND KeyPath = '{$@"{identity.User?.Value}\\{RegistryKeyPath.Replace(@"\", @"\\")}"}' AND ValueName = '{RegistryValueName}'";

            try
            {
                ManagementEventWatcher watcher = new ManagementEventWatcher(query);
                watcher.EventArrived += (sender, args) =>
                {
                    MainWindow.Dispatcher.Invoke(() =>
                    {
                        MainWindow.UpdateTheme();
                    });
                };
                // If building or starting the watcher throws, the exception is swallowed and theme
                // changes go unnoticed.
                watcher.Start();
            }
            catch (Exception )
            {
            }
        }

        public WindowsTheme GetWindowsTheme()
        {
            using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath))
            {
                object? value = key?.GetValue(RegistryValueName);
                // A missing key or value gives Light, a positive value gives Light, and zero gives
                // Dark.
                return (value == null) ? WindowsTheme.Light
                  : (((int)value) > 0) ? WindowsTheme.Light : WindowsTheme.Dark;
            }
        }
    }
}
