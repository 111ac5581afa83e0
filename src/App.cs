/*
 * Application class that exposes the assembly version and, at startup, turns unhandled UI-thread
 * exceptions into an error message box instead of a crash.
 */
using System;
using System.Windows;

namespace LanteTix
{
    public partial class App : Application
    {
        public static readonly Version VersionObj =
            System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

        public static string Version =>
            $"{VersionObj.Major}.{VersionObj.Minor}.{VersionObj.Build}";

        protected override void OnStartup(StartupEventArgs e)
        {
            DispatcherUnhandledException += (s, a) =>
            {
                MessageBox.Show(a.Exception.Message, "LANVATIA Launcher",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                // Marking the exception handled keeps the application running after the box
                // closes.
                a.Handled = true;
            };
            base.OnStartup(e);
        }
    }
}
