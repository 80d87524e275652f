/*
 * Checks two WeightScaleBase helpers. The first is how Result counts warnings and errors and turns
 * them into text. The second is that CustomWeightScaleSettings reads back every name, value and
 * scope it writes as XML.
 */
using CylaLia.ProcessForce.WeightScaleBase;
using System.Linq;
using Xunit;

namespace CylaLia.Tests
{
    public class ResultTests
    {
        [Fact]
        public void WarningsDoNotFailSuccessButCount()
        {
            var result = new Result();
            // The third argument, true, makes this entry a warning: it counts, but Success stays
            // true.
            result.Add(new Error(5, "careful", true));
            Assert.True(result.Success);
            Assert.Equal(1, result.Count);
            result.Add(new Error(7, "broken"));
            Assert.False(result.Success);
            // ToString writes each entry as code.message on its own line, in the order the entries
            // were added.
            Assert.Equal("5.careful\n7.broken\n", result.ToString());
            Assert.Single(result.GetWarnings());
        }

        [Fact]
        public void DeserializeReadsEverySettingSerializeWrites()
        {
            var settings = new CustomWeightScaleSettings();
            settings.Parameters.Add(new CustomWeightScaleSetting { Name = "IPAddress", Scope = SettingScope.System, Value = "127.0.0.1" });
            settings.Parameters.Add(new CustomWeightScaleSetting { Name = "TCPPort", Scope = SettingScope.Client, Value = "4305" });
            // Serialized as an XML array of settings, with the scope enum written by name.
            string xml = settings.Serialize();
            Assert.Contains("<ArrayOfCustomWeightScaleSetting", xml);
            Assert.Contains("<Name>IPAddress</Name>", xml);
            Assert.Contains("<Value>127.0.0.1</Value>", xml);
            Assert.Contains("<Scope>System</Scope>", xml);
            Assert.Contains("<Name>TCPPort</Name>", xml);

            var read = CustomWeightScaleSettings.Deserialize(xml);
            // Order and all three fields survive the round trip.
            Assert.Equal(new[] { "IPAddress=127.0.0.1 System", "TCPPort=4305 Client" }, read.Parameters.Select(p => $"{p.Name}={p.Value} {p.Scope}"));
        }
    }
}
