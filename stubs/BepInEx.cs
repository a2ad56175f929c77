/*
 * Stand-in for the BepInEx loader, which is not served here. Chainloader.Load finds the
 * [BepInPlugin] class in a plug-in assembly and creates it on a new GameObject. A plug-in's
 * ConfigFile lives under Paths.ConfigPath: Bind reads back a value saved there before, and Save
 * writes every bound entry as "Key = value" lines under its [Section]. Log lines go to the console.
 */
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
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public static class Paths
    {
        /// <summary>
        /// A public field that a host can set; in BepInEx the config path is a read-only property
        /// under the BepInEx folder.
        /// </summary>
        public static string ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>()!;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// BepInEx's loader finds plug-ins in its plug-in folder and checks their dependencies;
        /// this one takes the first BepInPlugin-marked BaseUnityPlugin subclass of the given
        /// assembly, and First throws when there is none.
        /// </summary>
        public static BaseUnityPlugin Load(Assembly assembly)
        {
            var type = assembly.GetTypes().First(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.IsDefined(typeof(BepInPlugin)));
            return (BaseUnityPlugin)new GameObject(type.Name).AddComponent(type);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string name;

        public ManualLogSource(string name) { this.name = name; }

        // Standard error, so that a host's own output on standard output stays apart.
        public void LogInfo(object data) { Console.Error.WriteLine($"[Info   :{name}] {data}"); }
        public void LogWarning(object data) { Console.Error.WriteLine($"[Warning:{name}] {data}"); }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public ConfigDescription(string description) { Description = description; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigDefinition definition, ConfigDescription description, object defaultValue, Type settingType)
        {
            Definition = definition;
            Description = description;
            DefaultValue = defaultValue;
            SettingType = settingType;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase where T : notnull
    {
        public T Value { get; set; }

        public ConfigEntry(ConfigDefinition definition, ConfigDescription description, T defaultValue)
            : base(definition, description, defaultValue, typeof(T))
        {
            Value = defaultValue;
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }

    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                    saved[section + "." + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        /// <summary>
        /// Binding a key that is already bound adds a second entry here, so Save writes it twice;
        /// BepInEx gives back the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) where T : notnull
        {
            var entry = new ConfigEntry<T>(new ConfigDefinition(section, key), new ConfigDescription(description), defaultValue);
            // Saved text that does not parse makes this stub throw, where BepInEx logs a warning
            // and keeps the default.
            if (saved.TryGetValue(section + "." + key, out var text))
                entry.Value = (T)TomlTypeConverter.ConvertToValue(text, typeof(T));
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.Definition.Section))
            {
                lines.Add($"[{group.Key}]");
                foreach (var entry in group)
                {
                    lines.Add($"# {entry.Description.Description}");
                    lines.Add($"{entry.Definition.Key} = {TomlTypeConverter.ConvertToString(entry.BoxedValue, entry.SettingType)}");
                }
            }
            File.WriteAllLines(path, lines);
        }
    }

    public static class TomlTypeConverter
    {
        // Throws when the text is not a value of the type, such as "abc" for a float.
        public static object ConvertToValue(string value, Type valueType)
        {
            // Colors are four comma-separated numbers here; BepInEx stores them as hex RGBA.
            if (valueType == typeof(Color))
            {
                var parts = value.Split(',').Select(p => float.Parse(p, CultureInfo.InvariantCulture)).ToArray();
                if (parts.Length != 4) throw new FormatException($"A color takes four numbers: {value}");
                return new Color(parts[0], parts[1], parts[2], parts[3]);
            }
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }

        public static string ConvertToString(object value, Type valueType)
        {
            if (value is Color c) return string.Join(",", new[] { c.r, c.g, c.b, c.a }.Select(f => f.ToString(CultureInfo.InvariantCulture)));
            return Convert.ToString(value, CultureInfo.InvariantCulture)!;
        }
    }
}
