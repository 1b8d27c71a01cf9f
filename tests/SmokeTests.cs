using VelviDor.Common.DataManipulation;
using Xunit;

namespace VelviDor.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void WellNameOfCalibratorPlaceholderIs00()
        {
            Assert.Equal("00", new CellEventArgs(0, 0).WellName);
        }
    }
}
