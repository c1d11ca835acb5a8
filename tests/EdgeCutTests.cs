/*
 * EdgeCut.Add skips a curve that coincides with one already held, even when reversed, and skips a
 * point lying on a held curve. It still ORs the new out-of-plane flag into HasOutOfPlaneFaces. A
 * point off every held curve is added as a new curve.
 */
using SpaceClaim.Geometry;
using Xunit;

namespace SpaceClaim.Section.Tests
{
    public class EdgeCutTests
    {
        [Fact]
        public void AddDropsCoincidentCurvesAndCoveredPointsButMergesTheFlag()
        {
            var cut = new EdgeCut(new LineSegment(new Point3D(0, 0, 0), new Point3D(2, 0, 0)), false);

            // The same segment with swapped ends counts as coincident and is not stored twice.
            cut.Add(new LineSegment(new Point3D(2, 0, 0), new Point3D(0, 0, 0)), false);
            cut.Add(TrimmedCurve.Create(new PointGeometryCurve(new Point3D(1, 0, 0))), true);

            Assert.Single(cut.TrimmedCurves);
            Assert.True(cut.HasOutOfPlaneFaces);

            cut.Add(TrimmedCurve.Create(new PointGeometryCurve(new Point3D(1, 1, 0))), false);
            Assert.Equal(2, cut.TrimmedCurves.Length);
        }
    }
}
