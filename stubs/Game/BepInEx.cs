// Stand-in for BepInEx, the mod loader: the plugin attributes, the plugin base class with its log
// (written to the console) and its settings, kept as <GUID>.cfg in the config folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The Version argument is dropped in this stub, unlike BepInEx, whose attribute keeps it
        /// as a Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; private set; }
        public string Name { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        /// <summary>
        /// Both arguments are ignored in this stub, unlike BepInEx, which keeps them to order
        /// loading and skips a plugin whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    public static class Paths
    {
        public static string ConfigPath = Path.Combine(AppContext.BaseDirectory, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; private set; }
        public ConfigFile Config { get; private set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_sourceName;

        public ManualLogSource(string sourceName)
        {
            m_sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Console.WriteLine("[Info   : " + m_sourceName + "] " + data);
        }

        public void LogWarning(object data)
        {
            Console.WriteLine("[Warning: " + m_sourceName + "] " + data);
        }

        public void LogError(object data)
        {
            Console.WriteLine("[Error  : " + m_sourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        private Dictionary<string, string> m_fileValues;

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            m_fileValues = ReadFile();
        }

        public string ConfigFilePath { get; private set; }

        public event EventHandler SettingChanged;

        // Binding a key that is already bound gives the same entry back.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            foreach (ConfigEntryBase bound in m_entries)
            {
                if (bound.Section == section && bound.Key == key)
                {
                    return (ConfigEntry<T>)bound;
                }
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            m_entries.Add(entry);
            string text;
            if (m_fileValues.TryGetValue(section + "\n" + key, out text))
            {
                entry.SetSerializedValue(text);
            }
            Save();
            return entry;
        }

        public void Reload()
        {
            m_fileValues = ReadFile();
            foreach (ConfigEntryBase entry in m_entries)
            {
                string text;
                if (m_fileValues.TryGetValue(entry.Section + "\n" + entry.Key, out text))
                {
                    entry.SetSerializedValue(text);
                }
            }
        }

        internal void OnSettingChanged()
        {
            Save();
            if (SettingChanged != null)
            {
                SettingChanged(this, EventArgs.Empty);
            }
        }

        private void Save()
        {
            StringBuilder text = new StringBuilder();
            string section = null;
            foreach (ConfigEntryBase entry in m_entries)
            {
                if (entry.Section != section)
                {
                    section = entry.Section;
                    text.Append("[" + section + "]\n\n");
                }
                text.Append("## " + entry.Description + "\n" + entry.Key + " = " + entry.GetSerializedValue() + "\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        // Reads "[Section]" headers and "Key = value" lines; comments and other lines are skipped.
        private Dictionary<string, string> ReadFile()
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            if (!File.Exists(ConfigFilePath))
            {
                return values;
            }
            string section = "";
            foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    values[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
            return values;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, string section, string key, string description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; private set; }
        public string Section { get; private set; }
        public string Key { get; private set; }
        public string Description { get; private set; }

        public abstract string GetSerializedValue();
        public abstract void SetSerializedValue(string value);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        public ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, string description)
            : base(configFile, section, key, description)
        {
            m_value = defaultValue;
        }

        // Setting a new value saves the file and raises the file's SettingChanged.
        public T Value
        {
            get { return m_value; }
            set
            {
                // Only the file's SettingChanged is raised here; BepInEx also raises a
                // SettingChanged event on the entry itself, which this stub lacks.
                if (!EqualityComparer<T>.Default.Equals(m_value, value))
                {
                    m_value = value;
                    ConfigFile.OnSettingChanged();
                }
            }
        }

        public override string GetSerializedValue()
        {
            return Convert.ToString(m_value, CultureInfo.InvariantCulture);
        }

        public override void SetSerializedValue(string value)
        {
            Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
