/*
 * HatchLine.ContainsPoint is true strictly inside the segment, and false at an end point or off
 * the line.
 */
using SpaceClaim.Geometry;
using Xunit;

namespace SpaceClaim.Section.Tests
{
    public class HatchLineTests
    {
        [Fact]
        public void ContainsPointOnlyInsideTheSegment()
        {
            var line = new HatchLine(new Point3D(0, 0, 0), new Point3D(2, 0, 0));

            Assert.True(line.ContainsPoint(new Point3D(1, 0, 0)));
            Assert.False(line.ContainsPoint(new Point3D(2, 0, 0)));
            Assert.False(line.ContainsPoint(new Point3D(1, 0.5, 0)));
        }
    }
}
