/*
 * Holds the per-controller and per-LED settings that are saved as JSON and edited through bound
 * properties. Each DaltaNixControllerSettings owns a list of DaltaNixLed, and its Normalize must
 * run after loading. That gives every LED its Index, a non-null formula and condition, one blink
 * rule per speed and a unit its source supports. Setters go through Set and also raise change
 * notifications for the values derived from them, such as Summary, StatusText and the flags that
 * decide which editors apply. Connection state, firmware, test mode and the preview deadline are
 * marked JsonIgnore so they are not written to the settings file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SimHub.Plugins.OutputPlugins.Dash.GLCDTemplating;

namespace SimHubDaltaNix
{
    /// <summary>
    /// One LED's configuration: a telemetry source or formula, its unit, and the rules deciding
    /// when it lights and blinks.
    /// </summary>
    public class DaltaNixLed : NotifyBase
    {
        private string label;
        private DaltaNixData data;
        private DaltaNixUnit unit;
        private ExpressionValue formula = new ExpressionValue();
        private bool invert;

        public string Label { get => label; set { if (Set(ref label, value)) OnPropertyChanged(nameof(Summary)); } }

        /// <summary>Serialized as the enum name.</summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public DaltaNixData Data
        {
            get => data;
            set
            {
                // Set returns false for an unchanged value, so assigning the same source raises
                // nothing and keeps the current unit.
                if (!Set(ref data, value))
                    return;
                OnPropertyChanged(nameof(AvailableUnits));
                OnPropertyChanged(nameof(HasUnits));
                OnPropertyChanged(nameof(IsFormula));
                OnPropertyChanged(nameof(IsFlag));
                OnPropertyChanged(nameof(IsUsed));
                OnPropertyChanged(nameof(ShowInvert));
                OnPropertyChanged(nameof(ShowCondition));
                OnPropertyChanged(nameof(Summary));
                // The new source may not offer the old unit, so the first available one is taken;
                // assigning through Unit keeps the UI notified and Unit always within
                // AvailableUnits.
                if (!AvailableUnits.Contains(Unit))
                    Unit = AvailableUnits[0];
            }
        }

        /// <summary>Serialized as the unit name.</summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public DaltaNixUnit Unit { get => unit; set => Set(ref unit, value); }

        /// <summary>
        /// A null formula is replaced with an empty one; the renderer gets no value from an empty
        /// formula and leaves the LED dark.
        /// </summary>
        public ExpressionValue Formula { get => formula; set => Set(ref formula, value ?? new ExpressionValue()); }
        public bool Invert { get => invert; set => Set(ref invert, value); }
        /// <summary>
        /// Raises no change notification when replaced.
        /// </summary>
        public DaltaNixCondition OnCondition { get; set; }
        /// <summary>One rule per blink speed; an Always rule wins, otherwise the first whose condition passes.</summary>
        public List<DaltaNixBlinkRule> Blink { get; set; }

        /// <summary>Pads a settings file with fewer blink rules than speeds and clamps fields written by an older version.</summary>
        public void Normalize(int index)
        {
            // Index is not serialized, so it is restored from the list position on every load;
            // Title and the renderer's LedBits lookup both depend on it.
            Index = index;
            // Assigns the field directly, so no notification is raised during loading.
            formula = formula ?? new ExpressionValue();
            OnCondition = OnCondition ?? new DaltaNixCondition();
            var rules = Blink ?? new List<DaltaNixBlinkRule>();
            var speeds = new[] { DaltaNixBlinkSpeed.Slow, DaltaNixBlinkSpeed.Normal, DaltaNixBlinkSpeed.Fast };
            // Rebuilds Blink in Slow, Normal, Fast order from the first saved rule of each speed,
            // dropping nulls and duplicate speeds; saved [Fast] becomes [new, new, Fast rule].
            Blink = speeds.Select(speed => rules.FirstOrDefault(r => r != null && r.Speed == speed) ?? new DaltaNixBlinkRule()).ToList();
            for (int i = 0; i < speeds.Length; i++)
                Blink[i].Normalize(speeds[i]);
            // Repairs a saved unit that the saved source no longer offers.
            if (!AvailableUnits.Contains(Unit))
                Unit = AvailableUnits[0];
        }

        [JsonIgnore]
        public int Index { get; private set; }
        [JsonIgnore]
        public string Title => "LED " + (Index + 1);
        /// <summary>The label shown when not configuring - the label itself, or the data source when it is empty.</summary>
        [JsonIgnore]
        public string Summary => string.IsNullOrWhiteSpace(Label) ? DaltaNixTelemetry.Describe(Data) : Label;
        [JsonIgnore]
        public DaltaNixUnit[] AvailableUnits => DaltaNixTelemetry.UnitsFor(Data);
        /// <summary>
        /// False only when the sole unit is None, so unit choice is hidden for unitless sources.
        /// </summary>
        [JsonIgnore]
        public bool HasUnits => AvailableUnits.Length > 1 || AvailableUnits[0] != DaltaNixUnit.None;
        [JsonIgnore]
        public bool IsFormula => Data == DaltaNixData.Formula;
        [JsonIgnore]
        public bool IsFlag => DaltaNixTelemetry.Info(Data).Kind == DaltaNixKind.Flag;
        [JsonIgnore]
        public bool IsUsed => Data != DaltaNixData.None;
        /// <summary>
        /// Flags are lit by their value with optional inversion; every other source is lit by
        /// OnCondition, matching the renderer.
        /// </summary>
        [JsonIgnore]
        public bool ShowInvert => IsUsed && IsFlag;
        [JsonIgnore]
        public bool ShowCondition => IsUsed && !IsFlag;
    }

    /// <summary>
    /// Settings for one physical controller, matched to USB devices by serial number, plus runtime
    /// status that is not saved.
    /// </summary>
    public class DaltaNixControllerSettings : NotifyBase
    {
        private string serialNumber;
        private string name;
        private bool enabled = true;
        private int brightness = DaltaNixProtocol.DefaultBrightness;
        private int connectedUnits;
        private bool isConnected;
        private int firmwareVersion = -1;
        private bool testMode;

        /// <summary>When the 3 second brightness preview ends (DateTime.UtcNow ticks), or 0 if none - see OnControllerChanged.</summary>
        [JsonIgnore]
        internal long BrightnessPreviewUntil;
        public string SerialNumber { get => serialNumber; set { if (Set(ref serialNumber, value)) OnPropertyChanged(nameof(DisplayName)); } }
        public string Name { get => name; set { if (Set(ref name, value)) OnPropertyChanged(nameof(DisplayName)); } }
        public bool Enabled { get => enabled; set => Set(ref enabled, value); }
        /// <summary>
        /// Clamped to 0..MaxBrightness before storing, so -5 is stored as 0 and BrightnessText is
        /// refreshed only on a real change.
        /// </summary>
        public int Brightness { get => brightness; set { if (Set(ref brightness, Math.Max(0, Math.Min(DaltaNixProtocol.MaxBrightness, value)))) OnPropertyChanged(nameof(BrightnessText)); } }
        public List<DaltaNixLed> Leds { get; set; }

        /// <summary>Pads a settings file that predates the current LED count with unused LEDs.</summary>
        public void Normalize()
        {
            // Null entries are dropped, so any LEDs saved after a null move down one position.
            var saved = (Leds ?? new List<DaltaNixLed>()).Where(l => l != null).ToList();
            Leds = new List<DaltaNixLed>();
            // Always exactly LedCount LEDs. The renderer indexes DaltaNixProtocol.LedBits by each LED's
            // Index, so this count and that table must agree.
            for (int i = 0; i < DaltaNixProtocol.LedCount; i++)
            {
                // Saved LEDs past LedCount are discarded and missing ones become unused LEDs.
                var led = i < saved.Count ? saved[i] : new DaltaNixLed();
                led.Normalize(i);
                Leds.Add(led);
            }
        }
        [JsonIgnore]
        public string BrightnessText => ((int)Math.Round(Brightness * 100.0 / DaltaNixProtocol.MaxBrightness)) + "%";
        /// <summary>Number of USB devices found with this serial number; more than one shows the same data.</summary>
        [JsonIgnore]
        public int ConnectedUnits { get => connectedUnits; set { if (Set(ref connectedUnits, value)) { IsConnected = value > 0; OnPropertyChanged(nameof(StatusText)); } } }
        [JsonIgnore]
        public bool IsConnected { get => isConnected; private set { if (Set(ref isConnected, value)) OnPropertyChanged(nameof(StatusText)); } }
        /// <summary>-1 until the firmware answers, otherwise the version it reported.</summary>
        [JsonIgnore]
        public int FirmwareVersion { get => firmwareVersion; set { if (Set(ref firmwareVersion, value)) OnPropertyChanged(nameof(StatusText)); } }
        [JsonIgnore]
        public bool TestMode { get => testMode; set => Set(ref testMode, value); }
        [JsonIgnore]
        public string DisplayName => string.IsNullOrWhiteSpace(Name) ? "DaltaNix " + SerialNumber : Name;
        [JsonIgnore]
        public string StatusText
        {
            get
            {
                if (!IsConnected)
                    return "Disconnected";
                // Any version other than the required one counts as unusable; a negative value
                // means no answer yet.
                if (FirmwareVersion != DaltaNixProtocol.RequiredFirmwareVersion)
                    return FirmwareVersion >= 0
                        ? "Connected - unsupported firmware v" + FirmwareVersion + " (v1 required)"
                        : "Connected - firmware not responding";
                // A count of 0 cannot reach here because IsConnected would be false.
                return ConnectedUnits <= 1
                    ? "Connected - firmware v" + FirmwareVersion
                    : "Connected - firmware v" + FirmwareVersion + " - WARNING: " + ConnectedUnits +
                      " controllers share this serial number and show the same data";
            }
        }
    }
}
