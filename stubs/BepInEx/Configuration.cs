// Stand-in for BepInEx: BepInEx.Configuration (ConfigFile with BepInEx's .cfg layout, ConfigEntry<T>, KeyboardShortcut).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly BepInPlugin m_owner;
        readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        readonly Dictionary<(string, string), string> m_orphans = new Dictionary<(string, string), string>();
        readonly object m_lock = new object();
        bool m_loaded;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            m_owner = ownerMetadata;
            if (saveOnInit && !File.Exists(ConfigFilePath)) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            lock (m_lock)
            {
                EnsureLoaded();
                foreach (var e in m_entries)
                    if (e.Section == section && e.Key == key)
                        return e as ConfigEntry<T> ?? throw new ArgumentException("Setting [" + section + "] " + key + " is already bound with type " + e.SettingType.Name);
                var entry = new ConfigEntry<T>(section, key, defaultValue, description);
                if (m_orphans.TryGetValue((section, key), out var text))
                {
                    m_orphans.Remove((section, key));
                    if (TryParse(typeof(T), text, out object parsed)) entry.SetSilently((T)parsed);
                }
                m_entries.Add(entry);
                Save();
                return entry;
            }
        }

        /// <summary>
        /// Reads the file on the first Bind or Save. BepInEx reads it in the constructor, so a file
        /// changed after construction and before the first Bind is seen here but not there.
        /// </summary>
        void EnsureLoaded()
        {
            if (m_loaded) return;
            m_loaded = true;
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                m_orphans[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public void Save()
        {
            lock (m_lock)
            {
                EnsureLoaded();
                var sb = new StringBuilder();
                if (m_owner != null)
                {
                    sb.Append("## Settings file was created by plugin ").Append(m_owner.Name).Append(" v").Append(m_owner.Version).Append('\n');
                    sb.Append("## Plugin GUID: ").Append(m_owner.GUID).Append('\n');
                    sb.Append('\n');
                }
                var sections = m_entries.Select(e => e.Section).Concat(m_orphans.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (var section in sections)
                {
                    sb.Append('[').Append(section).Append("]\n");
                    foreach (var e in m_entries.Where(x => x.Section == section))
                    {
                        sb.Append('\n');
                        if (!string.IsNullOrEmpty(e.Description)) sb.Append("## ").Append(e.Description.Replace("\r", "").Replace("\n", "\n## ")).Append('\n');
                        sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                        sb.Append("# Default value: ").Append(ToText(e.DefaultBoxed)).Append('\n');
                        sb.Append(e.Key).Append(" = ").Append(ToText(e.BoxedValue)).Append('\n');
                    }
                    foreach (var o in m_orphans.Where(x => x.Key.Item1 == section))
                        sb.Append('\n').Append(o.Key.Item2).Append(" = ").Append(o.Value).Append('\n');
                    sb.Append('\n');
                }
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }

        internal static string ToText(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                case IFormattable fo: return fo.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        internal static bool TryParse(Type type, string text, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string)) value = text;
                else if (type == typeof(bool)) { if (!bool.TryParse(text, out bool b)) return false; value = b; }
                else if (type == typeof(KeyboardShortcut)) value = KeyboardShortcut.Deserialize(text);
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(string section, string key, string description)
        {
            Section = section; Key = key; Description = description;
        }
        internal string Section { get; }
        internal string Key { get; }
        internal string Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; }
        internal abstract object DefaultBoxed { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T m_value;

        internal ConfigEntry(string section, string key, T defaultValue, string description)
            : base(section, key, description)
        {
            DefaultValue = defaultValue;
            m_value = defaultValue;
        }

        public T DefaultValue { get; }
        /// <summary>
        /// Read-only here. In BepInEx, Value also has a setter that stores the value, raises
        /// SettingChanged and saves the file when SaveOnConfigSet is on, so code that assigns Value
        /// does not compile against this stub.
        /// </summary>
        public T Value => m_value;
        public override Type SettingType => typeof(T);
        public override object BoxedValue => m_value;
        internal override object DefaultBoxed => DefaultValue;
        internal void SetSilently(T value) => m_value = value;
    }

    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        readonly KeyCode[] m_keys; // main key first, then the modifiers

        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            var keys = new List<KeyCode> { mainKey };
            if (modifiers != null) foreach (var m in modifiers) if (m != KeyCode.None && m != mainKey && !keys.Contains(m)) keys.Add(m);
            m_keys = mainKey == KeyCode.None ? new KeyCode[0] : keys.ToArray();
        }

        public KeyCode MainKey => m_keys != null && m_keys.Length > 0 ? m_keys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => m_keys != null ? m_keys.Skip(1) : Enumerable.Empty<KeyCode>();

        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString()
            => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", Modifiers.Concat(new[] { MainKey }).Select(k => k.ToString()));

        public static KeyboardShortcut Deserialize(string str)
        {
            if (string.IsNullOrWhiteSpace(str)) return Empty;
            var keys = new List<KeyCode>();
            foreach (var part in str.Split('+'))
            {
                if (!Enum.TryParse(part.Trim(), true, out KeyCode k) || !Enum.IsDefined(typeof(KeyCode), k) || k == KeyCode.None) return Empty;
                keys.Add(k);
            }
            var main = keys[keys.Count - 1];
            keys.RemoveAt(keys.Count - 1);
            return new KeyboardShortcut(main, keys.ToArray());
        }

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);
        public override int GetHashCode() => MainKey.GetHashCode() ^ Modifiers.Aggregate(17, (h, k) => h * 31 + (int)k);
    }
}
