// Stand-in for BepInEx.Configuration: setting names, descriptions, value ranges, entries and the text converter.
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    // Section and key of a setting.
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        static readonly char[] InvalidChars = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };

        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section));
            Check(key, nameof(key));
            Section = section;
            Key = key;
        }

        static void Check(string value, string name)
        {
            if (value == null) throw new ArgumentNullException(name);
            if (value != value.Trim()) throw new ArgumentException("Cannot use whitespace characters at start or end of section and key names", name);
            if (value.IndexOfAny(InvalidChars) >= 0) throw new ArgumentException("Cannot use any of the following characters in section and key names: = \\n \\t \\ \" ' [ ]", name);
        }

        public bool Equals(ConfigDefinition other) =>
            other != null && string.Equals(Section, other.Section) && string.Equals(Key, other.Key);
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section.GetHashCode() * 397) ^ Key.GetHashCode();
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => Equals(a, b);
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !Equals(a, b);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }

        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }

        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    // An inclusive range; values outside are clamped to its ends.
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + Convert.ToString(MinValue, CultureInfo.InvariantCulture) +
            " to " + Convert.ToString(MaxValue, CultureInfo.InvariantCulture);
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? new ConfigDescription("");
            if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("configDescription.AcceptableValues is for a different type than the type of this setting");
            DefaultValue = defaultValue;
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        // A value that cannot be parsed is logged and ignored.
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e)
            {
                Logging.Logger.Log(Logging.LogLevel.Warning,
                    $"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        protected T ClampValue<T>(T value) =>
            Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(this);

        // The comment lines written above the value in the file.
        public void WriteDescription(StreamWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            // Unlike BepInEx, which for a [Flags] enum also writes a line saying that several
            // values can be set at once separated by commas, this stub writes only the list of
            // names.
            if (Description.AcceptableValues != null)
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T typedValue;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            typedValue = ClampValue(defaultValue);
        }

        // Setting a new value clamps it, raises SettingChanged and saves the file (SaveOnConfigSet).
        public T Value
        {
            get => typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(typedValue, value)) return;
                typedValue = value;
                OnSettingChanged(this);
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    // Converts setting values to and from the text stored in the file.
    public static class TomlTypeConverter
    {
        /// <summary>
        /// Only string, bool, float, int and enum settings convert in this stub, while BepInEx also
        /// has converters for the other built-in numeric types such as double, long and byte. A
        /// setting of any other type therefore throws here when it is serialized, and a stored
        /// value for it is logged and ignored when read.
        /// </summary>
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return Escape((string)value);
            if (valueType == typeof(bool)) return ((bool)value).ToString().ToLowerInvariant();
            if (valueType == typeof(float)) return ((float)value).ToString(NumberFormatInfo.InvariantInfo);
            if (valueType == typeof(int)) return ((int)value).ToString(NumberFormatInfo.InvariantInfo);
            if (valueType.IsEnum) return value.ToString();
            throw new InvalidOperationException($"Cannot convert from type {valueType}");
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType == typeof(float)) return float.Parse(value, NumberFormatInfo.InvariantInfo);
            if (valueType == typeof(int)) return int.Parse(value, NumberFormatInfo.InvariantInfo);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            throw new InvalidOperationException($"Cannot convert to type {valueType.Name}");
        }

        /// <summary>
        /// BepInEx also escapes \0, \a, \b, \v and \f. This stub leaves those characters raw when
        /// writing and keeps such escape sequences as typed when reading.
        /// </summary>
        static readonly (char raw, char escaped)[] Escapes =
        {
            ('\\', '\\'), ('\n', 'n'), ('\r', 'r'), ('\t', 't'), ('"', '"'), ('\'', '\''),
        };

        static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var sb = new StringBuilder(s.Length);
            foreach (var c in s)
            {
                int i = Array.FindIndex(Escapes, e => e.raw == c);
                if (i >= 0) sb.Append('\\').Append(Escapes[i].escaped);
                else sb.Append(c);
            }
            return sb.ToString();
        }

        static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int n = 0; n < s.Length; n++)
            {
                int i = s[n] == '\\' && n + 1 < s.Length ? Array.FindIndex(Escapes, e => e.escaped == s[n + 1]) : -1;
                if (i >= 0) { sb.Append(Escapes[i].raw); n++; }
                else sb.Append(s[n]);
            }
            return sb.ToString();
        }
    }
}
