/*
 * Holds the MultiBootloader's user-scoped settings in an ApplicationSettingsBase store. Each
 * property reads and writes the base indexer under its own name through nameof, so renaming a
 * property changes the stored key, and a value saved under the old name is no longer read.
 * Defaults are text in DefaultSettingValue attributes, converted to the property's type when no
 * stored value exists.
 */
using System.Configuration;

namespace QualaRix.Properties
{
    /// <summary>
    /// User settings of the MultiBootloader, restored at start and saved on close.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the single shared instance so that it can be used from several
        /// threads; callers go through Default rather than creating their own instances.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool UpdateRequired { get => (bool)this[nameof(UpdateRequired)]; set => this[nameof(UpdateRequired)] = value; }

        [UserScopedSetting, DefaultSettingValue("Cobalt")]
        public string Accent { get => (string)this[nameof(Accent)]; set => this[nameof(Accent)] = value; }

        [UserScopedSetting, DefaultSettingValue("Dark")]
        public string Theme { get => (string)this[nameof(Theme)]; set => this[nameof(Theme)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string SerialPort { get => (string)this[nameof(SerialPort)]; set => this[nameof(SerialPort)] = value; }

        /// <summary>
        /// Index settings are plain ints starting at 0; nothing here checks them against the length
        /// of whatever list they select.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public int TargetIndex { get => (int)this[nameof(TargetIndex)]; set => this[nameof(TargetIndex)] = value; }

        /// <summary>
        /// Defaults to the loopback address until the user stores another one.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("127.0.0.1")]
        public string Ip { get => (string)this[nameof(Ip)]; set => this[nameof(Ip)] = value; }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int ControllerIndex { get => (int)this[nameof(ControllerIndex)]; set => this[nameof(ControllerIndex)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool EraseFlash { get => (bool)this[nameof(EraseFlash)]; set => this[nameof(EraseFlash)] = value; }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int TargetConfigurationIndex { get => (int)this[nameof(TargetConfigurationIndex)]; set => this[nameof(TargetConfigurationIndex)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string CommandLineTool { get => (string)this[nameof(CommandLineTool)]; set => this[nameof(CommandLineTool)] = value; }
    }
}
