// Stand-in for the mod loader (BepInEx with its IL2CPP plug-in base): the plug-in attributes, the
// plug-in base class with its log and config, and config entries kept in memory (no .cfg file).
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string guid, string name, string version) : Attribute
    {
        public string GUID { get; } = guid;
        public string Name { get; } = name;
        public string Version { get; } = version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency(string guid, BepInDependency.DependencyFlags flags) : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; } = guid;
        public DependencyFlags Flags { get; } = flags;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess(string processName) : Attribute
    {
        public string ProcessName { get; } = processName;
    }
}

namespace BepInEx.Unity.IL2CPP
{
    /// <summary>What the loader hands a plug-in: a log and a config file, both named from its BepInPlugin attribute.</summary>
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException(GetType().Name + " has no BepInPlugin attribute");
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile();
        }

        public abstract void Load();
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each line to the console, with its level and source.</summary>
    public class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>The entries of one plug-in's config, by section and key. Binding a key again gives the same entry.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), object> _entries = new();
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
        {
            if (_entries.TryGetValue((section, key), out var old)) return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T>(defaultValue, configDescription ?? new ConfigDescription(""));
            _entries[(section, key)] = entry;
            return entry;
        }
    }

    public class ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
    {
        public string Description { get; } = description;
        public AcceptableValueBase? AcceptableValues { get; } = acceptableValues;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    /// <summary>A value outside [min, max] is set to the nearer end.</summary>
    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } = minValue;
        public T MaxValue { get; } = maxValue;
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class ConfigEntry<T>
    {
        private T _value;
        public ConfigDescription Description { get; }
        /// <summary>Raised after the value changed (setting the same value again raises nothing).</summary>
        public event EventHandler? SettingChanged;

        internal ConfigEntry(T defaultValue, ConfigDescription description)
        {
            Description = description;
            _value = Clamp(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                T v = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(v, _value)) return;
                _value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private T Clamp(T v) => Description.AcceptableValues is { } range ? (T)range.Clamp(v!) : v;
    }
}
