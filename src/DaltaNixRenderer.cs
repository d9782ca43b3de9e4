/*
 * Builds one DaltaNixFrame from live telemetry and a controller's LEDs. Each used LED gets a
 * number from its telemetry source or its formula and is lit by its flag value or its condition. A
 * lit LED sets its bit in Leds and in at most one blink mask. Formula errors and unconvertible
 * results leave that LED dark without stopping the loop.
 */
using System;
using System.Globalization;
using GameReaderCommon;
using SimHub.Plugins.OutputPlugins.Dash.GLCDTemplating;
using SimHub.Plugins.OutputPlugins.Dash.TemplatingCommon;

namespace SimHubDaltaNix
{
    /// <summary>Turns live telemetry into the LED frame, using the LEDs' data sources or formulas.</summary>
    internal static class DaltaNixRenderer
    {
        public static DaltaNixFrame Render(StatusDataBase data, DaltaNixControllerSettings controller, NCalcEngineBase engine)
        {
            var frame = new DaltaNixFrame();
            foreach (var led in controller.Leds)
            {
                if (!led.IsUsed)
                    continue;
                // A missing telemetry value or failed formula gives null and the LED stays off.
                double? value = led.IsFormula ? ToNumber(Evaluate(engine, led.Formula, led.Title)) : DaltaNixTelemetry.Number(data, led.Data, led.Unit);
                if (value == null)
                    continue;
                // For flags any nonzero value means on and Invert flips it, so 0 with Invert
                // lights the LED.
                bool lit = led.IsFlag ? ((value.Value != 0) != led.Invert) : led.OnCondition.Test(value.Value);
                if (!lit)
                    continue;
                // Relies on Index being below LedBits' length, which Normalize's LedCount loop
                // provides.
                ushort bit = DaltaNixProtocol.LedBits[led.Index];
                frame.Leds |= bit;
                // An Always rule wins wherever it sits; otherwise the first passing When rule in
                // Slow, Normal, Fast order.
                var blink = led.Blink.Find(r => r.When == DaltaNixBlinkWhen.Always)
                         ?? led.Blink.Find(r => r.When == DaltaNixBlinkWhen.When && r.Condition.Test(value.Value));
                // No matching rule leaves the LED steadily lit.
                switch (blink?.Speed)
                {
                    case DaltaNixBlinkSpeed.Slow: frame.BlinkSlow |= bit; break;
                    case DaltaNixBlinkSpeed.Normal: frame.BlinkNormal |= bit; break;
                    case DaltaNixBlinkSpeed.Fast: frame.BlinkFast |= bit; break;
                }
            }
            return frame;
        }

        /// <summary>Evaluates an LED formula; never throws out of the render loop.</summary>
        private static object Evaluate(NCalcEngineBase engine, ExpressionValue formula, string context)
        {
            if (engine == null || formula == null || formula.ExpressionIsNullOrWhiteSpace)
                return null;
            try
            {
                return engine.ParseValue(formula, () => "DaltaNix " + context);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Converts a formula result to a number, or null when it is not one.</summary>
        private static double? ToNumber(object value)
        {
            // true is 1, a TimeSpan of 1:30 is 90 seconds, and "1.5" parses with invariant
            // culture.
            switch (value)
            {
                case null:
                    return null;
                case bool b:
                    return b ? 1 : 0;
                case TimeSpan span:
                    return span.TotalSeconds;
                case string s:
                    return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? (double?)parsed : null;
            }
            try
            {
                // Other numeric types convert here; anything not convertible returns null.
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
