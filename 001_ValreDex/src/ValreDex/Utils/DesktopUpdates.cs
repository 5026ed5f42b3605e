using System;

namespace ValreDex.Utils
{
    internal static class DesktopUpdates
    {
        /// <summary>
        /// Four-part version of ValreDex.exe itself, read from this assembly so that the LED
        /// launcher (the entry assembly in --led-setup mode) does not change it.
        /// </summary>
        internal static Version CurrentVersion => typeof(DesktopUpdates).Assembly.GetName().Version;
    }
}
