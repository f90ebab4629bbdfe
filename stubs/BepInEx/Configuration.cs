// The mod loader's stand-in (BepInEx.Configuration): settings bound from and saved to a .cfg file.
// Bind gives an entry with the value saved in the file, or its default; a set value is kept in its
// acceptable range or list, fires SettingChanged, and is saved at once while SaveOnConfigSet is on.
using System;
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
        /// Section and key are not checked here, unlike BepInEx, which throws when either is null,
        /// has whitespace at its start or end, or holds characters such as = [ ] that would break
        /// the file.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && Section == o.Section && Key == o.Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section ?? "").GetHashCode() ^ ((Key ?? "").GetHashCode() * 31);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? new object[0];
        }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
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
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("minValue must be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public virtual T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed");
            AcceptableValues = acceptableValues;
        }
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => x.ToString()).ToArray());
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile; Definition = definition; SettingType = settingType;
            // There is no check that the acceptable values are for this setting's type, unlike
            // BepInEx, which throws ArgumentException here. In this stub a mismatch only fails
            // when a value is clamped.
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
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e) { Logging.Logger.Write(Logging.LogLevel.Warning, "Config", $"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
        }
        protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = ClampValue(defaultValue);
        }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => _typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(_typedValue, value)) return;
                _typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly object _ioLock = new object();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;
        // Lines of the file that no Bind has asked for yet; read by reflection in src/.
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        /// <summary>
        /// ownerMetadata is ignored here, unlike BepInEx, which writes header lines naming the
        /// owning plug-in and its GUID at the top of each saved file.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ICollection<ConfigDefinition> Keys => _entries.Keys;
        public int Count => _entries.Count;
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];
        public bool Remove(ConfigDefinition key) => _entries.Remove(key);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            lock (_ioLock)
            {
                if (_entries.TryGetValue(configDefinition, out var existing)) return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out string saved))
                {
                    entry.SetSerializedValue(saved);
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

        public void Reload()
        {
            lock (_ioLock)
            {
                OrphanedEntries.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (_entries.TryGetValue(def, out var e)) e.SetSerializedValue(value);
                    else OrphanedEntries[def] = value;
                }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            lock (_ioLock)
            {
                var sb = new StringBuilder();
                var all = _entries.Select(kv => (kv.Key, (string)null, kv.Value))
                    .Concat(OrphanedEntries.Select(kv => (kv.Key, kv.Value, (ConfigEntryBase)null)));
                // Sections are ordered by ordinal comparison here, while BepInEx sorts them with
                // the default string comparer, so mixed-case names can come out in a different
                // order.
                foreach (var group in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.Append('[').Append(group.Key).Append("]\n\n");
                    foreach (var (def, orphan, entry) in group)
                    {
                        if (entry != null)
                        {
                            if (!string.IsNullOrEmpty(entry.Description.Description)) sb.Append("## ").Append(entry.Description.Description.Replace("\n", "\n## ")).Append('\n');
                            sb.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                            sb.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType)).Append('\n');
                            // For an enum setting without acceptable values, BepInEx also writes
                            // the list of its names, and a note for flag enums, but this stub
                            // writes nothing.
                            if (entry.Description.AcceptableValues != null) sb.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                            sb.Append(def.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
                        }
                        else sb.Append(def.Key).Append(" = ").Append(orphan).Append("\n\n");
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                // Lines end in "\n" here, where BepInEx writes each line with the platform's line
                // ending.
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changed));
            if (SaveOnConfigSet) Save();
        }
    }

    // Turns setting values into the file's text and back.
    internal static class TomlTypeConverter
    {
        /// <summary>
        /// This stub handles fewer types than BepInEx. BepInEx also converts byte, sbyte, short,
        /// ushort, uint, ulong, decimal, Vector4 and Quaternion, so binding those throws here but
        /// works there.
        /// </summary>
        public static bool CanConvert(Type t) => t == typeof(string) || t == typeof(bool) || t.IsEnum || t == typeof(KeyboardShortcut)
            || t == typeof(int) || t == typeof(float) || t == typeof(double) || t == typeof(long) || t == typeof(Color) || t == typeof(Vector2) || t == typeof(Vector3);
        public static string ConvertToString(object value, Type t)
        {
            if (value == null) return "";
            if (t == typeof(string)) return Escape((string)value);
            if (t == typeof(bool)) return (bool)value ? "true" : "false";
            if (t == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (t == typeof(Color)) { var c = (Color)value; return ((Color32)c).r.ToString("X2") + ((Color32)c).g.ToString("X2") + ((Color32)c).b.ToString("X2") + ((Color32)c).a.ToString("X2"); }
            // Vectors are written as comma-separated numbers here, unlike BepInEx, which stores
            // Vector2 and Vector3 as Unity JSON objects. Files made by one cannot be read back by
            // the other.
            if (t == typeof(Vector2)) { var v = (Vector2)value; return F(v.x) + "," + F(v.y); }
            if (t == typeof(Vector3)) { var v = (Vector3)value; return F(v.x) + "," + F(v.y) + "," + F(v.z); }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        public static object ConvertToValue(string s, Type t)
        {
            if (t == typeof(string)) return Unescape(s);
            if (t == typeof(bool)) return bool.Parse(s);
            if (t.IsEnum) return Enum.Parse(t, s, true);
            if (t == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(s);
            if (t == typeof(Color)) { var b = Enumerable.Range(0, 4).Select(i => i * 2 < s.Length ? Convert.ToByte(s.Substring(i * 2, 2), 16) : (byte)255).ToArray(); return (Color)new Color32(b[0], b[1], b[2], b[3]); }
            if (t == typeof(Vector2)) { var p = s.Split(','); return new Vector2(P(p[0]), P(p[1])); }
            if (t == typeof(Vector3)) { var p = s.Split(','); return new Vector3(P(p[0]), P(p[1]), P(p[2])); }
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }
        private static string F(float f) => f.ToString(CultureInfo.InvariantCulture);
        private static float P(string s) => float.Parse(s.Trim(), CultureInfo.InvariantCulture);
        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        private static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length) { char n = s[++i]; sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n); }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }

    // A main key with modifier keys held, as a setting.
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _allKeys;
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            _allKeys = new[] { mainKey }.Concat(modifiers ?? new KeyCode[0]).ToArray();
        }
        public KeyCode MainKey => _allKeys != null && _allKeys.Length > 0 ? _allKeys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => (_allKeys ?? new KeyCode[0]).Skip(1);
        private static readonly KeyCode[] s_modifierKeys = { KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt };
        private bool ModifiersHeldExactly()
        {
            var mods = Modifiers.ToArray();
            foreach (var m in mods) if (!Input.GetKey(m)) return false;
            foreach (var k in s_modifierKeys) if (k != MainKey && !mods.Contains(k) && Input.GetKey(k)) return false;
            return true;
        }
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeldExactly();
        public string Serialize() => _allKeys == null ? "None" : string.Join(" + ", _allKeys.Select(k => k.ToString()).ToArray());
        public static KeyboardShortcut Deserialize(string str)
        {
            // An unreadable key name gives Empty here without a log line, unlike BepInEx, which
            // logs an error before returning Empty.
            try
            {
                var keys = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries).Select(x => (KeyCode)Enum.Parse(typeof(KeyCode), x, true)).ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (ArgumentException) { return Empty; }
        }
        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", _allKeys.Reverse().Select(k => k.ToString()).ToArray());
        public override bool Equals(object o) => o is KeyboardShortcut k && MainKey == k.MainKey && Modifiers.SequenceEqual(k.Modifiers);
        public override int GetHashCode() => MainKey == KeyCode.None ? 0 : _allKeys.Aggregate(_allKeys.Length, (a, k) => a * 31 + (int)k);
    }
}
