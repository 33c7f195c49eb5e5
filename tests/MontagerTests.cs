using MiteRex.Properties;
using Xunit;

namespace MiteRex.Tests
{
    public class MontagerTests
    {
        [Fact]
        public void CalculatePositionsLaysOutTheGridXOuterYInner()
        {
            var m = new Montager();
            m.CalculatePositions(2, 3, new decimal[] { 10, 5 }, new decimal[] { 100, 200 });

            Assert.Equal(6, m.maxPosition);
            Assert.Equal(new decimal[] { 100, 210 }, m.GetPositionPoints(2));
            Assert.Equal(new decimal[] { 110, 200 }, m.GetPositionPoints(3));
            m.SetPosition(4);
            Assert.Equal(new decimal[] { 110, 210 }, m.PositionNext());
            Assert.Equal(new decimal[] { 100, 205 }, m.PositionNext());
        }
    }
}
