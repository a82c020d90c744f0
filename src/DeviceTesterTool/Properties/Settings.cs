/*
 * Typed user settings for the tester. Each property reads and writes the base class's indexer
 * under a key that must equal the property's name, because the base class looks the setting up by
 * that name. A value that was never stored falls back to the string in its DefaultSettingValue,
 * converted to the property's type, so OfflineMode starts false and every offset starts at 0.
 */
using System.Configuration;

namespace DeviceTesterTool.Properties
{
    /// <summary>
    /// User settings, read from the userSettings section of DeviceTesterTool.exe.config.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the one shared instance so that threads take turns reading and
        /// writing it; changed values stay in memory until Save is called.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool OfflineMode { get => (bool)this["OfflineMode"]; set => this["OfflineMode"] = value; }

        [UserScopedSetting, DefaultSettingValue("ZebraSmall")]
        public string Printer1 { get => (string)this["Printer1"]; set => this["Printer1"] = value; }

        [UserScopedSetting, DefaultSettingValue("ZebraBig")]
        public string Printer2 { get => (string)this["Printer2"]; set => this["Printer2"] = value; }

        [UserScopedSetting, DefaultSettingValue("0")]
        public decimal XOffset { get => (decimal)this["XOffset"]; set => this["XOffset"] = value; }

        [UserScopedSetting, DefaultSettingValue("0")]
        public decimal YOffset { get => (decimal)this["YOffset"]; set => this["YOffset"] = value; }

        [UserScopedSetting, DefaultSettingValue("0")]
        public decimal YOffsetModul { get => (decimal)this["YOffsetModul"]; set => this["YOffsetModul"] = value; }

        [UserScopedSetting, DefaultSettingValue("0")]
        public decimal YOffsetBox { get => (decimal)this["YOffsetBox"]; set => this["YOffsetBox"] = value; }

        [UserScopedSetting, DefaultSettingValue("http://localhost:5080/")]
        public string ServiceUrl { get => (string)this["ServiceUrl"]; set => this["ServiceUrl"] = value; }
    }
}
