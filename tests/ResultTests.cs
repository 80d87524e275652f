using CylaLia.ProcessForce.WeightScaleBase;
using System.IO;
using System.Xml.Serialization;
using Xunit;

namespace CylaLia.Tests
{
    public class ResultTests
    {
        [Fact]
        public void WarningsDoNotFailSuccessButCount()
        {
            var result = new Result();
            result.Add(new Error(5, "careful", true));
            Assert.True(result.Success);
            Assert.Equal(1, result.Count);
            result.Add(new Error(7, "broken"));
            Assert.False(result.Success);
            Assert.Equal("5.careful\n7.broken\n", result.ToString());
            Assert.Single(result.GetWarnings());
        }

        [Fact]
        public void SerializeWritesEverySetting()
        {
            var settings = new CustomWeightScaleSettings();
            settings.Parameters.Add(new CustomWeightScaleSetting { Name = "IPAddress", Scope = SettingScope.System, Value = "127.0.0.1" });
            settings.Parameters.Add(new CustomWeightScaleSetting { Name = "TCPPort", Scope = SettingScope.Client, Value = "4305" });
            string xml = settings.Serialize();
            Assert.Contains("<ArrayOfCustomWeightScaleSetting", xml);
            Assert.Contains("<Name>IPAddress</Name>", xml);
            Assert.Contains("<Value>127.0.0.1</Value>", xml);
            Assert.Contains("<Scope>System</Scope>", xml);
            Assert.Contains("<Name>TCPPort</Name>", xml);
        }

        [Fact]
        public void DeserializeReadsOneSetting()
        {
            // Deserialize reads a single setting, not the list Serialize writes.
            string xml;
            using (var w = new StringWriter())
            {
                new XmlSerializer(typeof(CustomWeightScaleSetting)).Serialize(w,
                    new CustomWeightScaleSetting { Name = "Port", Scope = SettingScope.Machine, Value = "COM4" });
                xml = w.ToString();
            }
            var setting = CustomWeightScaleSettings.Deserialize(xml);
            Assert.Equal("Port", setting.Name);
            Assert.Equal(SettingScope.Machine, setting.Scope);
            Assert.Equal("COM4", setting.Value);
        }
    }
}
