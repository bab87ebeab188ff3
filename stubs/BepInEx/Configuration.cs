// A small working replacement for BepInEx's configuration: a ConfigFile that binds entries, saves them to its
// .cfg file, reads them back (keeping unknown keys as orphaned entries), and raises SettingChanged; the
// entries, descriptions, value ranges and the text converter for the types the pack stores.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Only null is checked here, unlike BepInEx, which also throws when the section or key
        /// contains '=', a newline, a tab, a backslash, a quote or a square bracket, or starts or
        /// ends with whitespace.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => ReferenceEquals(a, b) || (a is object && a.Equals(b));
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes an empty string in this stub, unlike BepInEx, which
            // throws ArgumentNullException for it.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            // This stub throws only when maxValue is below minValue, so equal bounds such as (5,
            // 5) are accepted, unlike BepInEx, which also throws when the two bounds are equal.
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => "# Acceptable value range: From " + MinValue + " to " + MaxValue;
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        /// <summary>
        /// A null or empty list is not rejected here, unlike BepInEx, which throws when no
        /// acceptable value is given; with an empty list, Clamp of a value outside the list fails
        /// when it indexes the first element.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T)) => AcceptableValues = acceptableValues;
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(a => a.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(a => a.ToString()));
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            DefaultValue = defaultValue;
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            // A value that fails to parse is reported with Console.WriteLine in this stub, not
            // through the BepInEx logger at warning level, so it does not reach the BepInEx log;
            // the entry keeps its current value.
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e) { Console.WriteLine("[Warning:BepInEx] Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + value); }
        }
        protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        public void WriteDescription(StreamWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description)) writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            configFile.SettingChanged += (sender, args) => { if (args.ChangedSetting == this) SettingChanged?.Invoke(sender, args); };
            typedValue = ClampValue(defaultValue);
        }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(typedValue, value)) return;
                typedValue = value;
                OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
        public ConfigEntryBase ChangedSetting { get; }
    }

    public class ConfigFile : IDictionary<ConfigDefinition, ConfigEntryBase>
    {
        private readonly object _ioLock = new object();
        private readonly BepInPlugin ownerMetadata;
        protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            this.ownerMetadata = ownerMetadata;
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            lock (_ioLock)
            {
                if (Entries.TryGetValue(configDefinition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
                ConfigEntry<T> entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                Entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out string text))
                {
                    entry.SetSerializedValue(text);
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            lock (_ioLock)
            {
                entry = Entries.TryGetValue(configDefinition, out ConfigEntryBase found) ? found as ConfigEntry<T> : null;
                return entry != null;
            }
        }
        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) => TryGetEntry(new ConfigDefinition(section, key), out entry);

        /// <summary>Writes every entry, and every orphaned one, to the file, grouped by section.</summary>
        public void Save()
        {
            lock (_ioLock)
            {
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                using (StreamWriter writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(true)))
                {
                    if (ownerMetadata != null)
                    {
                        writer.WriteLine("## Settings file was created by plugin " + ownerMetadata.Name + " v" + ownerMetadata.Version);
                        writer.WriteLine("## Plugin GUID: " + ownerMetadata.GUID);
                        writer.WriteLine();
                    }
                    var all = Entries.Select(e => new { e.Key, Entry = e.Value, Text = (string)null })
                        .Concat(OrphanedEntries.Select(o => new { o.Key, Entry = (ConfigEntryBase)null, Text = o.Value }));
                    foreach (var section in all.GroupBy(e => e.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                    {
                        writer.WriteLine("[" + section.Key + "]");
                        foreach (var item in section)
                        {
                            writer.WriteLine();
                            item.Entry?.WriteDescription(writer);
                            writer.WriteLine(item.Key.Key + " = " + (item.Entry?.GetSerializedValue() ?? item.Text));
                        }
                        writer.WriteLine();
                    }
                }
            }
        }

        /// <summary>Reads the file back: known keys set their entries, unknown ones are kept as orphaned.</summary>
        public void Reload()
        {
            lock (_ioLock)
            {
                OrphanedEntries.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    ConfigDefinition def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (Entries.TryGetValue(def, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                    else OrphanedEntries[def] = value;
                }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntryBase)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntryBase));
            if (SaveOnConfigSet) Save();
        }

        public ConfigEntryBase this[ConfigDefinition key] { get { lock (_ioLock) return Entries[key]; } set => throw new InvalidOperationException("Directly setting a config entry is not supported"); }
        public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];
        public ICollection<ConfigDefinition> Keys { get { lock (_ioLock) return Entries.Keys.ToArray(); } }
        public ICollection<ConfigEntryBase> Values { get { lock (_ioLock) return Entries.Values.ToArray(); } }
        public int Count { get { lock (_ioLock) return Entries.Count; } }
        public bool IsReadOnly => false;
        public bool ContainsKey(ConfigDefinition key) { lock (_ioLock) return Entries.ContainsKey(key); }
        public bool Contains(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) { lock (_ioLock) return ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)Entries).Contains(item); }
        public bool TryGetValue(ConfigDefinition key, out ConfigEntryBase value) { lock (_ioLock) return Entries.TryGetValue(key, out value); }
        public bool Remove(ConfigDefinition key) { lock (_ioLock) return Entries.Remove(key); }
        public bool Remove(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => Remove(item.Key);
        public void Clear() { lock (_ioLock) Entries.Clear(); }
        public void Add(ConfigDefinition key, ConfigEntryBase value) => throw new InvalidOperationException("Directly adding a config entry is not supported");
        public void Add(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => Add(item.Key, item.Value);
        public void CopyTo(KeyValuePair<ConfigDefinition, ConfigEntryBase>[] array, int arrayIndex) { lock (_ioLock) ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)Entries).CopyTo(array, arrayIndex); }
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() { lock (_ioLock) return Entries.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Turns setting values into the file's text and back.</summary>
    public static class TomlTypeConverter
    {
        private sealed class Converter
        {
            internal Func<object, Type, string> ToText;
            internal Func<string, Type, object> FromText;
        }

        private static readonly Dictionary<Type, Converter> converters = new Dictionary<Type, Converter>
        {
            [typeof(string)] = new Converter { ToText = (o, t) => Escape((string)o), FromText = (s, t) => Unescape(s) },
            [typeof(bool)] = new Converter { ToText = (o, t) => ((bool)o).ToString().ToLowerInvariant(), FromText = (s, t) => bool.Parse(s) },
            [typeof(int)] = Number(s => int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture)),
            [typeof(long)] = Number(s => long.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture)),
            [typeof(float)] = Number(s => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture)),
            [typeof(double)] = Number(s => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture)),
            [typeof(KeyboardShortcut)] = new Converter { ToText = (o, t) => ((KeyboardShortcut)o).Serialize(), FromText = (s, t) => KeyboardShortcut.Deserialize(s) },
            [typeof(Color)] = new Converter
            {
                ToText = (o, t) => ColorUtility.ToHtmlStringRGBA((Color)o),
                FromText = (s, t) => ColorUtility.TryParseHtmlString("#" + s.Trim('"', ' ').TrimStart('#'), out Color c) ? c : throw new FormatException("Invalid color string, expected hex #RRGGBBAA"),
            },
            [typeof(Vector2)] = new Converter { ToText = (o, t) => Floats(((Vector2)o).x, ((Vector2)o).y), FromText = (s, t) => { float[] f = ReadFloats(s, "x", "y"); return new Vector2(f[0], f[1]); } },
            [typeof(Vector3)] = new Converter { ToText = (o, t) => Floats(((Vector3)o).x, ((Vector3)o).y, ((Vector3)o).z), FromText = (s, t) => { float[] f = ReadFloats(s, "x", "y", "z"); return new Vector3(f[0], f[1], f[2]); } },
        };

        private static Converter Number(Func<string, object> parse)
            => new Converter { ToText = (o, t) => Convert.ToString(o, CultureInfo.InvariantCulture), FromText = (s, t) => parse(s) };

        private static string Floats(params float[] values)
        {
            string[] names = { "x", "y", "z", "w" };
            return "{" + string.Join(",", values.Select((v, i) => "\"" + names[i] + "\":" + v.ToString(CultureInfo.InvariantCulture))) + "}";
        }
        private static float[] ReadFloats(string text, params string[] names)
        {
            float[] result = new float[names.Length];
            foreach (string part in text.Trim('{', '}', ' ').Split(','))
            {
                string[] pair = part.Split(':');
                int i = Array.IndexOf(names, pair[0].Trim(' ', '"'));
                if (i >= 0 && pair.Length == 2) result[i] = float.Parse(pair[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            return result;
        }

        /// <summary>
        /// Apart from enums, this stub converts only string, bool, int, long, float, double,
        /// KeyboardShortcut, Color, Vector2 and Vector3, unlike BepInEx, which also handles byte,
        /// sbyte, short, ushort, uint, ulong, decimal, Vector4 and Quaternion; so Bind throws
        /// ArgumentException here for those types.
        /// </summary>
        public static bool CanConvert(Type type) => type.IsEnum || converters.ContainsKey(type);

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType.IsEnum) return value.ToString();
            return converters.TryGetValue(valueType, out Converter c) ? c.ToText(value, valueType) : throw new InvalidOperationException("Cannot convert from type " + valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            return converters.TryGetValue(valueType, out Converter c) ? c.FromText(value, valueType) : throw new InvalidOperationException("Cannot convert to type " + valueType);
        }

        public static T ConvertToValue<T>(string value) => (T)ConvertToValue(value, typeof(T));
        public static string ConvertToString<T>(T value) => ConvertToString(value, typeof(T));

        private static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            StringBuilder b = new StringBuilder();
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': b.Append(@"\\"); break;
                    case '\n': b.Append(@"\n"); break;
                    case '\r': b.Append(@"\r"); break;
                    case '\t': b.Append(@"\t"); break;
                    case '"': b.Append("\\\""); break;
                    default: b.Append(c); break;
                }
            }
            return b.ToString();
        }

        private static string Unescape(string s)
        {
            StringBuilder b = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 >= s.Length) { b.Append(s[i]); continue; }
                char n = s[++i];
                b.Append(n switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => n });
            }
            return b.ToString();
        }
    }

    /// <summary>A main key and the modifier keys held with it, read from the engine's keys.</summary>
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        private readonly KeyCode[] allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            allKeys = new[] { mainKey }.Concat((modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None && k != mainKey).Distinct().OrderBy(k => k)).ToArray();
        }

        private KeyboardShortcut(KeyCode[] keys) => allKeys = keys;

        public KeyCode MainKey => allKeys != null && allKeys.Length > 0 ? allKeys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => (allKeys ?? new KeyCode[0]).Skip(1);

        /// <summary>The main key went down this frame while exactly its modifiers are held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld();
        public bool IsUp() => MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && ModifiersHeld();

        private static readonly KeyCode[] ModifierKeys =
        {
            KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt,
            KeyCode.LeftCommand, KeyCode.RightCommand, KeyCode.AltGr,
        };

        private bool ModifiersHeld()
        {
            KeyCode main = MainKey;
            List<KeyCode> mods = Modifiers.ToList();
            if (!mods.All(Input.GetKey)) return false;
            return ModifierKeys.Where(k => k != main && !mods.Contains(k)).All(k => !Input.GetKey(k));
        }

        public string Serialize() => MainKey == KeyCode.None ? "" : string.Join(" + ", allKeys.Select(k => k.ToString()));

        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                KeyCode[] keys = (str ?? "").Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s)).ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (Exception e)
            {
                // A keybind that fails to parse is reported with Console.WriteLine in this stub,
                // not through the BepInEx logger at error level; in both, Empty is returned.
                Console.WriteLine("[Error:BepInEx] Failed to read keybind from settings: " + e.Message);
                return Empty;
            }
        }

        public override string ToString()
            => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", allKeys.Reverse().Select(k => k.ToString()));

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);
        public override int GetHashCode() => MainKey == KeyCode.None ? 0 : allKeys.Aggregate(17, (h, k) => h * 31 + (int)k);
        public static bool operator ==(KeyboardShortcut a, KeyboardShortcut b) => a.Equals(b);
        public static bool operator !=(KeyboardShortcut a, KeyboardShortcut b) => !a.Equals(b);
    }
}
