/*
 * Stand-in for the BepInEx plug-in loader (BepInEx, BepInEx.Configuration, BepInEx.Bootstrap,
 * BepInEx.Logging): the plug-in base class with its settings file, log and metadata, and a
 * chainloader that loads one plug-in type onto a game object. Settings are read from and written
 * back to <Paths.ConfigPath>/<GUID>.cfg, so a user changes one by editing that file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>
        /// The folder of settings files; the host points it at a folder of its own.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            // A plug-in type without BepInPlugin fails here with a null reference; BepInEx throws
            // an InvalidOperationException naming the missing attribute instead.
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata, Instance = this };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        /// <summary>
        /// Writes straight to the console; in BepInEx a log source passes its events to the
        /// registered log listeners instead.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{source,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        /// <summary>
        /// Puts the plug-in onto a game object of its own and lists it before it wakes.
        /// </summary>
        internal static BaseUnityPlugin Load(Type type)
        {
            var holder = new GameObject(type.FullName);
            holder.SetActive(false);
            var plugin = (BaseUnityPlugin)holder.AddComponent(type);
            PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
            holder.SetActive(true);
            return plugin;
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// Any minimum and maximum are taken here; BepInEx throws an ArgumentException unless the
        /// minimum is below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        internal override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        internal override string Describe() => "# Acceptable value range: From " + ConfigEntryBase.Text(MinValue) + " to " + ConfigEntryBase.Text(MaxValue);
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        internal string Section, Key;
        internal object Default;
        public ConfigDescription Description { get; internal set; }
        internal abstract object Boxed { get; set; }
        internal static string Text(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        /// <summary>
        /// A value outside the acceptable range is clamped into it; every change is saved.
        /// </summary>
        public T Value
        {
            get => value;
            // Every set saves the file and raises nothing, even when the value is unchanged; in
            // BepInEx setting an unchanged value does nothing, and a change raises SettingChanged
            // before saving.
            set { this.value = Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value); File.Save(); }
        }
        internal override object Boxed { get => value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        readonly Dictionary<(string, string), string> written = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }
        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!System.IO.File.Exists(path)) return;
            string section = "";
            foreach (var raw in System.IO.File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                    written[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        /// <summary>
        /// The same key bound again gives the same entry; a value written in the file wins over the
        /// default when it reads as the setting's type.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T> { File = this, Section = section, Key = key, Default = defaultValue, Description = configDescription };
            entries[(section, key)] = entry;
            object value = defaultValue;
            if (written.TryGetValue((section, key), out var text))
                try { value = Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception e) when (e is FormatException || e is OverflowException) { }
            entry.Boxed = value;
            return entry;
        }
        internal void Save()
        {
            var text = new StringBuilder();
            foreach (var section in entries.Values.GroupBy(e => e.Section))
            {
                text.AppendLine("[" + section.Key + "]").AppendLine();
                foreach (var e in section)
                {
                    if (!string.IsNullOrEmpty(e.Description?.Description)) text.AppendLine("## " + e.Description.Description);
                    text.AppendLine("# Setting type: " + e.Boxed.GetType().Name).AppendLine("# Default value: " + ConfigEntryBase.Text(e.Default));
                    if (e.Description?.AcceptableValues != null) text.AppendLine(e.Description.AcceptableValues.Describe());
                    text.AppendLine(e.Key + " = " + ConfigEntryBase.Text(e.Boxed)).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            System.IO.File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
