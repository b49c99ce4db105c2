// Stand-in for the plugin loader (BepInEx): plugin attributes, the plugin base class, .cfg config files and log sources.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
    }

    public static class Paths
    {
        /// <summary>
        /// Here the path is settable and defaults to BepInEx/config under the working directory. In
        /// BepInEx the setter is not public and the folder sits under the game's install.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute");
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        sealed class Binding { internal string Description, DefaultText; internal Type Type; internal object Entry; internal Func<string> Text; }

        readonly string path;
        readonly List<(string section, string key)> order = new List<(string, string)>();
        readonly Dictionary<(string, string), string> raw = new Dictionary<(string, string), string>();
        readonly Dictionary<(string, string), Binding> bound = new Dictionary<(string, string), Binding>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                var id = (section, line.Substring(0, eq).Trim());
                if (!raw.ContainsKey(id)) order.Add(id);
                raw[id] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var id = (section, key);
            // Rebinding a key with another type makes a new entry here and replaces the old
            // binding. In BepInEx the existing entry is returned, and its cast to the new type
            // throws.
            if (bound.TryGetValue(id, out Binding existing) && existing.Entry is ConfigEntry<T> same) return same;
            bool present = raw.TryGetValue(id, out string text);
            T value = present && TryParse(text, out T parsed) ? parsed : defaultValue;
            var entry = new ConfigEntry<T>(this, value);
            bound[id] = new Binding { Description = description, DefaultText = Format(defaultValue), Type = typeof(T), Entry = entry, Text = () => Format(entry.Value) };
            if (!present) { order.Add(id); raw[id] = Format(value); Save(); }
            return entry;
        }

        internal void Save()
        {
            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            using (var writer = new StreamWriter(path, false))
                foreach (var group in order.GroupBy(id => id.section))
                {
                    writer.WriteLine("[" + group.Key + "]");
                    writer.WriteLine();
                    foreach (var id in group)
                    {
                        if (bound.TryGetValue(id, out Binding b))
                        {
                            foreach (string line in (b.Description ?? "").Split('\n')) writer.WriteLine("## " + line.TrimEnd('\r'));
                            writer.WriteLine("# Setting type: " + b.Type.Name);
                            writer.WriteLine("# Default value: " + b.DefaultText);
                            writer.WriteLine(id.key + " = " + b.Text());
                        }
                        else writer.WriteLine(id.key + " = " + raw[id]);
                        writer.WriteLine();
                    }
                }
        }

        static bool TryParse<T>(string text, out T value)
        {
            value = default;
            try
            {
                Type type = typeof(T);
                if (type == typeof(string)) value = (T)(object)text;
                else if (type.IsEnum) value = (T)Enum.Parse(type, text, true);
                else if (type == typeof(bool)) { if (!bool.TryParse(text, out bool b)) return false; value = (T)(object)b; }
                else value = (T)Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is ArgumentException) { return false; }
        }

        static string Format<T>(T value) =>
            value is bool b ? (b ? "true" : "false")
            : value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture)
            : value?.ToString() ?? "";
    }

    public sealed class ConfigEntry<T>
    {
        readonly ConfigFile file;
        T value;
        internal ConfigEntry(ConfigFile file, T value) { this.file = file; this.value = value; }
        /// <summary>
        /// Every set saves the file, even when the value is unchanged, and there is no
        /// SettingChanged event. In BepInEx an unchanged value is ignored, and a change raises
        /// SettingChanged.
        /// </summary>
        public T Value { get => value; set { this.value = value; file.Save(); } }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Numbered 0 to 5 here. In BepInEx, LogLevel is a flags enum of powers of two with None at 0.
    /// </summary>
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public static class Logger
    {
        public static event Action<LogLevel, string, string> MessageLogged;
        internal static void Raise(LogLevel level, string source, string text) => MessageLogged?.Invoke(level, source, text);
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            string text = data?.ToString() ?? "";
            Console.WriteLine("[" + level.ToString().PadRight(7) + ": " + SourceName + "] " + text);
            Logger.Raise(level, SourceName, text);
        }
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}
