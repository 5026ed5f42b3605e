/*
 * Declares five per-user values: the reader's address and port as text, and three on/off flags
 * that default to false. Every property reads and writes through the base class indexer, so
 * changes stay in memory until Save is called on Default.
 */
using System.Configuration;

namespace ValreDex.Properties
{
    /// <summary>User settings of the reader and slip options (kept in the per-user user.config).</summary>
    internal sealed partial class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the single instance so that Default can be used from several threads.
        /// </summary>
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default => defaultInstance;

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string rfid_ipaddress
        {
            // The indexer key must equal the property name, or the lookup fails at run time.
            get => (string)this["rfid_ipaddress"];
            set => this["rfid_ipaddress"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string rfid_port
        {
            get => (string)this["rfid_port"];
            set => this["rfid_port"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool auto_inout
        {
            get => (bool)this["auto_inout"];
            set => this["auto_inout"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool auto_close
        {
            get => (bool)this["auto_close"];
            set => this["auto_close"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool date_separate
        {
            get => (bool)this["date_separate"];
            set => this["date_separate"] = value;
        }
    }
}
