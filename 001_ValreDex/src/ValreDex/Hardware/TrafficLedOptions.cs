using System;
using System.Collections.Generic;

namespace ValreDex.Hardware
{
    /// <summary>Saved LED board settings.</summary>
    internal class TrafficLedOptions
    {
        public bool Enabled { get; set; }
        public bool ScrollWelcome { get; set; }
        public string ParkingName { get; set; }
        public List<TrafficLedEndpoint> Displays { get; set; } = new List<TrafficLedEndpoint>();

        public void Validate() => throw new NotSupportedException("LED boards are not available yet.");
    }

    /// <summary>Reads and writes the LED board settings file.</summary>
    internal class TrafficLedStore
    {
        public static string DefaultPath => throw new NotSupportedException("LED boards are not available yet.");

        public TrafficLedStore(string path = null) { }

        public TrafficLedOptions Load() => throw new NotSupportedException("LED boards are not available yet.");
        public void Save(TrafficLedOptions options) => throw new NotSupportedException("LED boards are not available yet.");
    }

    /// <summary>Drives the LED message boards.</summary>
    internal static class TrafficLed
    {
        const string Pending = "LED boards are not available yet.";
        internal static void StartSaved(string parkingName) => throw new NotSupportedException(Pending);
        internal static void Stop() => throw new NotSupportedException(Pending);
        internal static string Status(TrafficLedEndpoint endpoint) => throw new NotSupportedException(Pending);
        internal static void Completed(string lane, string plate, string amount, string method, bool paid, bool pending) => throw new NotSupportedException(Pending);
        internal static void Apply(TrafficLedOptions options) => throw new NotSupportedException(Pending);
    }
}
