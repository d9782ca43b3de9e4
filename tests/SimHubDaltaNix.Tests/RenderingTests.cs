/*
 * Checks how LED settings and telemetry turn into a DaltaNixFrame, and how the renderer's pieces
 * read telemetry. Controller builds controller settings from a JSON LED list and calls Normalize,
 * which fills in the parts a rule leaves out. Render hands those settings, the telemetry (an empty
 * StatusDataBase by default) and an NCalc formula engine to DaltaNixRenderer. The theories then
 * test the parts one at a time: formula results, condition comparisons, gear parsing and unit
 * conversion.
 */
using System;
using GameReaderCommon;
using Newtonsoft.Json;
using SimHub.Plugins.OutputPlugins.Dash.TemplatingCommon;
using Xunit;

namespace SimHubDaltaNix.Tests
{
    public class RenderingTests
    {
        private static DaltaNixControllerSettings Controller(string ledsJson)
        {
            var controller = JsonConvert.DeserializeObject<DaltaNixControllerSettings>("{ \"SerialNumber\": \"A1\", \"Leds\": " + ledsJson + " }");
            controller.Normalize();
            return controller;
        }

        private static DaltaNixFrame Render(DaltaNixControllerSettings controller, StatusDataBase data = null) =>
            DaltaNixRenderer.Render(data ?? new StatusDataBase(), controller, new NCalcEngineBase());

        [Fact]
        public void RendersEveryKindOfRuleIntoOneFrame()
        {
            // Expected results with the data below: LED 1 is on, since 100 °C is 212 °F, inside
            // 200 to 220. LED 2 is on and blinks at Normal speed, since gear R reads -1. LED 3 is
            // on, since the limiter is off and the rule is inverted. LED 4 is off with flag 0. LED
            // 5 is off, since 6500 is below 7000. LEDs 6 to 8 are unset and off. LED 9 is on,
            // since 2 * 3 = 6. LED 10 is on because 150 is nonzero, but it does not blink, since
            // 150 is not above 200.
            var controller = Controller(@"[
                { ""Data"": ""WaterTemperature"", ""Unit"": ""Fahrenheit"",
                  ""OnCondition"": { ""Criteria1"": ""GreaterThan"", ""Value1"": 200, ""Operator"": ""And"", ""Criteria2"": ""LessThan"", ""Value2"": 220 } },
                { ""Data"": ""Gear"", ""OnCondition"": { ""Criteria1"": ""Equal"", ""Value1"": -1 },
                  ""Blink"": [ { ""Speed"": ""Normal"", ""When"": ""When"", ""Condition"": { ""Criteria1"": ""LessThan"", ""Value1"": 0 } } ] },
                { ""Data"": ""PitLimiter"", ""Invert"": true },
                { ""Data"": ""FlagYellow"" },
                { ""Data"": ""Rpm"", ""OnCondition"": { ""Criteria1"": ""GreaterOrEqual"", ""Value1"": 7000 } },
                {}, {}, {},
                { ""Data"": ""Formula"", ""Formula"": { ""Expression"": ""2 * 3"" }, ""OnCondition"": { ""Criteria1"": ""Equal"", ""Value1"": 6 },
                  ""Blink"": [ { ""Speed"": ""Slow"", ""When"": ""When"", ""Condition"": { ""Criteria1"": ""GreaterThan"", ""Value1"": 0 } },
                               { ""Speed"": ""Fast"", ""When"": ""Always"" } ] },
                { ""Data"": ""Speed"", ""Blink"": [ { ""Speed"": ""Slow"", ""When"": ""When"", ""Condition"": { ""Criteria1"": ""GreaterThan"", ""Value1"": 200 } } ] }
            ]");
            var data = new StatusDataBase
            {
                WaterTemperature = 100, TemperatureUnit = "C", Gear = "R", PitLimiterOn = 0,
                Flag_Yellow = 0, Rpms = 6500, SpeedKmh = 150
            };

            var frame = Render(controller, data);

            // LEDs 1-4 sit on bits 7..4; LED 9 on bit 8 and LED 10 on bit 9.
            Assert.Equal(0x00E0 | 0x0100 | 0x0200, frame.Leds);
            Assert.Equal(0x0040, frame.BlinkNormal);
            // The Always rule wins over the passing Slow rule listed before it.
            Assert.Equal(0x0100, frame.BlinkFast);
            // LED 9's Slow rule loses to Always and LED 10's Slow rule fails, so nothing blinks
            // slowly.
            Assert.Equal(0, frame.BlinkSlow);
        }

        [Theory]
        [InlineData("true", true)]
        [InlineData("false", false)]
        [InlineData("'2.5'", true)]
        [InlineData("'1,5'", false)]
        [InlineData("'abc'", false)]
        [InlineData("1 +", false)]
        [InlineData("  ", false)]
        public void FormulaResultsThatAreNotNumbersOrFailLeaveTheLedOff(string expression, bool lit)
        {
            // There is no OnCondition, so the LED lights when the formula gives a nonzero number.
            // True lights it, and the quoted '2.5' is read as a number. '1,5', 'abc', a parse
            // error and a blank expression all leave it dark. A lone LED 1 sits on bit 7, which
            // gives 0x0080.
            var controller = Controller("[ { \"Data\": \"Formula\", \"Formula\": { \"Expression\": " + JsonConvert.ToString(expression) + " } } ]");

            Assert.Equal(lit ? 0x0080 : 0, Render(controller).Leds);
        }

        [Theory]
        [InlineData(DaltaNixCriteria.Equal, 5, DaltaNixOperator.None, 5, true)]
        [InlineData(DaltaNixCriteria.LessThan, 5, DaltaNixOperator.None, 5, false)]
        [InlineData(DaltaNixCriteria.LessOrEqual, 5, DaltaNixOperator.None, 5, true)]
        [InlineData(DaltaNixCriteria.GreaterThan, 5, DaltaNixOperator.None, 5, false)]
        [InlineData(DaltaNixCriteria.GreaterOrEqual, 5, DaltaNixOperator.None, 5, true)]
        [InlineData(DaltaNixCriteria.GreaterThan, 5, DaltaNixOperator.Or, 1, true)]   // second: 1 < 2
        [InlineData(DaltaNixCriteria.GreaterThan, 5, DaltaNixOperator.And, 6, false)] // second: 6 < 2 fails
        [InlineData(DaltaNixCriteria.GreaterThan, 0, DaltaNixOperator.None, 1, true)] // second ignored without an operator
        [InlineData(DaltaNixCriteria.LessOrEqual, 5, DaltaNixOperator.Or, double.NaN, false)]
        public void ConditionComparesAndJoinsTheSecondComparison(DaltaNixCriteria criteria1, double value1, DaltaNixOperator op, double value, bool expected)
        {
            // The second comparison is always value < 2, so it passes only below 2. NaN fails
            // every comparison, so the last case is false even with Or.
            var condition = new DaltaNixCondition { Criteria1 = criteria1, Value1 = value1, Operator = op, Criteria2 = DaltaNixCriteria.LessThan, Value2 = 2 };

            Assert.Equal(expected, condition.Test(value));
        }

        [Theory]
        [InlineData(" n ", 0)]
        [InlineData("R", -1)]
        [InlineData("r2", -2)]
        [InlineData("3", 3)]
        [InlineData(null, null)]
        [InlineData("P", null)]
        public void GearNumberReadsNeutralReverseAndForwardGears(string gear, int? expected)
        {
            // Input is trimmed and case is ignored. N is neutral, 0. R alone is -1, and R with a
            // digit is that gear negated. Null and P give null.
            Assert.Equal(expected, DaltaNixTelemetry.GearNumber(gear));
        }

        /// <summary>
        /// TurboBar is in bar, so 1.5 gives 150 kPa. Track position is a fraction, so 0.25 gives 25
        /// percent. RpmPercent with MaxRpm left at 0 gives 0.
        /// </summary>
        [Theory]
        [InlineData(DaltaNixData.WaterTemperature, DaltaNixUnit.Celsius, 212, 100)]     // °F source, F read from TemperatureUnit
        [InlineData(DaltaNixData.Fuel, DaltaNixUnit.Litres, 1, 3.785411784)]            // gallons source
        [InlineData(DaltaNixData.Fuel, DaltaNixUnit.Gallons, 3.785411784, 3.785411784)] // already gallons
        [InlineData(DaltaNixData.OilPressure, DaltaNixUnit.Bar, 14.5037738, 1)]         // psi source
        [InlineData(DaltaNixData.TurboPressure, DaltaNixUnit.KPa, 1.5, 150)]
        [InlineData(DaltaNixData.TyrePressureFL, DaltaNixUnit.Bar, 29.00754760, 2)]     // no unit reads as psi
        [InlineData(DaltaNixData.TyrePressureFR, DaltaNixUnit.KPa, 2, 200)]             // "bar" source
        [InlineData(DaltaNixData.TyrePressureRL, DaltaNixUnit.Bar, 29.00754760, 2)]     // unknown unit reads as psi
        [InlineData(DaltaNixData.Speed, DaltaNixUnit.Mph, 50, 50)]
        [InlineData(DaltaNixData.RpmPercent, DaltaNixUnit.Percent, 0, 0)]               // MaxRpm 0 gives 0
        [InlineData(DaltaNixData.LapDistancePercent, DaltaNixUnit.Percent, 0.25, 25)]
        [InlineData(DaltaNixData.Hazard, DaltaNixUnit.None, 0, 0)]                      // only the left signal is on
        public void NumberConvertsToTheChosenUnit(DaltaNixData data, DaltaNixUnit unit, double raw, double expected)
        {
            // One frame serves every case, with raw fed to each source. SpeedKmh is set to twice
            // raw, so the Mph case shows that SpeedMph is the one read.
            var d = new StatusDataBase
            {
                TemperatureUnit = "°F", WaterTemperature = raw, FuelUnit = "Gallons", Fuel = raw,
                OilPressureUnit = "psi", OilPressure = raw, TurboBar = raw,
                TyrePressureFrontLeft = raw, TyrePressureFrontRight = raw, TyrePressureRearLeft = raw,
                TyrePressureUnit = data == DaltaNixData.TyrePressureFR ? "bar" : data == DaltaNixData.TyrePressureRL ? "atm" : null,
                SpeedMph = raw, SpeedKmh = raw * 2, Rpms = 5000, TrackPositionPercent = raw, TurnIndicatorLeft = 1
            };

            // Number returns a nullable double. Every case here expects a value, compared to six
            // decimal places.
            Assert.Equal(expected, DaltaNixTelemetry.Number(d, data, unit).Value, 6);
        }
    }
}
