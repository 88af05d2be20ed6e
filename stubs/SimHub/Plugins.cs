// Stand-in for SimHub, the host program that loads plug-ins. SimHub can't be had here: this holds
// only the plug-in interfaces, the PluginManager and the helpers that the NordaDex plug-in calls.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace SimHub.Plugins
{
    public interface IPlugin
    {
        PluginManager PluginManager { get; set; }

        void Init(PluginManager pluginManager);

        void End(PluginManager pluginManager);
    }

    public interface IDataPlugin
    {
        void DataUpdate(PluginManager pluginManager, ref GameReaderCommon.GameData data);
    }

    // No members: a WPF-typed member here makes Mono refuse to load a plug-in class that implements
    // these ("Could not resolve the signature of a virtual method"), and WPF does not run here.
    public interface IWPFSettings
    {
    }

    public interface IWPFSettingsV2
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginDescriptionAttribute : Attribute
    {
        public PluginDescriptionAttribute(string description) { Description = description; }

        public string Description { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAuthorAttribute : Attribute
    {
        public PluginAuthorAttribute(string author) { Author = author; }

        public string Author { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginNameAttribute : Attribute
    {
        public PluginNameAttribute(string name) { Name = name; }

        public string Name { get; }
    }

    /// <summary>The host side: properties a plug-in attached, read by name, and its actions, triggered by name.</summary>
    public class PluginManager
    {
        private readonly Dictionary<string, Func<object>> _properties = new Dictionary<string, Func<object>>();
        private readonly Dictionary<string, Action<PluginManager, string>> _actions = new Dictionary<string, Action<PluginManager, string>>();

        public IEnumerable<string> PropertyNames => _properties.Keys;

        public void AttachDelegate(string name, Func<object> valueProvider) => _properties[name] = valueProvider;

        public void AddAction(string name, Action<PluginManager, string> action) => _actions[name] = action;

        /// <summary>The property's current value, or null when no plug-in attached that name.</summary>
        public object GetPropertyValue(string name) =>
            _properties.TryGetValue(name, out var provider) ? provider() : null;

        /// <summary>Runs the named action; false when no plug-in added it.</summary>
        public bool TriggerAction(string name)
        {
            if (!_actions.TryGetValue(name, out var action)) return false;
            action(this, name);
            return true;
        }
    }

    public static class PluginExtensions
    {
        private static readonly object SettingsFilesLock = new object();

        /// <summary>The plug-in's settings from PluginsData/Common under the current directory, or the default when none are saved.</summary>
        public static T ReadCommonSettings<T>(this IPlugin plugin, string settingsName, Func<T> makeDefault)
        {
            var path = CommonSettingsPath(plugin, settingsName);
            lock (SettingsFilesLock)
                return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : makeDefault();
        }

        /// <summary>Plug-ins save from their own threads too: one save or read at a time.</summary>
        public static void SaveCommonSettings<T>(this IPlugin plugin, string settingsName, T settings)
        {
            var path = CommonSettingsPath(plugin, settingsName);
            lock (SettingsFilesLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonConvert.SerializeObject(settings, Formatting.Indented));
            }
        }

        public static void AttachDelegate<T>(this IPlugin plugin, string propertyName, Func<T> valueProvider) =>
            plugin.PluginManager.AttachDelegate(propertyName, () => valueProvider());

        public static void AddAction(this IPlugin plugin, string actionName, Action<PluginManager, string> action) =>
            plugin.PluginManager.AddAction(actionName, action);

        private static string CommonSettingsPath(IPlugin plugin, string settingsName) =>
            Path.Combine(Directory.GetCurrentDirectory(), "PluginsData", "Common",
                plugin.GetType().Name + "." + settingsName + ".json");
    }
}
