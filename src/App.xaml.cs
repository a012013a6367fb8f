/*
 * Stores the startup arguments in static state and sets the silent-mode flag that the main window
 * checks when it is constructed.
 */
using System;
using System.Windows;
using Ionic.Zip;
using System.Windows.Threading;
using System.Windows.Controls;

namespace MWO_Setup
{
    public static class AppConfig
    {
        public static string[] args = new string[] {};
        public static bool hide = false;
    }
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            AppConfig.args = e.Args;
            foreach (string arg in AppConfig.args)
            {
                // Prefix match, so any argument starting with -s turns on silent mode.
                if (arg.StartsWith("-s"))
                {
                    AppConfig.hide = true;
                }
            }
        }
    }
}
