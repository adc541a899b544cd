// Stand-in for the mod loader (BepInEx): the plug-in attribute, BaseUnityPlugin with its Config and
// Logger, and a ConfigFile that keeps entries in memory and reads and writes the loader's plain .cfg.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
    }

    public static class Paths
    {
        // The loader's folders; the host sets them before it loads a plug-in.
        public static string ConfigPath = ".";
        public static string PluginPath = ".";
        public static string CachePath = ".";
    }

    public class ManualLogSource
    {
        public event Action<string, string> LogEvent;
        /// <summary>
        /// The name is dropped, and nothing reaches a console or log file. Each message only goes
        /// to LogEvent subscribers, with its level name and text.
        /// </summary>
        public ManualLogSource(string name) { }
        void Log(string level, object data) => LogEvent?.Invoke(level, data?.ToString());
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public BepInPlugin Info { get; }
        public Configuration.ConfigFile Config { get; }
        public ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            Info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(Info.Name);
            Loaded?.Invoke(Logger);
        }

        // The host's hook: it sees each plug-in's log source as it is made.
        public static event Action<ManualLogSource> Loaded;
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        public override object Clamp(object value)
        {
            var v = (T)value;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            if (v.CompareTo(MaxValue) > 0) return MaxValue;
            return v;
        }
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section, Key;
        public ConfigDescription Description;
        public object DefaultValue;
        public abstract object BoxedValue { get; set; }

        internal static string Write(object v) => v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : v?.ToString() ?? "";

        internal void Read(string text)
        {
            var t = DefaultValue.GetType();
            try { BoxedValue = t.IsEnum ? Enum.Parse(t, text, true) : Convert.ChangeType(text, t, CultureInfo.InvariantCulture); }
            catch { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;
        public T Value
        {
            get => value;
            set
            {
                var v = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (Equals(v, this.value)) return;
                this.value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>
        /// saveOnInit is ignored. A missing file is first written at the first Bind, while BepInEx
        /// writes it at once when saveOnInit is true.
        /// </summary>
        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public IEnumerable<ConfigEntryBase> Entries => entries.Values;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            if (entries.TryGetValue((section, key), out var old)) return (ConfigEntry<T>)old;
            var e = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue };
            e.Value = defaultValue;
            if (stored.TryGetValue((section, key), out var text)) e.Read(text);
            e.SettingChanged += (s, a) => { if (SaveOnConfigSet) Save(); };
            entries[(section, key)] = e;
            if (SaveOnConfigSet) Save();
            return e;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            string section = null;
            var list = new List<ConfigEntryBase>(entries.Values);
            list.Sort((a, b) => string.CompareOrdinal(a.Section, b.Section));
            foreach (var e in list)
            {
                if (e.Section != section) { section = e.Section; sb.Append('[').Append(section).Append("]\n\n"); }
                if (!string.IsNullOrEmpty(e.Description?.Description)) sb.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                sb.Append("# Setting type: ").Append(e.DefaultValue.GetType().Name).Append('\n');
                sb.Append("# Default value: ").Append(ConfigEntryBase.Write(e.DefaultValue)).Append('\n');
                if (e.DefaultValue is Enum) sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(e.DefaultValue.GetType()))).Append('\n');
                sb.Append(e.Key).Append(" = ").Append(ConfigEntryBase.Write(e.BoxedValue)).Append("\n\n");
            }
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
