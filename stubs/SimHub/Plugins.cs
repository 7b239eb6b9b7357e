// STAND-IN for the host program's plugin SDK (SimHub.Plugins). The host itself is not rebuilt:
// this holds only what the plugins and the host example call. Properties live in the
// PluginManager, settings are JSON files in its SettingsFolder.
using System;
using System.Collections.Generic;
using System.IO;
using GameReaderCommon;
using Newtonsoft.Json;

namespace SimHub.Plugins
{
    public interface IPlugin
    {
        PluginManager PluginManager { get; set; }
        void Init(PluginManager pluginManager);
        void End(PluginManager pluginManager);
    }

    public interface IDataPlugin : IPlugin
    {
        void DataUpdate(PluginManager pluginManager, ref GameData data);
    }

    // The settings-screen interfaces declare no WPF member here, so a plugin class loads where
    // WPF does not run; the host is the only caller of those members.
    public interface IWPFSettings : IPlugin { }
    public interface IWPFSettingsV2 : IWPFSettings { }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginDescriptionAttribute : Attribute { public readonly string Text; public PluginDescriptionAttribute(string text) { Text = text; } }
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAuthorAttribute : Attribute { public readonly string Text; public PluginAuthorAttribute(string text) { Text = text; } }
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginNameAttribute : Attribute { public readonly string Text; public PluginNameAttribute(string text) { Text = text; } }

    public class PluginManager
    {
        /// <summary>Where ReadCommonSettings / SaveCommonSettings keep their JSON files.</summary>
        public string SettingsFolder = "PluginsData";
        private readonly Dictionary<string, Func<object>> _properties = new Dictionary<string, Func<object>>();

        public IEnumerable<string> PropertyNames => _properties.Keys;
        public void AddProperty(string fullName, Func<object> getter) { _properties[fullName] = getter; }
        /// <summary>The property's current value by its full name; null when it is not attached.</summary>
        public object GetPropertyValue(string fullName) { return _properties.TryGetValue(fullName, out var g) ? g() : null; }
    }

    public static class PluginExtensions
    {
        /// <summary>Registers the property "[plugin class name].[name]".</summary>
        public static void AttachDelegate(this IPlugin plugin, string name, Func<object> getter)
        { plugin.PluginManager.AddProperty(plugin.GetType().Name + "." + name, getter); }

        public static T ReadCommonSettings<T>(this IPlugin plugin, string name, Func<T> makeDefault)
        {
            string path = SettingsPath(plugin, name);
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : makeDefault();
        }

        public static void SaveCommonSettings<T>(this IPlugin plugin, string name, T value)
        {
            string path = SettingsPath(plugin, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(value, Formatting.Indented));
        }

        private static string SettingsPath(IPlugin plugin, string name)
        { return Path.GetFullPath(Path.Combine(plugin.PluginManager.SettingsFolder, plugin.GetType().Name + "." + name + ".json")); }
    }
}

namespace SimHub
{
    // STAND-IN for the host's log: lines go to standard error.
    public static class Logging
    {
        public static readonly Log Current = new Log();
    }

    public class Log
    {
        public void Info(string message) { Console.Error.WriteLine("INFO " + message); }
        public void Warn(string message) { Console.Error.WriteLine("WARN " + message); }
    }
}
