/*
 * SimHub plugin that restores controller settings, follows USB devices through
 * DaltaNixDeviceManager and sends each device a frame on every data update. Settings live in the
 * observable Controllers collection used by the settings control. After each add or remove, a
 * fresh array copy is published to controllersSnapshot so DataUpdate can read it without locking.
 * Device events are moved onto the UI thread, where they create or update settings and push
 * brightness. A brightness edit starts a timed all-on preview, shared with DataUpdate through
 * Interlocked access to BrightnessPreviewUntil. ledsBlank lets DataUpdate return early once a
 * blank frame has been queued and nothing has changed since.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using GameReaderCommon;
using SimHub.Logging;
using SimHub.Plugins;
using SimHub.Plugins.OutputPlugins.Dash.TemplatingCommon;

namespace SimHubDaltaNix
{
    [PluginDescription("Drives DaltaNix controllers (16 LEDs)")]
    [PluginAuthor("Calridor.com")]
    [PluginName("DaltaNix Controller")]
    public class DaltaNixPlugin : IPlugin, IDataPlugin, IWPFSettingsV2
    {
        private const string SettingsKey = "DaltaNixSettings";
        private static readonly TimeSpan BrightnessPreviewDuration = TimeSpan.FromSeconds(3);

        private DaltaNixDeviceManager deviceManager;
        private DaltaNixPluginSettings settings;
        private NCalcEngineBase formulaEngine;
        /// <summary>
        /// Replaced as a whole array, never edited, so a reader iterating an old copy is unaffected
        /// by concurrent adds or removals.
        /// </summary>
        private volatile DaltaNixControllerSettings[] controllersSnapshot = Array.Empty<DaltaNixControllerSettings>();
        /// <summary>True while the blank frame has been queued and nothing needs the LEDs again.</summary>
        private bool ledsBlank;

        public ObservableCollection<DaltaNixControllerSettings> Controllers { get; } = new ObservableCollection<DaltaNixControllerSettings>();
        public PluginManager PluginManager { get; set; }

        public ImageSource PictureIcon => CreateIcon();
        public string LeftMenuTitle => "DaltaNix";

        public void Init(PluginManager pluginManager)
        {
            SimHub.Logging.Current.Info("DaltaNix plugin starting");
            settings = this.ReadCommonSettings(SettingsKey, () => new DaltaNixPluginSettings());
            // Entries without a serial number are not restored, and SaveSettings later writes only
            // Controllers, so they are dropped from the file.
            foreach (var controller in settings.Controllers.Where(c => c != null && !string.IsNullOrEmpty(c.SerialNumber)))
                AddController(controller);
            formulaEngine = new NCalcEngineBase();
            deviceManager = new DaltaNixDeviceManager();
            deviceManager.DeviceConnected += OnDeviceConnected;
            deviceManager.DeviceDisconnected += OnDeviceDisconnected;
            // Handlers are attached before Start so devices found at startup also reach
            // OnDeviceConnected.
            deviceManager.Start();
            if (Environment.GetEnvironmentVariable("DALTANIX_SIMULATE") == "1")
                SimulateController();
        }

        public void End(PluginManager pluginManager)
        {
            // Settings are saved before the manager is disposed and the field cleared, which makes
            // later DataUpdate calls return at once.
            SaveSettings();
            deviceManager?.Dispose();
            deviceManager = null;
        }

        public System.Windows.Controls.Control GetWPFSettingsControl(PluginManager pluginManager) =>
            new DaltaNixSettingsControl(this);

        public void DataUpdate(PluginManager pluginManager, ref GameData data)
        {
            // Local copy, because End can null the field while this runs.
            var devices = deviceManager;
            if (devices == null)
                return;
            long now = DateTime.UtcNow.Ticks;
            bool drive = data.GameRunning && data.NewData != null; // else blank
            bool previewing = false;
            bool ended = false;
            // Expired deadlines are cleared with CompareExchange so a newer deadline written
            // meanwhile by a brightness change survives; ended forces one more pass to replace the
            // all-on preview.
            foreach (var c in controllersSnapshot)
            {
                long until = Interlocked.Read(ref c.BrightnessPreviewUntil);
                if (until == 0) continue;
                if (now < until) previewing = true;
                else { Interlocked.CompareExchange(ref c.BrightnessPreviewUntil, 0, until); ended = true; }
            }
            // With no game data, blank already queued and no preview starting or ending, there is
            // nothing new to send.
            if (!drive && ledsBlank && !previewing && !ended)
                return;

            // The frame only depends on the controller's settings, so render each one once and
            // share it - a second controller sharing the serial number re-queues the same
            // frame but must not recompute every LED's formula.
            DaltaNixControllerSettings lastController = null;
            DaltaNixFrame frame = null;
            // Only consecutive devices with the same settings reuse a frame; otherwise it is
            // rendered again, which gives the same result.
            foreach (var device in devices.Devices)
            {
                var controller = FindSettings(device.SerialNumber);
                // Controllers in test mode keep the test frame TestLed queued.
                if (controller == null || controller.TestMode)
                    continue;
                if (!ReferenceEquals(controller, lastController))
                {
                    lastController = controller;
                    // A running preview shows every LED; otherwise live data renders only with a
                    // game running and the controller enabled, else blank.
                    frame = Interlocked.Read(ref controller.BrightnessPreviewUntil) > now
                        ? DaltaNixFrame.AllOn()
                        : (drive && controller.Enabled ? DaltaNixRenderer.Render(data.NewData, controller, formulaEngine) : DaltaNixFrame.Blank());
                }
                device.QueueFrame(frame);
            }
            // Set only when this pass queued blank frames, so the following idle updates take the
            // early return.
            ledsBlank = !drive && !previewing;
        }

        public void SaveSettings()
        {
            if (settings == null)
                return;
            // The settings object is refreshed from the live collection before writing.
            settings.Controllers = Controllers.ToList();
            this.SaveCommonSettings(SettingsKey, settings);
        }

        /// <summary>Removes a controller the user has left disconnected.</summary>
        public void Forget(DaltaNixControllerSettings controller)
        {
            // A connected controller is kept, since its device is still using these settings.
            if (controller == null || controller.IsConnected)
                return;
            // Unsubscribed so later edits to the removed object no longer reach devices.
            controller.PropertyChanged -= OnControllerChanged;
            Controllers.Remove(controller);
            controllersSnapshot = Controllers.ToArray();
            SaveSettings();
        }

        /// <summary>Lights one LED (or every LED with index -1) for an on-screen test control.</summary>
        public void TestLed(DaltaNixControllerSettings controller, int led)
        {
            var devices = deviceManager;
            if (controller == null || devices == null)
                return;
            // TestMode stops DataUpdate from overwriting the test frame; a brightness change or
            // losing every unit clears it.
            controller.TestMode = true;
            var frame = led < 0 ? DaltaNixFrame.AllOn() : DaltaNixFrame.Test(led);
            foreach (var device in devices.FindAll(controller.SerialNumber))
                device.QueueFrame(frame);
        }

        /// <summary>Simulated controller for testing without hardware: DALTANIX_SIMULATE=1.</summary>
        private void SimulateController()
        {
            SimHub.Logging.Current.Info("DaltaNix: DALTANIX_SIMULATE=1, simulating a connected controller");
            var controller = FindSettings("000");
            if (controller == null)
            {
                controller = new DaltaNixControllerSettings { SerialNumber = "000" };
                AddController(controller);
            }
            // Makes the status read as connected with supported firmware although no device
            // exists, so DataUpdate queues nothing for it.
            controller.FirmwareVersion = DaltaNixProtocol.RequiredFirmwareVersion;
            controller.ConnectedUnits = 1;
        }

        private DaltaNixControllerSettings FindSettings(string serialNumber)
        {
            foreach (var controller in controllersSnapshot)
            {
                // Serials match case-insensitively and the first match wins.
                if (string.Equals(controller.SerialNumber, serialNumber, StringComparison.OrdinalIgnoreCase))
                    return controller;
            }
            return null;
        }

        private void AddController(DaltaNixControllerSettings controller)
        {
            // Normalized before use so the LED list has LedCount entries for the renderer.
            controller.Normalize();
            controller.PropertyChanged += OnControllerChanged;
            Controllers.Add(controller);
            controllersSnapshot = Controllers.ToArray();
        }

        // Device callbacks arrive on the manager's background threads; the controller settings are
        // bound by the settings control, so every mutation is marshalled to the UI thread.

        private void OnDeviceConnected(DaltaNixDevice device)
        {
            RunOnUi(() =>
            {
                // A device with an unknown serial gets new settings, saved immediately.
                var controller = FindSettings(device.SerialNumber);
                if (controller == null)
                {
                    controller = new DaltaNixControllerSettings { SerialNumber = device.SerialNumber };
                    AddController(controller);
                    SaveSettings();
                }
                // With several units sharing a serial, the most recently connected one's firmware
                // version is shown.
                controller.FirmwareVersion = device.FirmwareVersion;
                UpdateConnectedUnits(controller);
                if (controller.ConnectedUnits > 1)
                    SimHub.Logging.Current.Warn("DaltaNix: " + controller.ConnectedUnits + " connected controllers share serial number " +
                                  device.SerialNumber + "; they will use the same settings.");
                // Sends the saved brightness and a blank frame, then clears ledsBlank so the next
                // DataUpdate draws real content.
                device.QueueBrightness(controller.Brightness);
                device.QueueFrame(DaltaNixFrame.Blank());
                ledsBlank = false;
            });
        }

        private void OnDeviceDisconnected(DaltaNixDevice device)
        {
            RunOnUi(() =>
            {
                var controller = FindSettings(device.SerialNumber);
                if (controller != null)
                {
                    // The count is recomputed from the manager; once no unit remains, test mode
                    // ends.
                    UpdateConnectedUnits(controller);
                    if (!controller.IsConnected)
                        controller.TestMode = false;
                }
            });
        }

        private void UpdateConnectedUnits(DaltaNixControllerSettings controller)
        {
            // Zero when the manager is already gone.
            controller.ConnectedUnits = deviceManager?.FindAll(controller.SerialNumber).Length ?? 0;
        }

        private void OnControllerChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var controller = (DaltaNixControllerSettings)sender;
            var devices = deviceManager;
            if (devices == null)
                return;
            switch (e.PropertyName)
            {
                case nameof(DaltaNixControllerSettings.Brightness):
                    // Every unit sharing the serial receives the new level.
                    foreach (var device in devices.FindAll(controller.SerialNumber))
                        device.QueueBrightness(controller.Brightness);
                    controller.TestMode = false;
                    // Show the new backlight level for a few seconds even with no game running.
                    Interlocked.Exchange(ref controller.BrightnessPreviewUntil,
                        (DateTime.UtcNow + BrightnessPreviewDuration).Ticks);
                    ledsBlank = false;
                    break;
                case nameof(DaltaNixControllerSettings.TestMode):
                // These change what DataUpdate should draw, so its early return must not apply.
                case nameof(DaltaNixControllerSettings.Enabled):
                    ledsBlank = false;
                    break;
            }
        }

        private static void RunOnUi(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            // Runs inline when already on the UI thread or when no WPF application dispatcher
            // exists.
            if (dispatcher == null || dispatcher.CheckAccess())
                action();
            else
                dispatcher.BeginInvoke(action);
        }

        /// <summary>Drawn in code instead of shipping an image file.</summary>
        private static ImageSource CreateIcon()
        {
            var group = new DrawingGroup();
            // A transparent 24x24 rectangle fixes the icon's bounds.
            group.Children.Add(new GeometryDrawing(Brushes.Transparent, null,
                new RectangleGeometry(new Rect(0, 0, 24, 24))));
            var leds = new GeometryGroup();
            for (int i = 0; i < 6; i++)
            {
                // Six dots at x = 2, 6, ..., 22, smallest at the ends and largest in the middle
                // pair.
                double center = 2 + i * 4;
                double radius = (i == 0 || i == 5) ? 1.2 : (i == 2 || i == 3) ? 1.8 : 1.5;
                leds.Children.Add(new EllipseGeometry(new Point(center, 12), radius, radius));
            }
            group.Children.Add(new GeometryDrawing(Brushes.White, null, leds));
            group.Children.Add(new GeometryDrawing(null, new Pen(Brushes.White, 1.2),
                new RectangleGeometry(new Rect(0.6, 7.5, 22.8, 9), 2, 2)));
            var image = new DrawingImage(group);
            // Frozen so the image cannot change and can be used from any thread.
            image.Freeze();
            return image;
        }
    }
}
