// Stand-in for the host's plug-in loader (BepInEx): plug-in base class, metadata attributes, config file and logging.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// GUID and Version are dropped here; the real attribute keeps them.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }

        internal string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { }
    }

    public class PluginInfo
    {
        internal BepInPlugin Metadata { get; set; }
        public string Location { get; set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        // Host side: the plug-in's .dll path (its folder is the plug-in folder) and its .cfg file, read when the
        // plug-in first reaches Info or Config. Unset: the plug-in assembly's own location and no .cfg (defaults).
        public static string HostLocation;
        public static string HostConfigPath;

        PluginInfo info;
        ConfigFile config;
        ManualLogSource logger;

        public PluginInfo Info
        {
            get
            {
                if (info == null)
                {
                    info = new PluginInfo
                    {
                        Metadata = GetType().GetCustomAttribute<BepInPlugin>() ?? new BepInPlugin(GetType().FullName, GetType().Name, "0.0.0"),
                        Location = HostLocation ?? GetType().Assembly.Location
                    };
                }
                return info;
            }
            set => info = value;
        }

        public ConfigFile Config => config ?? (config = new ConfigFile(HostConfigPath, false));
        protected ManualLogSource Logger => logger ?? (logger = new ManualLogSource(Info.Metadata.Name));
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>();
        readonly Dictionary<string, object> entries = new Dictionary<string, object>();

        // Reads "[Section]" headers and "key = value" lines; '#' and ';' start comments.
        public ConfigFile(string configPath, bool saveOnInit)
        {
            if (string.IsNullOrEmpty(configPath) || !File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
                if (line[0] == '[' && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) values[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            string id = section + "\n" + key;
            if (entries.TryGetValue(id, out object known) && known is ConfigEntry<T> same) return same;
            T value = defaultValue;
            if (values.TryGetValue(id, out string text) && TryParse(text, out T parsed)) value = parsed;
            // Nothing is ever saved: saveOnInit is ignored, Bind writes no file and the
            // description is dropped. BepInEx by default saves the config file when entries are
            // bound.
            var entry = new ConfigEntry<T> { Value = value };
            entries[id] = entry;
            return entry;
        }

        static bool TryParse<T>(string text, out T value)
        {
            value = default;
            try
            {
                Type type = typeof(T);
                if (type == typeof(string)) value = (T)(object)text;
                else if (type.IsEnum) value = (T)Enum.Parse(type, text, true);
                else value = (T)Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0, Fatal = 1, Error = 2, Warning = 4
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        internal string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            string line = "[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data;
            // Lines go straight to the console, unlike BepInEx, which hands log events to its
            // registered listeners.
            if ((level & (LogLevel.Fatal | LogLevel.Error | LogLevel.Warning)) != 0) Console.Error.WriteLine(line);
            else Console.WriteLine(line);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Bootstrap
{
    internal static class NamespaceMarker { }
}
