using Xunit;
namespace WaterStation.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Settings()
        {
            using (var station = new Station())
            {
                Assert.Equal("4", Common.SqliteConfig.GetConfig("RunIntervalHours"));
            }
        }
    }
}
