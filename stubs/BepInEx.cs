// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): only the
// members the plug-in and the host's part use. The config file and the log do their work for real.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The Version argument is dropped in this stub, unlike BepInEx, which keeps it in the
        /// attribute's Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// This is settable here so the tests can move the config folder; in BepInEx the setter is
        /// private.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>
    /// Reads "[Section]" and "Key = value" lines from the file; Bind returns the value found there,
    /// else the default, and writes the file back with every bound entry.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> found = new Dictionary<(string, string), string>();
        private readonly List<(string Section, string Text)> bound = new List<(string, string)>();

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var line in File.ReadAllLines(path))
            {
                string t = line.Trim();
                int eq = line.IndexOf('=');
                if (t.StartsWith("[") && t.EndsWith("]")) section = t.Substring(1, t.Length - 2);
                else if (!t.StartsWith("#") && eq > 0)
                {
                    // Only the one space written after '=' is dropped, so a value keeps its own spaces.
                    string value = line.Substring(eq + 1);
                    found[(section, line.Substring(0, eq).Trim())] = value.StartsWith(" ") ? value.Substring(1) : value;
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (found.TryGetValue((section, key), out var text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            bound.Add((section, $"\n# {description}\n{key} = {Convert.ToString(entry.Value, CultureInfo.InvariantCulture)}\n"));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllLines(path, bound.GroupBy(e => e.Section).Select(g => $"[{g.Key}]\n{string.Concat(g.Select(e => e.Text))}"));
            return entry;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogMessage(object data) => Log("Message", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// This stub writes straight to the console, where BepInEx passes each entry to its log
        /// listeners.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level}: {sourceName}] {data}");
    }
}
