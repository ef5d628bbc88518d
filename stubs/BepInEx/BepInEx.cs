// Stand-in for BepInEx, the plug-in loader: the plug-in base class and attribute, config files
// read from and saved to the config folder, and log sources that write to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    public static class Paths
    {
        // Where the loader keeps each plug-in's .cfg file; the host may point it elsewhere.
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false)[0];
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public object Source { get; }
        public LogEventArgs(object data, LogLevel level, object source) { Data = data; Level = level; Source = source; }
        public override string ToString() { return "[" + Level + ": " + ((ManualLogSource)Source).SourceName + "] " + Data; }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        // Every line goes to the listeners; the console shows all but debug lines, as the
        // loader's default settings do.
        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, e);
            if (level != LogLevel.Debug) Console.WriteLine(e.ToString());
        }

        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogDebug(object data) { Log(LogLevel.Debug, data); }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Unlike BepInEx, which throws an ArgumentException when a section or key holds characters
        /// such as '=', '[', ']' or a line break, this stub takes any text, so a key containing '='
        /// is saved but is read back split at that '='.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override string ToString() { return Section + "." + Key; }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        /// <summary>
        /// A null description becomes empty text in this stub, whereas BepInEx throws an
        /// ArgumentNullException.
        /// </summary>
        public ConfigDescription(string description) { Description = description ?? ""; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        // The value as the file writes it: invariant numbers, enum names, lower-case booleans.
        public string GetSerializedValue()
        {
            object v = BoxedValue;
            if (v is bool b) return b ? "true" : "false";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        // Takes a value from the file; one that does not read as the setting's type is ignored.
        public void SetSerializedValue(string text)
        {
            try
            {
                BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, text, true)
                    : SettingType == typeof(bool) ? bool.Parse(text)
                    : Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
            {
                Console.WriteLine("[Warning: BepInEx] " + Definition + ": '" + text + "' is not a " + SettingType.Name + "; kept " + GetSerializedValue());
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get { return _value; }
            set
            {
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get { return _value; } set { Value = (T)value; } }
    }

    public class ConfigFile
    {
        private readonly Dictionary<string, ConfigEntryBase> _entries = new Dictionary<string, ConfigEntryBase>();
        private readonly List<ConfigEntryBase> _order = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly BepInPlugin _owner;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Read();
            if (saveOnInit) Save();
        }

        // "[Section]" opens a section and "Key = Value" sets a key in it; the rest is comment.
        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (line.StartsWith("#") || eq < 0) continue;
                _read[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            string id = section + "\n" + key;
            if (_entries.TryGetValue(id, out ConfigEntryBase found)) return (ConfigEntry<T>)found;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            if (_read.TryGetValue(id, out string text)) entry.SetSerializedValue(text);
            _entries[id] = entry;
            _order.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null) sb.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version).Append("\n## Plugin GUID: ").Append(_owner.GUID).Append("\n");
            // BepInEx also writes back the values it read for keys that no plug-in has bound yet;
            // this stub writes only bound entries, so the first Bind that saves removes every
            // unbound key from the file.
            var sections = new List<string>();
            foreach (ConfigEntryBase e in _order) if (!sections.Contains(e.Definition.Section)) sections.Add(e.Definition.Section);
            foreach (string section in sections)
            {
                sb.Append("\n[").Append(section).Append("]\n");
                foreach (ConfigEntryBase e in _order)
                {
                    if (e.Definition.Section != section) continue;
                    sb.Append("\n## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append("\n");
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append("\n");
                    sb.Append("# Default value: ").Append(Convert.ToString(e.DefaultValue, CultureInfo.InvariantCulture)).Append("\n");
                    sb.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
