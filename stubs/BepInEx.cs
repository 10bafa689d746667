// Stand-in for the mod loader's library (BepInEx): the plugin attribute and base class, the
// config file with its entries and keyboard shortcuts, and log sources. The config file is real:
// values are written to it when bound or set, and read back from it at the next start.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>The folder of the plugins' config files; the loader sets it before it adds a plugin.</summary>
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Each plugin's config file is named after its GUID.</summary>
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public Configuration.ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new();
        /// <summary>Values read from the file whose entries are not bound yet.</summary>
        private readonly Dictionary<(string Section, string Key), string> _unbound = new();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
        }

        public string ConfigFilePath { get; }
        public IEnumerable<ConfigEntryBase> Entries => _entries;

        private void Reload()
        {
            string section = "";
            foreach (string line in File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0) _unbound[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        /// <summary>A value in the file wins over the default; one that does not read as a T is left for the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (_entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> bound) return bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_unbound.TryGetValue((section, key), out string text))
            {
                try { entry.Load((T)TomlTypeConverter.ConvertToValue(text, typeof(T))); }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { }
                _unbound.Remove((section, key));
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// This stub writes only each entry's description and value. The library's file also begins
        /// with a header naming the plugin and gives each setting its type and default value as
        /// comment lines.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            var rows = _entries.Select(e => (e.Section, e.Key, e.Description, Text: TomlTypeConverter.ConvertToString(e.BoxedValue)))
                .Concat(_unbound.Select(u => (u.Key.Section, u.Key.Key, Description: (string)null, Text: u.Value)));
            foreach (var section in rows.GroupBy(r => r.Section))
            {
                text.Append('[').Append(section.Key).AppendLine("]");
                foreach (var row in section)
                {
                    text.AppendLine();
                    if (row.Description != null) text.Append("## ").AppendLine(row.Description);
                    text.Append(row.Key).Append(" = ").AppendLine(row.Text);
                }
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, string section, string key, object defaultValue, string description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, string description)
            : base(configFile, section, key, defaultValue, description) => _value = defaultValue;

        public event EventHandler SettingChanged;

        /// <summary>A new value raises SettingChanged and is saved to the file.</summary>
        public T Value
        {
            get => _value;
            set
            {
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal void Load(T value) => _value = value;
    }

    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        public static object ConvertToValue(string value, Type valueType) =>
            valueType == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(value)
            : valueType.IsEnum ? Enum.Parse(valueType, value, true)
            : Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
    }

    /// <summary>A main key with the modifiers that must be held with it; written as "F + LeftControl".</summary>
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers;
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();

        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        public static KeyboardShortcut Deserialize(string str)
        {
            // An unknown key name throws here. The library's Deserialize instead logs the error
            // and returns KeyboardShortcut.Empty.
            KeyCode[] keys = str.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        /// <summary>Where every log source writes; the host may point it elsewhere.</summary>
        public static TextWriter Output = System.Console.Out;

        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }

    public class ManualLogSource
    {
        private readonly string _sourceName;
        public ManualLogSource(string sourceName) => _sourceName = sourceName;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Logger.Output.WriteLine($"[{level,-7}:{_sourceName,10}] {data}");
    }
}
