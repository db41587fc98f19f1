// Stand-in for BepInEx 5: the plug-in base class and attributes, the chainloader's plug-in list (the host fills
// it), paths, config files (<config folder>/<guid>.cfg, read back when edited on disk) and log sources that
// write to the console.
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }
    }

    public static class Paths
    {
        /// <summary>The game's BepInEx folder; the host sets it before loading plug-ins.</summary>
        public static string BepInExRootPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("BepInPlugin attribute missing");
            Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The loaded plug-ins by GUID, as the host fills it.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public interface ILogSource
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    /// <summary>
    /// The stub prints each line to the console itself when WriteToConsole is set and then raises
    /// an event, whereas BepInEx passes every line to the ILogListener objects in its
    /// Logger.Listeners collection.
    /// </summary>
    public static class Logger
    {
        /// <summary>Every line logged through any source (the console listener writes each one).</summary>
        public static event EventHandler<LogEventArgs> Listeners;
        public static bool WriteToConsole = true;
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
        internal static void Publish(object sender, LogEventArgs e)
        {
            if (WriteToConsole) Console.WriteLine(e.ToString());
            Listeners?.Invoke(sender, e);
        }
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;
        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, e);
            Logger.Publish(this, e);
        }
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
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
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        { Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        { ConfigFile = file; Definition = definition; SettingType = settingType; DefaultValue = defaultValue; Description = description ?? ConfigDescription.Empty; }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            // The stub drops an unreadable value silently, whereas BepInEx also logs a warning
            // that names the setting and the value.
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception) { /* an unreadable value keeps the current one, as BepInEx does */ }
        }
        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { value = (T)ClampValue(defaultValue); }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => value;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.OnSettingChanged(this);
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public static class TomlTypeConverter
    {
        /// <summary>
        /// Strings are written here as they are, without the escaping that BepInEx's converter
        /// applies to them.
        /// </summary>
        public static string ConvertToString(object value, Type type) => type switch
        {
            _ when type == typeof(bool) => value.ToString().ToLowerInvariant(),
            _ when type == typeof(float) => ((float)value).ToString("R", CultureInfo.InvariantCulture),
            _ when type == typeof(double) => ((double)value).ToString("R", CultureInfo.InvariantCulture),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture),
        };

        /// <summary>
        /// Any type with no case here goes through Convert.ChangeType, whereas BepInEx converts
        /// only the types it has a converter for and throws for any other.
        /// </summary>
        public static object ConvertToValue(string value, Type type)
        {
            value = value.Trim();
            if (type == typeof(string)) return value;
            if (type.IsEnum) return Enum.Parse(type, value, true);
            if (type == typeof(bool)) return bool.Parse(value);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin owner;
        DateTime readAt;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public IEnumerable<ConfigDefinition> Keys => entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];
        public event EventHandler ConfigReloaded;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// BepInEx reads the file only when it is constructed or when Reload is called, but the
        /// stub also reads it back here whenever its write time differs from the last read or save;
        /// the stub also skips BepInEx's check that T has a type converter.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // A file edited on disk since it was last read is read back first.
            if (File.Exists(ConfigFilePath) && File.GetLastWriteTimeUtc(ConfigFilePath) != readAt) Reload();
            var def = new ConfigDefinition(section, key);
            if (entries.TryGetValue(def, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            entries[def] = entry;
            if (orphans.TryGetValue(def, out var saved)) { entry.SetSerializedValue(saved); orphans.Remove(def); }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = entries.TryGetValue(new ConfigDefinition(section, key), out var e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }

        internal void OnSettingChanged(ConfigEntryBase entry) { if (SaveOnConfigSet) Save(); }

        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                var value = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(def, out var e))
                {
                    bool save = SaveOnConfigSet;
                    SaveOnConfigSet = false;
                    e.SetSerializedValue(value);
                    SaveOnConfigSet = save;
                }
                else orphans[def] = value;
            }
            readAt = File.GetLastWriteTimeUtc(ConfigFilePath);
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using (var w = new StreamWriter(ConfigFilePath))
            {
                if (owner != null)
                {
                    w.WriteLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
                    w.WriteLine($"## Plugin GUID: {owner.GUID}");
                    w.WriteLine();
                }
                var all = entries.Select(kv => (kv.Key, (object)kv.Value)).Concat(orphans.Select(kv => (kv.Key, (object)kv.Value)));
                foreach (var group in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key))
                {
                    w.WriteLine($"[{group.Key}]");
                    w.WriteLine();
                    foreach (var (def, item) in group)
                    {
                        if (item is ConfigEntryBase e)
                        {
                            if (!string.IsNullOrEmpty(e.Description.Description))
                                w.WriteLine("## " + e.Description.Description.Replace("\n", "\n## "));
                            w.WriteLine("# Setting type: " + e.SettingType.Name);
                            w.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(e.DefaultValue, e.SettingType));
                            if (e.Description.AcceptableValues != null) w.WriteLine(e.Description.AcceptableValues.ToDescriptionString());
                            else if (e.SettingType.IsEnum) w.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(e.SettingType)));
                            w.WriteLine($"{def.Key} = {e.GetSerializedValue()}");
                        }
                        else w.WriteLine($"{def.Key} = {item}");
                        w.WriteLine();
                    }
                }
            }
            readAt = File.GetLastWriteTimeUtc(ConfigFilePath);
        }
    }
}
