/*
 * Builds a static catalogue of telemetry items, each with a category, kind and allowed units, and
 * reads any item from a SimHub StatusDataBase snapshot in the unit the caller picks. Number is the
 * main reader: it switches on the item, runs temperature, volume or pressure conversions through
 * private helpers, and hands unlisted items to Flag. Flag-kind items read as 1 or 0, and other
 * unlisted items read as null. The settings types derive from NotifyBase so bound editors see
 * changes. DaltaNixCondition tests a value against one or two comparisons, and DaltaNixBlinkRule
 * pairs a blink speed with such a condition.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.CompilerServices;

namespace SimHubDaltaNix
{
    /// <summary>
    /// Telemetry metadata grouped by SimHub's telemetry tree for the plugin editors.
    /// Values originate from StatusDataBase.
    /// </summary>
    internal static class DaltaNixTelemetry
    {
        /// <summary>
        /// Every catalogue entry that names one of these arrays holds the same array instance, so
        /// changing an element here would change the units of all those entries at once.
        /// </summary>
        private static readonly DaltaNixUnit[] NoUnit = { DaltaNixUnit.None };
        private static readonly DaltaNixUnit[] SpeedUnits = { DaltaNixUnit.Kmh, DaltaNixUnit.Mph };
        private static readonly DaltaNixUnit[] RpmUnits = { DaltaNixUnit.Rpm };
        private static readonly DaltaNixUnit[] PercentUnits = { DaltaNixUnit.Percent };
        private static readonly DaltaNixUnit[] VolumeUnits = { DaltaNixUnit.Litres, DaltaNixUnit.Gallons };
        private static readonly DaltaNixUnit[] TemperatureUnits = { DaltaNixUnit.Celsius, DaltaNixUnit.Fahrenheit };
        private static readonly DaltaNixUnit[] PressureUnits = { DaltaNixUnit.Bar, DaltaNixUnit.Psi, DaltaNixUnit.KPa };
        /// <summary>
        /// Holds the same three units as PressureUnits with Psi moved to the front; the order is
        /// the only difference between the two arrays.
        /// </summary>
        private static readonly DaltaNixUnit[] TyrePressureUnits = { DaltaNixUnit.Psi, DaltaNixUnit.Bar, DaltaNixUnit.KPa };
        private static readonly DaltaNixUnit[] MetreUnits = { DaltaNixUnit.Metres };
        private static readonly DaltaNixUnit[] GUnits = { DaltaNixUnit.G };

        /// <summary>
        /// All must stay below the unit arrays and above ByData. Static fields initialise in
        /// textual order, so moving All up would capture null unit arrays, and moving ByData up
        /// would read a null All. ToDictionary throws on a repeated DaltaNixData, so BuildCatalogue
        /// must add each value exactly once.
        /// </summary>
        public static readonly IReadOnlyList<DaltaNixDataInfo> All = BuildCatalogue();
        /// <summary>
        /// Backs Info; an item missing from the catalogue has no key here and Info answers with the
        /// None entry instead.
        /// </summary>
        private static readonly Dictionary<DaltaNixData, DaltaNixDataInfo> ByData = All.ToDictionary(i => i.Data);

        /// <summary>
        /// The list order becomes the order of All, so items appear grouped by the category of the
        /// Add call that registered them, even where one category spans several calls.
        /// </summary>
        private static List<DaltaNixDataInfo> BuildCatalogue()
        {
            var list = new List<DaltaNixDataInfo>();
            // One call registers any number of items that share a category, kind and unit array,
            // creating one info object per item.
            void Add(string category, DaltaNixKind kind, DaltaNixUnit[] units, params DaltaNixData[] items) =>
                list.AddRange(items.Select(d => new DaltaNixDataInfo {
                    Data = d, Category = category, Kind = kind, Units = units }));

            // The None entry must exist because Info falls back to ByData[None]; without it, Info
            // would throw KeyNotFoundException for any unregistered item.
            Add("", DaltaNixKind.Number, NoUnit, DaltaNixData.None);
            Add("Car", DaltaNixKind.Number, SpeedUnits, DaltaNixData.Speed);
            Add("Car", DaltaNixKind.Number, RpmUnits, DaltaNixData.Rpm);
            Add("Car", DaltaNixKind.Number, PercentUnits, DaltaNixData.RpmPercent);
            // Gear has its own kind, but Number still yields it as a number through GearNumber.
            Add("Car", DaltaNixKind.Gear, NoUnit, DaltaNixData.Gear);
            Add("Car", DaltaNixKind.Number, PercentUnits, DaltaNixData.Throttle, DaltaNixData.Brake, DaltaNixData.Clutch, DaltaNixData.BrakeBias);
            Add("Car", DaltaNixKind.Number, GUnits, DaltaNixData.Acceleration);
            Add("Engine", DaltaNixKind.Number, VolumeUnits, DaltaNixData.Fuel);
            Add("Engine", DaltaNixKind.Number, PercentUnits, DaltaNixData.FuelPercent);
            Add("Engine", DaltaNixKind.Number, TemperatureUnits, DaltaNixData.WaterTemperature, DaltaNixData.OilTemperature);
            Add("Engine", DaltaNixKind.Number, PressureUnits, DaltaNixData.OilPressure, DaltaNixData.TurboPressure);
            Add("Engine", DaltaNixKind.Number, PercentUnits, DaltaNixData.ErsCharge);
            Add("Race", DaltaNixKind.Number, NoUnit, DaltaNixData.Position, DaltaNixData.CurrentLap, DaltaNixData.TotalLaps, DaltaNixData.Cars);
            Add("Race", DaltaNixKind.Number, MetreUnits, DaltaNixData.LapDistance);
            Add("Race", DaltaNixKind.Number, PercentUnits, DaltaNixData.LapDistancePercent);
            Add("Weather", DaltaNixKind.Number, TemperatureUnits,
                DaltaNixData.AirTemperature, DaltaNixData.RoadTemperature);
            Add("Tyres and brakes", DaltaNixKind.Number, TyrePressureUnits,
                DaltaNixData.TyrePressureFL, DaltaNixData.TyrePressureFR,
                DaltaNixData.TyrePressureRL, DaltaNixData.TyrePressureRR);
            Add("Tyres and brakes", DaltaNixKind.Number, TemperatureUnits,
                DaltaNixData.TyreTempFL, DaltaNixData.TyreTempFR,
                DaltaNixData.TyreTempRL, DaltaNixData.TyreTempRR,
                DaltaNixData.TyreTempFLInner, DaltaNixData.TyreTempFLMiddle, DaltaNixData.TyreTempFLOuter,
                DaltaNixData.TyreTempFRInner, DaltaNixData.TyreTempFRMiddle, DaltaNixData.TyreTempFROuter,
                DaltaNixData.TyreTempRLInner, DaltaNixData.TyreTempRLMiddle, DaltaNixData.TyreTempRLOuter,
                DaltaNixData.TyreTempRRInner, DaltaNixData.TyreTempRRMiddle, DaltaNixData.TyreTempRROuter);
            Add("Tyres and brakes", DaltaNixKind.Number, PercentUnits,
                DaltaNixData.TyreWearFL, DaltaNixData.TyreWearFR,
                DaltaNixData.TyreWearRL, DaltaNixData.TyreWearRR);
            Add("Tyres and brakes", DaltaNixKind.Number, TemperatureUnits,
                DaltaNixData.BrakeTempFL, DaltaNixData.BrakeTempFR,
                DaltaNixData.BrakeTempRL, DaltaNixData.BrakeTempRR);
            // Number relies on the Flag kind to turn these items into 1 or 0, so an item added
            // here also needs an arm in Flag or it will always read false.
            Add("Indicators", DaltaNixKind.Flag, NoUnit, DaltaNixData.FlagBlack, DaltaNixData.FlagBlue,
                DaltaNixData.FlagGreen, DaltaNixData.FlagYellow, DaltaNixData.FlagWhite,
                DaltaNixData.FlagOrange, DaltaNixData.FlagCheckered,
                DaltaNixData.Abs, DaltaNixData.TractionControl, DaltaNixData.PitLimiter,
                DaltaNixData.InPitLane, DaltaNixData.InPit, DaltaNixData.Ignition,
                DaltaNixData.EngineRunning, DaltaNixData.ShiftLight, DaltaNixData.TurnLeft,
                DaltaNixData.TurnRight, DaltaNixData.TurnAny, DaltaNixData.Hazard,
                DaltaNixData.SpotterLeft, DaltaNixData.SpotterRight,
                DaltaNixData.Handbrake, DaltaNixData.FuelAlert, DaltaNixData.DrsAvailable,
                DaltaNixData.DrsActive);
            // Formula is a Number-kind item with no case in Number and is not a flag, so Number
            // returns null for it.
            Add("SimHub", DaltaNixKind.Number, NoUnit, DaltaNixData.Formula);
            return list;
        }

        /// <summary>
        /// Unknown items resolve to the None entry, whose units are NoUnit and whose kind is
        /// Number.
        /// </summary>
        public static DaltaNixDataInfo Info(DaltaNixData data) =>
            ByData.TryGetValue(data, out var info) ? info : ByData[DaltaNixData.None];
        /// <summary>
        /// Returns the shared unit array itself, not a copy.
        /// </summary>
        public static DaltaNixUnit[] UnitsFor(DaltaNixData data) => Info(data).Units;

        /// <summary>
        /// Finds the enum field named by the value and returns its DescriptionAttribute text,
        /// falling back to the plain name. An undefined numeric value such as 99 has no matching
        /// field, so GetField returns null and the text "99" is returned.
        /// </summary>
        public static string Describe(Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            return (field?.GetCustomAttribute(typeof(DescriptionAttribute)) as DescriptionAttribute)
                ?.Description ?? value.ToString();
        }

        /// <summary>
        /// The unit argument only matters for speed, temperature, volume and pressure items; every
        /// other item ignores it. A null result means the item has no numeric reading.
        /// </summary>
        public static double? Number(GameReaderCommon.StatusDataBase d, DaltaNixData data, DaltaNixUnit unit)
        {
            switch (data)
            {
                // Any unit other than Mph, including None, yields km/h.
                case DaltaNixData.Speed: return unit == DaltaNixUnit.Mph ? d.SpeedMph : d.SpeedKmh;
                case DaltaNixData.Rpm: return d.Rpms;
                // A MaxRpm of zero or less returns 0 rather than dividing by it.
                case DaltaNixData.RpmPercent: return d.MaxRpm > 0 ? d.Rpms / d.MaxRpm * 100 : 0;
                // Gear text that GearNumber cannot parse yields null rather than 0, so neutral (0)
                // stays distinct from unknown.
                case DaltaNixData.Gear: return GearNumber(d.Gear) is int gear ? gear : (double?)null;
                case DaltaNixData.Throttle: return d.Throttle;
                case DaltaNixData.Brake: return d.Brake;
                case DaltaNixData.Clutch: return d.Clutch;
                case DaltaNixData.BrakeBias: return d.BrakeBias;
                case DaltaNixData.Acceleration: return d.GlobalAccelerationG;
                case DaltaNixData.Fuel: return Volume(d.Fuel, d.FuelUnit, unit);
                case DaltaNixData.FuelPercent: return d.FuelPercent;
                case DaltaNixData.WaterTemperature: return Temperature(d.WaterTemperature, d.TemperatureUnit, unit);
                case DaltaNixData.OilTemperature: return Temperature(d.OilTemperature, d.TemperatureUnit, unit);
                // The oil pressure source unit can be psi or kPa, so it goes through ToBar first;
                // TurboBar is already in bar and goes to Pressure directly.
                case DaltaNixData.OilPressure: return Pressure(ToBar(d.OilPressure, d.OilPressureUnit), unit);
                case DaltaNixData.TurboPressure: return Pressure(d.TurboBar, unit);
                case DaltaNixData.ErsCharge: return d.ERSPercent;
                case DaltaNixData.Position: return d.Position;
                case DaltaNixData.CurrentLap: return d.CurrentLap;
                case DaltaNixData.TotalLaps: return d.TotalLaps;
                case DaltaNixData.Cars: return d.OpponentsCount;
                case DaltaNixData.LapDistance: return d.TrackPositionMeters;
                // The track position fraction is scaled by 100, so 0.25 becomes 25.
                case DaltaNixData.LapDistancePercent: return d.TrackPositionPercent * 100;
                case DaltaNixData.AirTemperature: return Temperature(d.AirTemperature, d.TemperatureUnit, unit);
                case DaltaNixData.RoadTemperature: return Temperature(d.RoadTemperature, d.TemperatureUnit, unit);
                // Tyre pressures go through TyrePressure, which treats a missing source unit as
                // psi instead of bar.
                case DaltaNixData.TyrePressureFL: return TyrePressure(d.TyrePressureFrontLeft, d.TyrePressureUnit, unit);
                case DaltaNixData.TyrePressureFR: return TyrePressure(d.TyrePressureFrontRight, d.TyrePressureUnit, unit);
                case DaltaNixData.TyrePressureRL: return TyrePressure(d.TyrePressureRearLeft, d.TyrePressureUnit, unit);
                case DaltaNixData.TyrePressureRR: return TyrePressure(d.TyrePressureRearRight, d.TyrePressureUnit, unit);
                case DaltaNixData.TyreTempFL: return Temperature(d.TyreTemperatureFrontLeft, d.TemperatureUnit, unit);
                case DaltaNixData.TyreTempFR: return Temperature(d.TyreTemperatureFrontRight, d.TemperatureUnit, unit);
                case DaltaNixData.TyreTempRL: return Temperature(d.TyreTemperatureRearLeft, d.TemperatureUnit, unit);
                case DaltaNixData.TyreTempRR: return Temperature(d.TyreTemperatureRearRight, d.TemperatureUnit, unit);
                case DaltaNixData.TyreTempFLInner: return Temperature(d.TyreTemperatureFrontLeftInner, d.TemperatureUnit, unit);
                case DaltaNixData.TyreTempFLMiddle: return Temperature(d.TyreTemperatureFrontLeftMiddle, d.TemperatureUnit, unit);
                case DaltaNixData.TyreTempFLOuter: return Temperature(d.TyreTemperatureFrontLeftOuter, d.TemperatureUnit, unit);
                case DaltaNixData.TyreTempFRInner: return Temperature(d.TyreTemperatureFrontRightInner, d.TemperatureUnit, unit);
                case DaltaNixData.TyreTempFRMiddle: return Temperature(d.TyreTemperatureFrontRightMiddle, d.TemperatureUnit, unit);
                case DaltaNixData.TyreTempFROuter: return Temperature(d.TyreTemperatureFrontRightOuter, d.TemperatureUnit, unit);
                case DaltaNixData.TyreTempRLInner: return Temperature(d.TyreTemperatureRearLeftInner, d.TemperatureUnit, unit);
                case DaltaNixData.TyreTempRLMiddle: return Temperature(d.TyreTemperatureRearLeftMiddle, d.TemperatureUnit, unit);
                case DaltaNixData.TyreTempRLOuter: return Temperature(d.TyreTemperatureRearLeftOuter, d.TemperatureUnit, unit);
                case DaltaNixData.TyreTempRRInner: return Temperature(d.TyreTemperatureRearRightInner, d.TemperatureUnit, unit);
                case DaltaNixData.TyreTempRRMiddle: return Temperature(d.TyreTemperatureRearRightMiddle, d.TemperatureUnit, unit);
                case DaltaNixData.TyreTempRROuter: return Temperature(d.TyreTemperatureRearRightOuter, d.TemperatureUnit, unit);
                // Tyre wear passes through unconverted, since its only unit is percent.
                case DaltaNixData.TyreWearFL: return d.TyreWearFrontLeft;
                case DaltaNixData.TyreWearFR: return d.TyreWearFrontRight;
                case DaltaNixData.TyreWearRL: return d.TyreWearRearLeft;
                case DaltaNixData.TyreWearRR: return d.TyreWearRearRight;
                case DaltaNixData.BrakeTempFL: return Temperature(d.BrakeTemperatureFrontLeft, d.TemperatureUnit, unit);
                case DaltaNixData.BrakeTempFR: return Temperature(d.BrakeTemperatureFrontRight, d.TemperatureUnit, unit);
                case DaltaNixData.BrakeTempRL: return Temperature(d.BrakeTemperatureRearLeft, d.TemperatureUnit, unit);
                case DaltaNixData.BrakeTempRR: return Temperature(d.BrakeTemperatureRearRight, d.TemperatureUnit, unit);
                default:
                    // Reached by flags, None and any item without a case; only Flag-kind items
                    // give a number here.
                    return Info(data).Kind != DaltaNixKind.Flag ? (double?)null : (Flag(d, data) ? 1 : 0);
            }
        }

        /// <summary>
        /// Most telemetry fields count as on when nonzero; ShiftLight and Handbrake need a value
        /// above zero, so a negative reading is off. TurnAny needs either indicator and Hazard
        /// needs both, and any non-flag item returns false.
        /// </summary>
        public static bool Flag(GameReaderCommon.StatusDataBase d, DaltaNixData data) => data switch {
            DaltaNixData.FlagBlack => d.Flag_Black != 0,
            DaltaNixData.FlagBlue => d.Flag_Blue != 0,
            DaltaNixData.FlagGreen => d.Flag_Green != 0,
            DaltaNixData.FlagYellow => d.Flag_Yellow != 0,
            DaltaNixData.FlagWhite => d.Flag_White != 0,
            DaltaNixData.FlagOrange => d.Flag_Orange != 0,
            DaltaNixData.FlagCheckered => d.Flag_Checkered != 0,
            DaltaNixData.Abs => d.ABSActive != 0,
            DaltaNixData.TractionControl => d.TCActive != 0,
            DaltaNixData.PitLimiter => d.PitLimiterOn != 0,
            DaltaNixData.InPitLane => d.IsInPitLane != 0,
            DaltaNixData.InPit => d.IsInPit != 0,
            DaltaNixData.Ignition => d.EngineIgnitionOn != 0,
            DaltaNixData.EngineRunning => d.EngineStarted != 0,
            DaltaNixData.ShiftLight => d.CarSettings_RPMRedLineReached > 0,
            DaltaNixData.TurnLeft => d.TurnIndicatorLeft != 0,
            DaltaNixData.TurnRight => d.TurnIndicatorRight != 0,
            DaltaNixData.TurnAny => d.TurnIndicatorLeft != 0 || d.TurnIndicatorRight != 0,
            DaltaNixData.Hazard => d.TurnIndicatorLeft != 0 && d.TurnIndicatorRight != 0,
            DaltaNixData.SpotterLeft => d.SpotterCarLeft != 0,
            DaltaNixData.SpotterRight => d.SpotterCarRight != 0,
            DaltaNixData.Handbrake => d.Handbrake > 0,
            DaltaNixData.FuelAlert => d.CarSettings_FuelAlertActive != 0,
            DaltaNixData.DrsAvailable => d.DRSAvailable != 0,
            DaltaNixData.DrsActive => d.DRSEnabled != 0,
            _ => false };

        /// <summary>
        /// Null and surrounding spaces are tolerated and case is ignored: " n " gives 0, "R" gives
        /// -1, "r2" gives -2, "3" gives 3, while "P" or an empty string gives null.
        /// </summary>
        public static int? GearNumber(string gear)
        {
            gear = (gear ?? string.Empty).Trim().ToUpperInvariant();
            if (gear == "N") return 0;
            if (gear == "R") return -1;
            if (gear.StartsWith("R") && int.TryParse(gear.Substring(1), out var reverse)) return -reverse;
            return int.TryParse(gear, out var value) ? value : (int?)null;
        }

        private static double Temperature(double value, string sourceUnit, DaltaNixUnit target)
        {
            // The source is taken as Fahrenheit when its unit text contains an uppercase F; a null
            // or empty unit counts as Celsius.
            bool sourceFahrenheit = !string.IsNullOrEmpty(sourceUnit) && sourceUnit.IndexOf('F') >= 0;
            // 100 °C with a Fahrenheit target gives 100 * 9 / 5 + 32 = 212, and the next line
            // turns 212 °F back into 100 °C. A target that is neither unit, or that already
            // matches the source, returns the value unchanged.
            if (target == DaltaNixUnit.Fahrenheit && !sourceFahrenheit) return value * 9d / 5 + 32;
            if (target == DaltaNixUnit.Celsius && sourceFahrenheit) return (value - 32) * 5d / 9;
            return value;
        }

        /// <summary>
        /// Litres in one US gallon, and psi in one bar; Volume, ToBar and Pressure all share these
        /// factors.
        /// </summary>
        private const double LitresPerGallon = 3.785411784;
        private const double PsiPerBar = 14.5037738;

        private static double Volume(double value, string sourceUnit, DaltaNixUnit target)
        {
            // A unit containing "gal" in any case marks the source as gallons; otherwise it is
            // taken as litres. For example, 10 litres with a Gallons target gives about 2.64.
            bool sourceGallons = !string.IsNullOrEmpty(sourceUnit) && sourceUnit.IndexOf("gal", StringComparison.OrdinalIgnoreCase) >= 0;
            if (target == DaltaNixUnit.Gallons && !sourceGallons) return value / LitresPerGallon;
            if (target == DaltaNixUnit.Litres && sourceGallons) return value * LitresPerGallon;
            return value;
        }

        /// <summary>
        /// An empty or unrecognised unit is assumed to already be bar. Psi is divided by PsiPerBar,
        /// so 30 psi gives about 2.07 bar, and kPa is divided by 100 because one bar is 100 kPa.
        /// </summary>
        private static double ToBar(double value, string sourceUnit)
        {
            if (string.IsNullOrEmpty(sourceUnit)) return value;
            if (sourceUnit.IndexOf("psi", StringComparison.OrdinalIgnoreCase) >= 0) return value / PsiPerBar;
            if (sourceUnit.IndexOf("kpa", StringComparison.OrdinalIgnoreCase) >= 0) return value / 100.0;
            return value;
        }

        /// <summary>
        /// Unlike ToBar, an empty source unit is read as psi here.
        /// </summary>
        private static double TyrePressure(double value, string sourceUnit, DaltaNixUnit target)
        {
            double bar = string.IsNullOrEmpty(sourceUnit) ? value / PsiPerBar : ToBar(value, sourceUnit);
            // A non-empty unit naming none of bar, psi or kPa would be passed through by ToBar as
            // bar, so this overrides it and treats the value as psi too. For example, 30 with unit
            // "x" becomes about 2.07 bar, and a Psi target turns it back into 30.
            if (!string.IsNullOrEmpty(sourceUnit) && sourceUnit.IndexOf("bar", StringComparison.OrdinalIgnoreCase) < 0 && sourceUnit.IndexOf("psi", StringComparison.OrdinalIgnoreCase) < 0 && sourceUnit.IndexOf("kpa", StringComparison.OrdinalIgnoreCase) < 0)
                bar = value / PsiPerBar;
            return Pressure(bar, target);
        }

        /// <summary>
        /// Psi multiplies by PsiPerBar and KPa by 100; Bar and any other target return the bar
        /// value unchanged.
        /// </summary>
        private static double Pressure(double bar, DaltaNixUnit target) => target switch {
            DaltaNixUnit.Psi => bar * PsiPerBar, DaltaNixUnit.KPa => bar * 100, _ => bar };
    }
    /// <summary>Small notification base used by all settings objects.</summary>
    public abstract class NotifyBase : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised with the property name only when a value actually changes through Set, or when a
        /// setter calls OnPropertyChanged for a dependent property.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        /// <summary>
        /// Returns false without raising anything when the new value equals the old one, so callers
        /// can chain dependent notifications only on a real change, as Operator does for HasSecond.
        /// </summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }

    /// <summary>
    /// Controllers starts as an empty list, so a new settings object has no null list to guard
    /// against.
    /// </summary>
    public class DaltaNixPluginSettings
    {
        public List<DaltaNixControllerSettings> Controllers { get; set; } = new List<DaltaNixControllerSettings>();
    }

    /// <summary>
    /// Holds one or two comparisons against fixed reference values, joined by an optional operator.
    /// </summary>
    public class DaltaNixCondition : NotifyBase
    {
        /// <summary>
        /// StringEnumConverter stores enum names in the JSON rather than numbers, so renaming an
        /// enum member stops saved text from matching it.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public DaltaNixCriteria Criteria1 { get => criteria1; set => Set(ref criteria1, value); }
        public double Value1 { get => value1; set => Set(ref value1, value); }
        [JsonConverter(typeof(StringEnumConverter))]
        public DaltaNixOperator Operator
        {
            get => op;
            // HasSecond is derived from Operator, so its change is announced only when Operator
            // really changes.
            set { if (Set(ref op, value)) OnPropertyChanged(nameof(HasSecond)); }
        }
        [JsonConverter(typeof(StringEnumConverter))]
        public DaltaNixCriteria Criteria2 { get => criteria2; set => Set(ref criteria2, value); }
        public double Value2 { get => value2; set => Set(ref value2, value); }
        /// <summary>
        /// HasSecond is computed from Operator, so it is kept out of the JSON.
        /// </summary>
        [JsonIgnore]
        public bool HasSecond => Operator != DaltaNixOperator.None;

        /// <summary>
        /// With these defaults, a fresh condition tests value &gt; 0, and its second comparison,
        /// once enabled, is value &lt; 0.
        /// </summary>
        private DaltaNixCriteria criteria1 = DaltaNixCriteria.GreaterThan;
        private double value1;
        private DaltaNixOperator op;
        private DaltaNixCriteria criteria2 = DaltaNixCriteria.LessThan;
        private double value2;

        /// <summary>
        /// With Criteria1 GreaterThan 50, Or, and Criteria2 LessThan 10, a value of 5 passes and 30
        /// fails. With And, both must hold; any other operator, including None, ignores the second
        /// comparison even if it is filled in.
        /// </summary>
        public bool Test(double value)
        {
            bool first = Compare(value, Criteria1, Value1);
            switch (Operator)
            {
                case DaltaNixOperator.Or: return first || Compare(value, Criteria2, Value2);
                case DaltaNixOperator.And: return first && Compare(value, Criteria2, Value2);
                default: return first;
            }
        }

        /// <summary>
        /// Equal uses exact double equality, so a computed 0.1 + 0.2 does not equal 0.3. Any
        /// criteria value not listed falls through to &gt;=.
        /// </summary>
        private static bool Compare(double value, DaltaNixCriteria criteria, double reference) => criteria switch
        {
            DaltaNixCriteria.Equal => value == reference,
            DaltaNixCriteria.LessThan => value < reference,
            DaltaNixCriteria.LessOrEqual => value <= reference,
            DaltaNixCriteria.GreaterThan => value > reference,
            _ => value >= reference
        };
    }

    /// <summary>
    /// Ties a blink speed to either a fixed mode or a condition that the When setting chooses.
    /// </summary>
    public class DaltaNixBlinkRule : NotifyBase
    {
        /// <summary>
        /// Speed is a plain auto-property and raises no change event, unlike When.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public DaltaNixBlinkSpeed Speed { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public DaltaNixBlinkWhen When { get => @when; set { if (Set(ref @when, value)) OnPropertyChanged(nameof(HasCondition)); } }
        public DaltaNixCondition Condition { get; set; }
        [JsonIgnore] public bool HasCondition => When == DaltaNixBlinkWhen.When;
        /// <summary>
        /// Uses the speed's Description text in lower case, so a description of "Fast" would give
        /// "Blink fast".
        /// </summary>
        [JsonIgnore] public string Title => "Blink " + DaltaNixTelemetry.Describe(Speed).ToLowerInvariant();

        private DaltaNixBlinkWhen @when;
        /// <summary>
        /// Always overwrites Speed, but keeps an existing Condition and only creates a default one
        /// when it is null, so later reads of Condition need no null check.
        /// </summary>
        public void Normalize(DaltaNixBlinkSpeed speed) { Speed = speed; Condition ??= new DaltaNixCondition(); }
    }
}
