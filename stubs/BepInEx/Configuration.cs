// Stand-in for the mod loader (BepInEx): the <GUID>.cfg config file with typed entries, value clamping,
// change events, Save and Reload. Numbers use the invariant culture, enums their names.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration {
    public class ConfigFile {
        internal readonly object Gate = new object();
        private readonly BepInPlugin owner;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private Dictionary<(string, string), string> fileValues;

        /// <summary>
        /// The constructor here is internal, reads the file once and never writes it. BepInEx's
        /// ConfigFile has a public constructor with a saveOnInit argument that can write the file
        /// at once.
        /// </summary>
        internal ConfigFile(string path, BepInPlugin owner) {
            ConfigFilePath = path;
            this.owner = owner;
            lock (Gate) {
                fileValues = ReadFile();
            }
        }

        public string ConfigFilePath { get; }

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) {
            lock (Gate) {
                ConfigEntryBase existing = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
                if (existing != null) {
                    return existing as ConfigEntry<T>
                        ?? throw new ArgumentException("[" + section + "] " + key + " is already bound as " + existing.SettingType.Name + ".");
                }
                ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
                if (fileValues.TryGetValue((section, key), out string text)) {
                    entry.SetText(text);
                }
                entries.Add(entry);
                Save();
                return entry;
            }
        }

        // Writes every bound entry; values not bound (yet) are not kept.
        public void Save() {
            lock (Gate) {
                StringBuilder text = new StringBuilder();
                if (owner != null) {
                    text.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                    text.AppendLine("## Plugin GUID: " + owner.GUID);
                    text.AppendLine();
                }
                foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal)) {
                    text.AppendLine("[" + section.Key + "]");
                    text.AppendLine();
                    foreach (ConfigEntryBase entry in section) {
                        string description = entry.Description.Description;
                        if (!string.IsNullOrEmpty(description)) {
                            text.AppendLine("## " + description.Replace("\r", "").Replace("\n", "\n## "));
                        }
                        text.AppendLine("# Setting type: " + entry.SettingType.Name);
                        text.AppendLine("# Default value: " + ToText(entry.DefaultValue));
                        if (entry.Description.AcceptableValues != null) {
                            text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                        } else if (entry.SettingType.IsEnum) {
                            text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
                        }
                        text.AppendLine(entry.Key + " = " + ToText(entry.BoxedValue));
                        text.AppendLine();
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        // Re-reads the file and sets each bound entry found in it; missing keys keep their value.
        public void Reload() {
            List<ConfigEntryBase> changed = new List<ConfigEntryBase>();
            lock (Gate) {
                fileValues = ReadFile();
                foreach (ConfigEntryBase entry in entries) {
                    if (fileValues.TryGetValue((entry.Section, entry.Key), out string text) && entry.SetText(text)) {
                        changed.Add(entry);
                    }
                }
            }
            foreach (ConfigEntryBase entry in changed) {
                OnSettingChanged(entry, false);
            }
        }

        internal void OnSettingChanged(ConfigEntryBase entry, bool save) {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (save) {
                Save();
            }
        }

        private Dictionary<(string, string), string> ReadFile() {
            Dictionary<(string, string), string> values = new Dictionary<(string, string), string>();
            if (!File.Exists(ConfigFilePath)) {
                return values;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath)) {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]")) {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals > 0) {
                    values[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
            return values;
        }

        internal static string ToText(object value) {
            switch (value) {
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                case IFormattable formattable: return formattable.ToString(null, CultureInfo.InvariantCulture);
                default: return value?.ToString() ?? "";
            }
        }

        internal static object Parse(string text, Type type) {
            if (type.IsEnum) {
                return Enum.Parse(type, text, true);
            }
            if (type == typeof(bool)) {
                return bool.Parse(text);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public abstract class ConfigEntryBase {
        internal ConfigEntryBase(ConfigFile file, string section, string key, Type settingType, object defaultValue, ConfigDescription description) {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        /// <summary>
        /// All of these members are internal in this stub. BepInEx makes SettingType, DefaultValue,
        /// Description and BoxedValue public, with a setter on BoxedValue, and gives the section
        /// and key through a public Definition.
        /// </summary>
        internal ConfigFile ConfigFile { get; }
        internal string Section { get; }
        internal string Key { get; }
        internal Type SettingType { get; }
        internal object DefaultValue { get; }
        internal ConfigDescription Description { get; }
        internal abstract object BoxedValue { get; }

        // Parses, clamps and stores a value read from the file (caller holds the file's lock); true if it changed.
        internal abstract bool SetText(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description) {
            value = Clamp(defaultValue);
        }

        // Setting clamps, and only a real change raises the event and saves (as SaveOnConfigSet = true).
        public T Value {
            get {
                lock (ConfigFile.Gate) {
                    return value;
                }
            }
            set {
                T clamped = Clamp(value);
                lock (ConfigFile.Gate) {
                    if (EqualityComparer<T>.Default.Equals(clamped, this.value)) {
                        return;
                    }
                    this.value = clamped;
                }
                ConfigFile.OnSettingChanged(this, true);
            }
        }

        internal override object BoxedValue => Value;

        internal override bool SetText(string text) {
            T parsed;
            try {
                parsed = Clamp((T)ConfigFile.Parse(text, typeof(T)));
            } catch (Exception exception) when (exception is FormatException || exception is ArgumentException || exception is OverflowException) {
                // Text that cannot be parsed is dropped here without any message. BepInEx logs a
                // warning saying that the value will be ignored.
                return false;
            }
            if (EqualityComparer<T>.Default.Equals(parsed, value)) {
                return false;
            }
            value = parsed;
            return true;
        }

        private T Clamp(T candidate) =>
            Description.AcceptableValues == null ? candidate : (T)Description.AcceptableValues.Clamp(candidate);
    }

    public class ConfigDescription {
        /// <summary>
        /// The tags argument is ignored and this stub has no Tags property, unlike BepInEx's
        /// ConfigDescription, which keeps them.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) {
            // A null description becomes an empty string here. BepInEx throws
            // ArgumentNullException instead.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        internal string Description { get; }
        internal AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase {
        internal abstract object Clamp(object value);

        internal abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable {
        private readonly T min;
        private readonly T max;

        public AcceptableValueRange(T minValue, T maxValue) {
            if (minValue.CompareTo(maxValue) > 0) {
                throw new ArgumentException("minValue must not be greater than maxValue.");
            }
            min = minValue;
            max = maxValue;
        }

        internal override object Clamp(object value) {
            T candidate = (T)value;
            return candidate.CompareTo(min) < 0 ? min : candidate.CompareTo(max) > 0 ? max : candidate;
        }

        internal override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.ToText(min) + " to " + ConfigFile.ToText(max);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T> {
        private readonly T[] values;

        public AcceptableValueList(params T[] acceptableValues) {
            if (acceptableValues == null || acceptableValues.Length == 0) {
                throw new ArgumentException("At least one acceptable value is needed.");
            }
            values = acceptableValues;
        }

        // A value not in the list falls back to the first acceptable value.
        internal override object Clamp(object value) {
            T candidate = (T)value;
            return values.Any(v => v.Equals(candidate)) ? candidate : values[0];
        }

        internal override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", values.Select(v => ConfigFile.ToText(v)));
    }

    public sealed class SettingChangedEventArgs : EventArgs {
        internal SettingChangedEventArgs(ConfigEntryBase changedSetting) {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }
}
