/*
 * Loads ValreDex.exe from this program's folder and runs its entry point in-process with one setup
 * flag.
 */
using System;
using System.IO;
using System.Reflection;

internal class TrafficLedLauncher
{
    [STAThread]
    private static void Main()
    {
        Assembly assembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ValreDex.exe"));
        // The outer array holds the single string array that becomes the target Main's args.
        assembly.EntryPoint.Invoke(null, new object[] { new[] { "--led-setup" } });
    }
}
