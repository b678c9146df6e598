// A plain stand-in for the SimHub host's plugin API (SimHub.Plugins): only the members that the
// plugin and the example host call. It is not SimHub: it holds properties and raises PreUpdate
// when the host program that uses it says so.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using GameReaderCommon;
using Newtonsoft.Json;

namespace SimHub.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginNameAttribute : Attribute
    {
        public PluginNameAttribute(string name) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAuthorAttribute : Attribute
    {
        public PluginAuthorAttribute(string author) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginDescriptionAttribute : Attribute
    {
        public PluginDescriptionAttribute(string description) { }
    }

    public interface IPlugin
    {
        PluginManager PluginManager { get; set; }
        void Init(PluginManager pluginManager);
        void End(PluginManager pluginManager);
    }

    public interface IWPFSettingsV2
    {
        Control GetWPFSettingsControl(PluginManager pluginManager);
        string LeftMenuTitle { get; }
        ImageSource PictureIcon { get; }
    }

    public class PreUpdateEventArgs : EventArgs
    {
        public GameData GameData { get; set; }
    }

    public sealed class PluginManagerEvents
    {
        public static readonly PluginManagerEvents Instance = new PluginManagerEvents();

        public event EventHandler<PreUpdateEventArgs> PreUpdate;

        /// <summary>
        /// What the host does before each update: hands the new game data to every subscriber.
        /// </summary>
        public void RaisePreUpdate(GameData data)
        {
            EventHandler<PreUpdateEventArgs> handler = PreUpdate;
            if (handler != null) { handler(this, new PreUpdateEventArgs { GameData = data }); }
        }
    }

    /// <summary>
    /// Holds every property by its full name: those that plugins attach, read through their
    /// delegate at each read, and the values that the host itself publishes.
    /// </summary>
    public class PluginManager
    {
        private readonly Dictionary<string, Func<object>> properties = new Dictionary<string, Func<object>>();

        public object GetPropertyValue(string propertyName)
        {
            Func<object> provider;
            lock (properties) { if (!properties.TryGetValue(propertyName, out provider)) { return null; } }
            return provider();
        }

        /// <summary>
        /// Publishes a value of the host's own, such as DataCorePlugin.GameRawData.Telemetry.LFwearM.
        /// </summary>
        public void SetPropertyValue(string propertyName, object value) { AddProperty(propertyName, () => value); }

        public string[] PropertyNames { get { lock (properties) { return properties.Keys.ToArray(); } } }

        internal void AddProperty(string propertyName, Func<object> provider) { lock (properties) { properties[propertyName] = provider; } }
    }

    public static class PluginExtensions
    {
        /// <summary>
        /// Registers "&lt;plugin class name&gt;.&lt;propertyName&gt;"; each read calls valueProvider.
        /// </summary>
        public static void AttachDelegate<T>(this IPlugin plugin, string propertyName, Func<T> valueProvider)
        {
            plugin.PluginManager.AddProperty(plugin.GetType().Name + "." + propertyName, () => valueProvider());
        }

        /// <summary>
        /// PluginsData/Common/&lt;settingsName&gt;.json under the working folder, or valueFactory() where
        /// there is no such file.
        /// </summary>
        public static T ReadCommonSettings<T>(this IPlugin plugin, string settingsName, Func<T> valueFactory)
        {
            string path = SettingsPath(settingsName);
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : valueFactory();
        }

        public static void SaveCommonSettings<T>(this IPlugin plugin, string settingsName, T value)
        {
            string path = SettingsPath(settingsName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(value, Formatting.Indented));
        }

        private static string SettingsPath(string settingsName)
        {
            return Path.Combine(Directory.GetCurrentDirectory(), "PluginsData", "Common", settingsName + ".json");
        }
    }
}
