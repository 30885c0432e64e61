// Stand-in for the mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging), which can't be had
// outside the game. Written from src/'s calls: settings are kept in memory and the log goes to the
// console.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        internal readonly string Name;

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { }
    }

    /// <summary>A plugin: a behaviour with a log and settings named after its BepInPlugin attribute.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; private set; }
        protected ConfigFile Config { get; private set; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info != null ? info.Name : GetType().Name);
            Config = new ConfigFile();
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Settings by section and key, kept in memory.</summary>
    public class ConfigFile
    {
        readonly Dictionary<string, object> m_entries = new Dictionary<string, object>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, (ConfigDescription)null);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same setting twice gives the entry already made.
            string id = section + "\n" + key;
            object found;
            if (m_entries.TryGetValue(id, out found)) return (ConfigEntry<T>)found;
            ConfigEntry<T> entry = new ConfigEntry<T>(defaultValue);
            m_entries[id] = entry;
            return entry;
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }

        internal ConfigEntry(T value)
        {
            Value = value;
        }
    }

    /// <summary>The text and limits shown in the loader's settings screen, which this stand-in has not.</summary>
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues, params object[] tags) { }
    }

    public abstract class AcceptableValueBase { }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { }
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) { }
    }
}

namespace BepInEx.Logging
{
    /// <summary>A named log, written to the console.</summary>
    public class ManualLogSource
    {
        readonly string m_sourceName;

        public ManualLogSource(string sourceName)
        {
            m_sourceName = sourceName;
        }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        void Write(string level, object data)
        {
            Console.WriteLine("[" + level.PadRight(7) + ":" + m_sourceName.PadLeft(11) + "] " + data);
        }
    }
}
