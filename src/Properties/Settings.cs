/*
 * Declares the user-scoped settings as typed properties over the ApplicationSettingsBase store,
 * each with a default that is used until the user saves another value. The single Default instance
 * is shared by every view model that reads or saves them.
 */
using System.Configuration;

namespace Manager.Properties
{
    /// <summary>
    /// The user's settings, kept between runs: the comms defaults, the production database and the measurement options.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// The instance is created once and wrapped by Synchronized, so access from several threads
        /// is synchronized.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// The indexer returns object, so each getter casts it to the declared type.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string comPort { get => (string)this["comPort"]; set => this["comPort"] = value; }

        /// <summary>
        /// Default texts are converted to the property's type, so "19200" becomes an int and "True"
        /// a bool.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("19200")]
        public int baudRate { get => (int)this["baudRate"]; set => this["baudRate"] = value; }

        [UserScopedSetting, DefaultSettingValue("8")]
        public int databits { get => (int)this["databits"]; set => this["databits"] = value; }

        [UserScopedSetting, DefaultSettingValue("Even")]
        public string parity { get => (string)this["parity"]; set => this["parity"] = value; }

        [UserScopedSetting, DefaultSettingValue("1")]
        public int stopBits { get => (int)this["stopBits"]; set => this["stopBits"] = value; }

        [UserScopedSetting, DefaultSettingValue("1")]
        public int modbusAddress { get => (int)this["modbusAddress"]; set => this["modbusAddress"] = value; }

        [UserScopedSetting, DefaultSettingValue("3")]
        public int txAttempts { get => (int)this["txAttempts"]; set => this["txAttempts"] = value; }

        /// <summary>
        /// This path is relative to the program's folder, which Database.Load combines with it.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("Resources/ProductionDB.csv")]
        public string productionDB { get => (string)this["productionDB"]; set => this["productionDB"] = value; }

        [UserScopedSetting, DefaultSettingValue("mm/s")]
        public string velocityUnits { get => (string)this["velocityUnits"]; set => this["velocityUnits"] = value; }

        [UserScopedSetting, DefaultSettingValue("Celsius")]
        public string temperatureUnits { get => (string)this["temperatureUnits"]; set => this["temperatureUnits"] = value; }

        /// <summary>
        /// Each visibility flag is read by MeasurementOptionsViewModel and written back by its
        /// Save.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool velocityVisible { get => (bool)this["velocityVisible"]; set => this["velocityVisible"] = value; }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool qualityVisible { get => (bool)this["qualityVisible"]; set => this["qualityVisible"] = value; }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool temperatureVisible { get => (bool)this["temperatureVisible"]; set => this["temperatureVisible"] = value; }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool voltageVisible { get => (bool)this["voltageVisible"]; set => this["voltageVisible"] = value; }
    }
}
