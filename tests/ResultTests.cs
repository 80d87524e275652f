using CylaLia.ProcessForce.WeightScaleBase;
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
    }
}
