/*
 * Keeps the CMM-IV GUI's user-scoped settings in an ApplicationSettingsBase store, with each
 * property keyed by its own name through nameof, so a rename loses the stored value. Several
 * numeric values, namely the two ports and the trigger level, are stored as strings. Code that
 * reads them has to parse them, and a stored text that is not a number only fails at that point.
 */
using System.Configuration;

namespace RENDANOR.CmmIV.GUI.Properties
{
    /// <summary>
    /// User settings of the CMM-IV GUI, restored at start and saved on close.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the single shared instance for use from several threads; all access
        /// goes through Default.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool SettingsUpdateRequired { get => (bool)this[nameof(SettingsUpdateRequired)]; set => this[nameof(SettingsUpdateRequired)] = value; }

        [UserScopedSetting, DefaultSettingValue("Cobalt")]
        public string Accent { get => (string)this[nameof(Accent)]; set => this[nameof(Accent)] = value; }

        [UserScopedSetting, DefaultSettingValue("Dark")]
        public string Theme { get => (string)this[nameof(Theme)]; set => this[nameof(Theme)] = value; }

        [UserScopedSetting, DefaultSettingValue("127.0.0.1")]
        public string IP { get => (string)this[nameof(IP)]; set => this[nameof(IP)] = value; }

        /// <summary>
        /// Stored as text; it must be parsed before use as a port number.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("55201")]
        public string Port { get => (string)this[nameof(Port)]; set => this[nameof(Port)] = value; }

        /// <summary>
        /// Defaults to 55200, one below Port. It is text, while CmmCommandsExtended.Connect takes
        /// the command port as an int, so it must be parsed before connecting.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("55200")]
        public string PortCommand { get => (string)this[nameof(PortCommand)]; set => this[nameof(PortCommand)] = value; }

        /// <summary>
        /// Kept as an int; the default 0 equals TriggerMode.NoTrigger when cast to that
        /// enumeration.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public int TriggerMode { get => (int)this[nameof(TriggerMode)]; set => this[nameof(TriggerMode)] = value; }

        /// <summary>
        /// The trigger level is text with a default of "0"; parsing it, including the choice of
        /// culture, is left to whoever reads the setting.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public string TriggerLevel { get => (string)this[nameof(TriggerLevel)]; set => this[nameof(TriggerLevel)] = value; }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int ExportDownSampleRateIndex { get => (int)this[nameof(ExportDownSampleRateIndex)]; set => this[nameof(ExportDownSampleRateIndex)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool ExportWriteLog { get => (bool)this[nameof(ExportWriteLog)]; set => this[nameof(ExportWriteLog)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool ExportAllChannels { get => (bool)this[nameof(ExportAllChannels)]; set => this[nameof(ExportAllChannels)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool ExportIgnoreTriggerEvent { get => (bool)this[nameof(ExportIgnoreTriggerEvent)]; set => this[nameof(ExportIgnoreTriggerEvent)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool LicenseShown { get => (bool)this[nameof(LicenseShown)]; set => this[nameof(LicenseShown)] = value; }

        /// <summary>
        /// A whole number of days held as an int; the default 0 is what a store that has never
        /// recorded an update returns.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public int EpochDaysLastUpdate { get => (int)this[nameof(EpochDaysLastUpdate)]; set => this[nameof(EpochDaysLastUpdate)] = value; }
    }
}
