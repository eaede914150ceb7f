// Stand-in for BepInEx's ConfigEntry: a bound setting whose Value is clamped to its acceptable values, saved to
// its file when changed, and announced through SettingChanged.
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        internal static string Serialize(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        internal void SetSerializedValue(string text)
        {
            // A value that does not parse is dropped silently and the default stays; BepInEx also
            // keeps the default but logs a warning.
            try
            {
                BoxedValue = SettingType == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
                    : SettingType == typeof(string) ? text
                    : Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException or ArgumentException or OverflowException)
            {
                // An unreadable value keeps the default.
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue, description) => _value = Clamp(defaultValue);

        public override Type SettingType => typeof(T);

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (Equals(_value, value))
                    return;
                _value = value;
                // Each change rewrites the file; this stub has no SaveOnConfigSet switch to turn
                // that off, as BepInEx has.
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private T Clamp(T value) => Description.AcceptableValues is { } acceptable ? (T)acceptable.Clamp(value) : value;
    }
}
