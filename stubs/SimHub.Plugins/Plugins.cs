// Stand-in for the SimHub host's plugin API (SimHub is the host program and is not served by any
// registry): only the members the DaltaNix plugin calls.
using System;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;
using GameReaderCommon;
using Newtonsoft.Json;

namespace SimHub.Plugins
{
    /// <summary>The host's plugin manager, handed to every plugin call.</summary>
    public class PluginManager
    {
    }

    public interface IPlugin
    {
        PluginManager PluginManager { get; set; }
        void Init(PluginManager pluginManager);
        void End(PluginManager pluginManager);
    }

    /// <summary>A plugin that receives every telemetry frame.</summary>
    public interface IDataPlugin : IPlugin
    {
        void DataUpdate(PluginManager pluginManager, ref GameData data);
    }

    /// <summary>A plugin with a settings screen in the host's left menu.</summary>
    public interface IWPFSettingsV2
    {
        Control GetWPFSettingsControl(PluginManager pluginManager);
        ImageSource PictureIcon { get; }
        string LeftMenuTitle { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginNameAttribute : Attribute
    {
        public PluginNameAttribute(string name) => Name = name;
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAuthorAttribute : Attribute
    {
        public PluginAuthorAttribute(string author) => Author = author;
        public string Author { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginDescriptionAttribute : Attribute
    {
        public PluginDescriptionAttribute(string description) => Description = description;
        public string Description { get; }
    }

    /// <summary>Keeps each plugin's settings object as JSON in a file named after its key.</summary>
    public static class PluginSettingsExtensions
    {
        public static T ReadCommonSettings<T>(this IPlugin plugin, string key, Func<T> defaultFactory)
        {
            var path = SettingsPath(key);
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : defaultFactory();
        }

        public static void SaveCommonSettings<T>(this IPlugin plugin, string key, T value) =>
            File.WriteAllText(SettingsPath(key), JsonConvert.SerializeObject(value, Formatting.Indented));

        private static string SettingsPath(string key) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, key + ".json");
    }
}
