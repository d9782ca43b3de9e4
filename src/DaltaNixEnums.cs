/*
 * Enumerations that name the choices a LED board rule is built from: the telemetry value it reads,
 * the unit shown with it, how its range is compared, how it is joined to another rule, and when
 * and how fast it blinks. Each member carries a DescriptionAttribute with its label text. The
 * settings control's EnumDescriptionConverter hands any enum value to DaltaNixTelemetry.Describe
 * for display. The settings control fills its criteria, operator and blink-when dropdowns with
 * Enum.GetValues, which lists members in ascending numeric order, so the numbers also fix the
 * order users see.
 */
using System;
using System.ComponentModel;

namespace SimHubDaltaNix
{
    /// <remarks>
    /// These enums are persisted in SimHub's plugin settings JSON, so their numeric values must
    /// never change. New values may only ever be appended.
    /// </remarks>
    public enum DaltaNixUnit
    {

        /// <summary>
        /// 0 is the default of any enum field, so a unit that is never set reads as None and is
        /// labelled with a dash.
        /// </summary>
        [Description("-")]
        None = 0,

        /// <summary>
        /// Rpm is 1 here, while DaltaNixData.Rpm is 2. The two enums share names but not numbers,
        /// so neither may be cast into the other.
        /// </summary>
        [Description("RPM")]
        Rpm = 1,

        /// <summary>
        /// Kmh and Mph sit on adjacent numbers, as do Litres and Gallons, and Celsius and
        /// Fahrenheit; each member's Description text is its label.
        /// </summary>
        [Description("km/h")]
        Kmh = 2,

        [Description("mph")]
        Mph = 3,

        [Description("Litres")]
        Litres = 4,

        [Description("Gallons")]
        Gallons = 5,

        [Description("%")]
        Percent = 6,

        [Description("°C")]
        Celsius = 7,

        [Description("°F")]
        Fahrenheit = 8,

        [Description("Bar")]
        Bar = 9,

        [Description("Psi")]
        Psi = 10,

        [Description("kPa")]
        KPa = 11,
        
        [Description("Metres")]
        Metres = 12,

        /// <summary>
        /// G is the last unit, at 13, so the next appended unit takes 14; the trailing comma after
        /// it lets a member be added without editing this line.
        /// </summary>
        [Description("G")]
        G = 13,

    }

    /// <summary>
    /// Every telemetry value a LED board rule can be driven by.
    /// </summary>
    /// <remarks>
    /// Persisted in the settings JSON - values must never change, only be appended.
    /// The <see cref="DescriptionAttribute"/> text is what the rule editor shows.
    /// </remarks>
    public enum DaltaNixData
    {

        /// <summary>
        /// None at 0, labelled "(not used)", is what an unset data field holds. The settings
        /// control builds its dropdown from DaltaNixTelemetry.All, grouped by its Category, not
        /// from Enum.GetValues on this enum.
        /// </summary>
        [Description("(not used)")]
        None = 0,

        // Car dynamics.
        [Description("Speed")]
        Speed = 1,

        [Description("RPM")]
        Rpm = 2,

        [Description("RPM %")]
        RpmPercent = 3,

        [Description("Gear")]
        Gear = 4,

        [Description("Throttle")]
        Throttle = 5,

        [Description("Brake")]
        Brake = 6,

        [Description("Clutch")]
        Clutch = 7,

        [Description("Brake bias")]
        BrakeBias = 8,

        [Description("Combined acceleration")]
        Acceleration = 9,

        // Car status.
        [Description("Fuel")]
        Fuel = 10,

        [Description("Fuel %")]
        FuelPercent = 11,

        [Description("Water temperature")]
        WaterTemperature = 12,

        [Description("Oil temperature")]
        OilTemperature = 13,

        [Description("Oil pressure")]
        OilPressure = 14,

        [Description("Turbo pressure")]
        TurboPressure = 15,

        [Description("ERS / KERS charge")]
        ErsCharge = 16,

        // Session / race position.
        [Description("Position")]
        Position = 17,

        [Description("Current lap")]
        CurrentLap = 18,

        [Description("Total laps")]
        TotalLaps = 19,

        [Description("Cars")]
        Cars = 20,

        [Description("Lap distance")]
        LapDistance = 21,

        /// <summary>
        /// Values with a percentage form keep both forms as separate members, for example Rpm (2)
        /// and RpmPercent (3), Fuel (10) and FuelPercent (11), LapDistance (21) and
        /// LapDistancePercent (22).
        /// </summary>
        [Description("Lap distance %")]
        LapDistancePercent = 22,

        // Environment.
        [Description("Air temperature")]
        AirTemperature = 23,

        [Description("Road temperature")]
        RoadTemperature = 24,

        // Tyres.
        [Description("Tyre pressure FL")]
        TyrePressureFL = 25,

        [Description("Tyre pressure FR")]
        TyrePressureFR = 26,

        [Description("Tyre pressure RL")]
        TyrePressureRL = 27,

        [Description("Tyre pressure RR")]
        TyrePressureRR = 28,

        /// <summary>
        /// Tyre members run FL, FR, RL, RR within each group: pressures 25 to 28, temperatures 29
        /// to 32, zone temperatures 33 to 44 in inner, middle, outer order per wheel, wear 45 to
        /// 48, and brake temperatures 49 to 52.
        /// </summary>
        [Description("Tyre temperature FL")]
        TyreTempFL = 29,

        [Description("Tyre temperature FR")]
        TyreTempFR = 30,

        [Description("Tyre temperature RL")]
        TyreTempRL = 31,

        [Description("Tyre temperature RR")]
        TyreTempRR = 32,

        [Description("Tyre temperature FL inner")]
        TyreTempFLInner = 33,

        [Description("Tyre temperature FL middle")]
        TyreTempFLMiddle = 34,

        [Description("Tyre temperature FL outer")]
        TyreTempFLOuter = 35,

        [Description("Tyre temperature FR inner")]
        TyreTempFRInner = 36,

        [Description("Tyre temperature FR middle")]
        TyreTempFRMiddle = 37,

        [Description("Tyre temperature FR outer")]
        TyreTempFROuter = 38,

        [Description("Tyre temperature RL inner")]
        TyreTempRLInner = 39,

        [Description("Tyre temperature RL middle")]
        TyreTempRLMiddle = 40,

        [Description("Tyre temperature RL outer")]
        TyreTempRLOuter = 41,

        [Description("Tyre temperature RR inner")]
        TyreTempRRInner = 42,

        [Description("Tyre temperature RR middle")]
        TyreTempRRMiddle = 43,

        [Description("Tyre temperature RR outer")]
        TyreTempRROuter = 44,

        [Description("Tyre wear FL")]
        TyreWearFL = 45,

        [Description("Tyre wear FR")]
        TyreWearFR = 46,

        [Description("Tyre wear RL")]
        TyreWearRL = 47,

        [Description("Tyre wear RR")]
        TyreWearRR = 48,

        [Description("Brake temperature FL")]
        BrakeTempFL = 49,

        [Description("Brake temperature FR")]
        BrakeTempFR = 50,

        [Description("Brake temperature RL")]
        BrakeTempRL = 51,

        [Description("Brake temperature RR")]
        BrakeTempRR = 52,

        // Session flags.
        [Description("Black flag")]
        FlagBlack = 53,

        [Description("Blue flag")]
        FlagBlue = 54,

        [Description("Green flag")]
        FlagGreen = 55,

        [Description("Yellow flag")]
        FlagYellow = 56,

        [Description("White flag")]
        FlagWhite = 57,

        [Description("Orange flag")]
        FlagOrange = 58,

        [Description("Checkered flag")]
        FlagCheckered = 59,

        // Car electronics / state.
        [Description("ABS active")]
        Abs = 60,

        [Description("Traction control active")]
        TractionControl = 61,

        [Description("Pit limiter")]
        PitLimiter = 62,

        [Description("In pit lane")]
        InPitLane = 63,

        [Description("In pit box")]
        InPit = 64,

        [Description("Ignition on")]
        Ignition = 65,

        [Description("Engine running")]
        EngineRunning = 66,

        [Description("Shift light (car redline)")]
        ShiftLight = 67,

        [Description("Turn indicator left")]
        TurnLeft = 68,

        [Description("Turn indicator right")]
        TurnRight = 69,

        /// <summary>
        /// TurnAny (70) is its own member beside TurnLeft (68) and TurnRight (69), so a single rule
        /// can select it without joining two rules through DaltaNixOperator.Or.
        /// </summary>
        [Description("Turn indicator any")]
        TurnAny = 70,

        [Description("Hazard lights")]
        Hazard = 71,

        [Description("Spotter: car left")]
        SpotterLeft = 72,

        [Description("Spotter: car right")]
        SpotterRight = 73,

        [Description("Handbrake")]
        Handbrake = 74,

        [Description("Fuel alert")]
        FuelAlert = 75,

        /// <summary>
        /// Formula, at 78, is the last value, so the next appended member takes 79.
        /// </summary>
        [Description("DRS available")]
        DrsAvailable = 76,

        [Description("DRS active")]
        DrsActive = 77,

        /// <summary>A SimHub property or a formula.</summary>
        [Description("SimHub property / formula")]
        Formula = 78

    }

    /// <summary>How a defined value range is interpreted.</summary>
    public enum DaltaNixKind
    {

        /// <summary>The usual continuous range.</summary>
        Number,

        /// <summary>A single exact value that means one gear.</summary>
        Gear,

        /// <summary>A single exact value that means a session flag is raised.</summary>
        Flag

    }

    /// <summary>How a rule's range decides whether it's triggered.</summary>
    public enum DaltaNixCriteria
    {

        /// <summary>
        /// Equal is 0, so a criteria field that is never set compares with "=". The settings
        /// control's CriteriaItems lists all five in numeric order, from "=" to "&gt;=".
        /// </summary>
        [Description("=")]
        Equal = 0,

        [Description("<")]
        LessThan = 1,

        [Description("<=")]
        LessOrEqual = 2,

        [Description(">")]
        GreaterThan = 3,

        [Description(">=")]
        GreaterOrEqual = 4

    }

    /// <summary>
    /// Labelled "-", "or" and "and". None is 0 and is what an unset field holds; the settings
    /// control's OperatorItems lists the three by numeric value.
    /// </summary>
    public enum DaltaNixOperator
    {

        [Description("-")]
        None = 0,

        [Description("or")]
        Or = 1,

        [Description("and")]
        And = 2

    }

    /// <summary>
    /// Never is 0, so an unset field means no blinking; BlinkWhenItems lists Never, Always and
    /// "When value is" in that order.
    /// </summary>
    public enum DaltaNixBlinkWhen
    {

        [Description("Never")]
        Never = 0,

        [Description("Always")]
        Always = 1,

        [Description("When value is")]
        When = 2

    }

    /// <summary>
    /// Off is 0, with the label "Don't blink", and is followed by Slow, Normal and Fast at 1 to 3;
    /// the settings control shown here exposes no item array for this enum.
    /// </summary>
    public enum DaltaNixBlinkSpeed
    {

        [Description("Don't blink")]
        Off = 0,

        [Description("Slow")]
        Slow = 1,

        [Description("Normal")]
        Normal = 2,

        [Description("Fast")]
        Fast = 3

    }

}
