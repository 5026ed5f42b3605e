/*
 * Holds six per-user text values, all empty by default: the lane camera's address, port, user name
 * and password, and an RFID reader's address and port. This class is separate from
 * Properties.Settings, so its rfid_ipaddress and rfid_port are kept apart from the values of the
 * same name there, and writing one does not change the other.
 */
using System.Configuration;

namespace ValreDex
{
    /// <summary>User settings of the lane camera and the legacy single RFID reader.</summary>
    internal sealed partial class Settings1 : ApplicationSettingsBase
    {
        /// <summary>
        /// Default returns this one synchronized instance, so every caller shares its values.
        /// </summary>
        private static readonly Settings1 defaultInstance = (Settings1)Synchronized(new Settings1());

        public static Settings1 Default => defaultInstance;

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string camera_ipaddress
        {
            get => (string)this["camera_ipaddress"];
            set => this["camera_ipaddress"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string camera_port
        {
            // The port is stored as a string, so callers must parse it and handle the empty
            // default.
            get => (string)this["camera_port"];
            set => this["camera_port"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string camera_username
        {
            get => (string)this["camera_username"];
            set => this["camera_username"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string camera_password
        {
            get => (string)this["camera_password"];
            set => this["camera_password"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string rfid_ipaddress
        {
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
    }
}
