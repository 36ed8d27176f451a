// Stand-in for BepInEx 5's plugin, config and logging API, written from this plugin's calls; not BepInEx.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>The loader's folders. The host sets them before it adds a plugin component.</summary>
    public static class Paths
    {
        /// <summary>
        /// In this stub the path is settable and relative to the working folder, while in BepInEx
        /// ConfigPath has a private setter and the loader sets it from its own root folder.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string dependencyGuid, string minimumVersion)
        {
            DependencyGUID = dependencyGuid;
            MinimumVersion = minimumVersion;
        }

        public string DependencyGUID { get; }
        public string MinimumVersion { get; }
    }

    /// <summary>
    /// A plugin's component. Its config file and log source exist before Awake, named from the
    /// class's [BepInPlugin].
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Metadata = GetType().GetCustomAttribute<BepInPlugin>() ??
                throw new InvalidOperationException(GetType().Name + " has no [BepInPlugin] attribute.");
            Logger = new ManualLogSource(Metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Metadata.GUID + ".cfg"), true);
        }

        /// <summary>The plugin's [BepInPlugin], read by the mod menu for its page title.</summary>
        internal BepInPlugin Metadata { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes "[Level  :Source] text" lines to standard output, as the loader's console does.</summary>
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        /// <summary>
        /// This stub does not check the characters of the section or key. BepInEx throws an
        /// ArgumentException for names containing characters such as '=', '[', ']' or quotes.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
        public override string ToString() => Section + "." + Key;
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;

        public Type ValueType { get; }

        /// <summary>The value itself when acceptable, else the acceptable value standing in for it.</summary>
        public abstract object Clamp(object value);

        public abstract bool IsValid(object value);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        private readonly T[] values;

        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0)
                throw new ArgumentException("At least one acceptable value is needed.", nameof(acceptableValues));
            values = acceptableValues;
        }

        public virtual T[] AcceptableValues => values;

        /// <summary>An unlisted value becomes the first listed one.</summary>
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];

        public override bool IsValid(object value) => value is T item && AcceptableValues.Any(x => x.Equals(item));
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0)
                throw new ArgumentException("The maximum is below the minimum.", nameof(maxValue));
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (value is not T item) return MinValue;
            if (item.CompareTo(MinValue) < 0) return MinValue;
            return item.CompareTo(MaxValue) > 0 ? MaxValue : item;
        }

        public override bool IsValid(object value) =>
            value is T item && item.CompareTo(MinValue) >= 0 && item.CompareTo(MaxValue) <= 0;
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;

        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        private protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType,
            ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>The value as the file writes it.</summary>
        public string GetSerializedValue() => ConfigFile.Write(BoxedValue);

        /// <summary>Stores a value, clamped, without any event. True when the value changed.</summary>
        internal abstract bool Store(object value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), description)
        {
            DefaultValue = defaultValue;
            value = Clamp(defaultValue);
        }

        public T DefaultValue { get; }

        /// <summary>
        /// Setting clamps through the acceptable values. A change raises the file's SettingChanged and
        /// saves the file when SaveOnConfigSet is on.
        /// </summary>
        public T Value
        {
            get => value;
            set
            {
                if (Set(value)) ConfigFile.Changed(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        private T Clamp(T candidate) =>
            Description.AcceptableValues == null ? candidate : (T)Description.AcceptableValues.Clamp(candidate);

        private bool Set(T candidate)
        {
            candidate = Clamp(candidate);
            if (EqualityComparer<T>.Default.Equals(candidate, value)) return false;
            value = candidate;
            return true;
        }

        internal override bool Store(object stored) => Set((T)stored);
    }

    /// <summary>
    /// One plugin's settings file: "[Section]" lines, a "## description" line above each setting and
    /// "Key = Value" lines. Values found in the file for keys not bound yet are kept and written
    /// back, and a later Bind takes them.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly object io = new object();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> unbound = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>The bound settings in the order they were bound.</summary>
        public IReadOnlyList<ConfigEntryBase> Entries => entries;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// A key bound before returns its entry. A new one takes the file's value when there is one.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry;
            lock (io)
            {
                ConfigEntryBase known = Find(section, key);
                if (known != null)
                    return known as ConfigEntry<T> ?? throw new ArgumentException(
                        $"{section}.{key} is bound as {known.SettingType.Name}, not {typeof(T).Name}.");
                entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue,
                    configDescription ?? new ConfigDescription(""));
                if (unbound.Remove((section, key), out string text) && TryRead(text, typeof(T), out object saved))
                    entry.Store(saved);
                entries.Add(entry);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        private ConfigEntryBase Find(string section, string key) =>
            entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);

        /// <summary>
        /// Only section headers, "## description" lines and "Key = Value" lines are written here.
        /// BepInEx also writes a header naming the plugin, plus "# Setting type:" and "# Default
        /// value:" lines, and acceptable values where there are any, above each setting.
        /// </summary>
        public void Save()
        {
            lock (io)
            {
                var lines = new List<string>();
                var settings = entries.Select(e => (e.Definition.Section, e.Definition.Key, Value: e.GetSerializedValue(),
                        Description: e.Description.Description))
                    .Concat(unbound.Select(pair => (Section: pair.Key.Item1, Key: pair.Key.Item2, pair.Value, Description: "")));
                foreach (var section in settings.GroupBy(setting => setting.Section))
                {
                    lines.Add("[" + section.Key + "]");
                    lines.Add("");
                    foreach (var setting in section)
                    {
                        if (setting.Description.Length > 0)
                            lines.AddRange(setting.Description.Split('\n').Select(line => "## " + line.TrimEnd('\r')));
                        lines.Add(setting.Key + " = " + setting.Value);
                        lines.Add("");
                    }
                }
                string folder = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                File.WriteAllLines(ConfigFilePath, lines);
            }
        }

        /// <summary>
        /// Reads the file again. Each bound setting whose value differs takes the file's value and
        /// SettingChanged is raised for it; nothing is saved.
        /// </summary>
        public void Reload()
        {
            var changed = new List<ConfigEntryBase>();
            lock (io)
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith('#')) continue;
                    if (line.StartsWith('[') && line.EndsWith(']'))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int equals = line.IndexOf('=');
                    if (equals <= 0) continue;
                    string key = line.Substring(0, equals).Trim(), text = line.Substring(equals + 1).Trim();
                    ConfigEntryBase bound = Find(section, key);
                    if (bound == null) unbound[(section, key)] = text;
                    else if (TryRead(text, bound.SettingType, out object value) && bound.Store(value)) changed.Add(bound);
                }
            }
            foreach (ConfigEntryBase entry in changed) SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        internal void Changed(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }

        internal static string Write(object value) => value switch
        {
            null => "",
            bool flag => flag ? "true" : "false",
            IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };

        internal static bool TryRead(string text, Type type, out object value)
        {
            try
            {
                value = type == typeof(string) ? text
                    : type.IsEnum ? Enum.Parse(type, text, true)
                    : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException or OverflowException or ArgumentException or InvalidCastException)
            {
                value = null;
                return false;
            }
        }
    }
}
