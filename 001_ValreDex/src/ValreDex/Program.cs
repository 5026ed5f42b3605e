using System;
using System.Windows.Forms;
using DrabeVio;
using ValreDex.Hardware;
using ValreDex.Utils;

namespace ValreDex
{
    internal static class Program
    {
        /// <summary>
        /// Takes string[] because TrafficLedLauncher.exe invokes this entry point in-process with
        /// "--led-setup". The RFID worker, probe and firewall modes are started by the program
        /// itself and show no window.
        /// </summary>
        [STAThread]
        internal static void Main(string[] args)
        {
            SettingsCompatibility.Initialize();
            string mode = args.Length > 0 ? args[0] : "";
            switch (mode)
            {
                case "--rfid-worker":
                    RfidWorker.Run(args);
                    return;
                case "--rfid-probe":
                    RfidSetup.ProbeWorker(args);
                    return;
                case "--hardware-firewall":
                    HubNetwork.InstallFirewall();
                    Environment.Exit(Environment.ExitCode);
                    return;
            }
            // Only the windowed modes touch WinForms: the worker modes above need no display.
            LightTheme.Install();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (mode == "--led-setup")
            {
                Application.Run(new TrafficLedSettings(true));
                return;
            }
            // Each pass signs in, then runs the main window; logging out comes back here for the
            // next staff member, closing the window ends the program.
            while (true)
            {
                using (var login = new Login())
                    if (login.ShowDialog() != DialogResult.OK) return;
                using (var main = new Dashboard())
                {
                    Application.Run(main);
                    if (!main.LoggedOut) return;
                }
            }
        }
    }
}
