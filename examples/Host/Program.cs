// A short example host: does SimHub's part for the DaltaNix plugin, with telemetry read from a
// JSON file instead of a game.
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using GameReaderCommon;
using Newtonsoft.Json;
using SimHub.Plugins;
using SimHubDaltaNix;

namespace DaltaNixHost
{
    public static class Program
    {
        /// <summary>Usage: DaltaNixHost telemetry.json. A game counts as running while that file exists.</summary>
        [STAThread]
        public static void Main(string[] args)
        {
            var telemetryFile = args.Length > 0 ? args[0] : "telemetry.json";
            // Created first, so the plugin's device callbacks are marshalled to this UI thread.
            var app = new Application();
            var plugin = new DaltaNixPlugin { PluginManager = new PluginManager() };
            plugin.Init(plugin.PluginManager);

            StatusDataBase telemetry = null;
            var readAt = DateTime.MinValue;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.0 / 60) };
            timer.Tick += (s, e) =>
            {
                var data = new GameData { GameRunning = File.Exists(telemetryFile) };
                if (data.GameRunning)
                {
                    // Read again only when the file has changed.
                    var writtenAt = File.GetLastWriteTimeUtc(telemetryFile);
                    if (writtenAt != readAt)
                    {
                        telemetry = JsonConvert.DeserializeObject<StatusDataBase>(File.ReadAllText(telemetryFile));
                        readAt = writtenAt;
                    }
                    data.NewData = telemetry;
                }
                plugin.DataUpdate(plugin.PluginManager, ref data);
            };

            var window = new Window
            {
                Title = plugin.LeftMenuTitle,
                Icon = plugin.PictureIcon,
                Content = plugin.GetWPFSettingsControl(plugin.PluginManager),
                Width = 800,
                Height = 700
            };
            window.Closed += (s, e) =>
            {
                timer.Stop();
                plugin.End(plugin.PluginManager);
            };
            timer.Start();
            app.Run(window);
        }
    }
}
