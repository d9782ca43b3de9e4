/*
 * Checks that plugin settings survive a JSON round trip and that Normalize repairs what a partial
 * file leaves behind. Each test builds a DaltaNixControllerSettings, either directly or from JSON,
 * and calls Normalize where the LED list must be complete. It then reads back persisted and
 * computed properties.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Xunit;

namespace SimHubDaltaNix.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SettingsRoundTripAsJsonWithEnumsByName()
        {
            // Normalize fills Leds, each with a Formula and three Blink rules, which the lines
            // below index into.
            var controller = new DaltaNixControllerSettings { SerialNumber = "A1", Name = "Wheel", Brightness = 300, Enabled = false };
            controller.Normalize();
            controller.Leds[0].Data = DaltaNixData.Speed;
            controller.Leds[0].Unit = DaltaNixUnit.Mph;
            controller.Leds[0].Formula.Expression = "1 + 1";
            controller.Leds[0].Blink[2].When = DaltaNixBlinkWhen.Always;
            var settings = new DaltaNixPluginSettings { Controllers = new List<DaltaNixControllerSettings> { controller } };

            var json = JsonConvert.SerializeObject(settings);
            var read = JsonConvert.DeserializeObject<DaltaNixPluginSettings>(json).Controllers.Single();

            Assert.Contains("\"Data\":\"Speed\"", json);
            Assert.Contains("\"When\":\"Always\"", json);
            foreach (var computed in new[] { "StatusText", "DisplayName", "BrightnessText", "Title", "Summary", "Index", "HasSecond", "IsConnected", "ExpressionIsNullOrWhiteSpace" })
                Assert.DoesNotContain("\"" + computed + "\"", json);
            // Brightness was set to 300 and reads back as 255.
            Assert.Equal(("Wheel", 255, false), (read.Name, read.Brightness, read.Enabled));
            Assert.Equal((DaltaNixData.Speed, DaltaNixUnit.Mph, "1 + 1"), (read.Leds[0].Data, read.Leds[0].Unit, read.Leds[0].Formula.Expression));
            Assert.Equal(DaltaNixBlinkWhen.Always, read.Leds[0].Blink[2].When);
        }

        [Fact]
        public void NormalizeRepairsAnOlderFile()
        {
            var controller = JsonConvert.DeserializeObject<DaltaNixControllerSettings>(@"{ ""SerialNumber"": ""A1"", ""Leds"": [
                null,
                { ""Data"": ""WaterTemperature"", ""Unit"": ""Kmh"", ""Formula"": null,
                  ""Blink"": [ { ""Speed"": ""Fast"" }, null, { ""Speed"": ""Slow"", ""When"": ""Always"" }, { ""Speed"": ""Slow"" } ] },
                { ""Label"": ""Pit"" } ] }");

            // The null LED is dropped rather than defaulted: the WaterTemperature LED ends up at
            // index 0 and the Pit LED at 1. The list is then padded to 16 and renumbered.
            controller.Normalize();

            Assert.Equal(16, controller.Leds.Count);
            Assert.Equal(Enumerable.Range(0, 16), controller.Leds.Select(l => l.Index).ToArray());
            var led = controller.Leds[0];
            // Kmh does not fit a temperature, so the unit falls back to Celsius.
            Assert.Equal(DaltaNixUnit.Celsius, led.Unit);
            Assert.NotNull(led.Formula);
            // The blink rules end up as one per speed, in Slow, Normal, Fast order. The null is
            // dropped, and the second Slow rule is discarded while the first keeps its Always.
            // Fast is kept and the missing Normal is added.
            Assert.Equal(new[] { DaltaNixBlinkSpeed.Slow, DaltaNixBlinkSpeed.Normal, DaltaNixBlinkSpeed.Fast }, led.Blink.Select(r => r.Speed).ToArray());
            Assert.Equal(DaltaNixBlinkWhen.Always, led.Blink[0].When);
            Assert.All(led.Blink, r => Assert.NotNull(r.Condition));
            // A label becomes the summary, and an LED with no data reads "(not used)".
            Assert.Equal("Pit", controller.Leds[1].Summary);
            Assert.Equal("(not used)", controller.Leds[15].Summary);
        }

        [Fact]
        public void StatusTextFollowsConnectionAndFirmware()
        {
            var controller = new DaltaNixControllerSettings { SerialNumber = "A1" };
            Assert.Equal("Disconnected", controller.StatusText);

            // With one unit and the firmware value left at its default, the firmware counts as not
            // responding.
            controller.ConnectedUnits = 1;
            Assert.Equal("Connected - firmware not responding", controller.StatusText);

            controller.FirmwareVersion = 2;
            Assert.Equal("Connected - unsupported firmware v2 (v1 required)", controller.StatusText);

            controller.FirmwareVersion = 1;
            Assert.Equal("Connected - firmware v1", controller.StatusText);

            controller.ConnectedUnits = 2;
            Assert.Equal("Connected - firmware v1 - WARNING: 2 controllers share this serial number and show the same data", controller.StatusText);

            // Zero units shows Disconnected, even though a firmware version is still set.
            controller.ConnectedUnits = 0;
            Assert.Equal("Disconnected", controller.StatusText);
        }
    }
}
