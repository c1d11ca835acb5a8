/*
 * Checks the hatch lines CrossHatching computes for a planar section. Solid lines must span only
 * the section's material, and surface lines appear only for the Graphics type when the plane lies
 * on a face. The line set is recomputed after a change of angle, spacing or phase, and kept when a
 * value is set to what it already was. Other tests cover ignored solid lines, the automatic
 * spacing when zero is given, the trailing gap, and a section with no cuts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SpaceClaim.Geometry;
using Xunit;
using static SpaceClaim.Section.Tests.Bodies;

namespace SpaceClaim.Section.Tests
{
    public class HatchingTests
    {
        /// <summary>
        /// Passes false for the flag that IgnoredSolidLinesAreOnlyCounted sets to true to ignore
        /// solid lines.
        /// </summary>
        private static CrossHatching Hatch(PlanarSection section, CrossHatchingType type, double angle, double spacing) =>
            new CrossHatching(section, type, 0, false, spacing) { Angle = angle };

        private static IEnumerable<Point3D> Samples(HatchLine line) =>
            Enumerable.Range(1, 9).Select(i => line.Start + i / 10.0 * (line.End - line.Start));

        [Fact]
        public void ABlockCutThroughItsMiddleHatchesInsideTheSectionOnly()
        {
            PlanarSection section = SectionManager.DemandPlanarSection(InDocument(Block(2, 1, 1)), Horizontal(0.5));
            CrossHatching hatching = Hatch(section, CrossHatchingType.Drafting, 0.3, 0.1);
            // Counts HatchingCalculated to show the first read computes the lines exactly once.
            int calculated = 0;
            hatching.HatchingCalculated += (sender, args) => calculated++;

            ICollection<HatchLine> lines = hatching.SolidHatchLines;

            Assert.Equal(1, calculated);
            // The section spans 2 sin 0.3 + cos 0.3 = 1.55 across the lines.
            Assert.InRange(lines.Count, 15, 16);
            // A Drafting hatch of a plane through the solid has no surface lines.
            Assert.Empty(hatching.SurfaceHatchLines);
            foreach (HatchLine line in lines)
            {
                // Each line must start and end on a cut curve, so it is clipped exactly at the
                // section boundary.
                Assert.Contains(section.Cuts, cut => cut.Geometry.ContainsPoint(line.Start));
                Assert.Contains(section.Cuts, cut => cut.Geometry.ContainsPoint(line.End));
                // Interior points lie strictly inside the 2 × 1 rectangle and on the plane z =
                // 0.5.
                Assert.All(Samples(line), p => Assert.True(p.X > 0 && p.X < 2 && p.Y > 0 && p.Y < 1 && p.Z.EqualLengths(0.5)));
            }
        }

        [Fact]
        public void AnLShapedSectionHatchesBothArmsAndLeavesTheNotchEmpty()
        {
            PlanarSection section = SectionManager.DemandPlanarSection(InDocument(L()), Horizontal(0.5));

            ICollection<HatchLine> lines = Hatch(section, CrossHatchingType.Drafting, 0.3, 0.2).SolidHatchLines;

            // No sample may fall in the notch, and both arms (x > 1 and y > 1) must receive lines.
            Assert.All(lines, line => Assert.All(Samples(line), p => Assert.True(InsideL(p))));
            Assert.Contains(lines, line => Samples(line).Any(p => p.X > 1));
            Assert.Contains(lines, line => Samples(line).Any(p => p.Y > 1));
        }

        [Fact]
        public void ANewAngleSpacingOrPhaseGivesNewLines()
        {
            PlanarSection section = SectionManager.DemandPlanarSection(InDocument(Block(2, 1, 1)), Horizontal(0.5));
            CrossHatching hatching = Hatch(section, CrossHatchingType.Drafting, 0.3, 0.1);
            ICollection<HatchLine> first = hatching.SolidHatchLines;

            hatching.Angle = 0.3;
            // Setting the same angle is not a change, so the cached collection instance survives.
            Assert.Same(first, hatching.SolidHatchLines);

            var seen = new List<ICollection<HatchLine>> { first };
            // Each change must give a line set unlike every earlier one, not only the one just
            // before it.
            foreach (Action change in new Action[] { () => hatching.Angle = 1, () => hatching.Spacing = 0.05, () => hatching.Phase = 0.02 })
            {
                change();
                ICollection<HatchLine> lines = hatching.SolidHatchLines;
                Assert.DoesNotContain(seen, earlier => earlier.SequenceEqual(lines));
                seen.Add(lines);
            }
        }

        [Fact]
        public void APlaneOnAFaceGivesSurfaceLinesForGraphicsAndNoSolidLines()
        {
            // z = 1 is the block's top face, so the plane meets the solid only on that face.
            PlanarSection section = SectionManager.DemandPlanarSection(InDocument(Block(2, 1, 1)), Horizontal(1));
            CrossHatching graphics = Hatch(section, CrossHatchingType.Graphics, 0.3, 0.1);

            Assert.Empty(graphics.SolidHatchLines);
            Assert.NotEmpty(graphics.SurfaceHatchLines);
            Assert.All(graphics.SurfaceHatchLines, line => Assert.All(Samples(line), p => Assert.True(p.X > 0 && p.X < 2 && p.Y > 0 && p.Y < 1 && p.Z.EqualLengths(1))));
            // The hatching's bounds are the face rectangle at z = 1.
            Box box = ((IBounded)graphics).GetBoundingBox(Matrix.Identity);
            Assert.Equal(new Point3D(0, 0, 1), box.Min);
            Assert.Equal(new Point3D(2, 1, 1), box.Max);
            // The Drafting type gives no surface lines even where Graphics does.
            Assert.Empty(Hatch(section, CrossHatchingType.Drafting, 0.3, 0.1).SurfaceHatchLines);
        }

        [Fact]
        public void IgnoredSolidLinesAreOnlyCounted()
        {
            PlanarSection section = SectionManager.DemandPlanarSection(InDocument(Block(2, 1, 1)), Horizontal(0.5));
            var hatching = new CrossHatching(section, CrossHatchingType.Drafting, 0, true, 0.1);

            Assert.True(hatching.IsEmpty);
            // With solid lines ignored, the calculation still reports success, but the hatching
            // stays empty until the flag is cleared.
            Assert.True(hatching.CalculateHatchLines(true));
            Assert.True(hatching.IsEmpty);
            hatching.IgnoreSolidHatchLines = false;
            Assert.False(hatching.IsEmpty);

            // A probe of lines that are already there leaves them as they were.
            int count = hatching.SolidHatchLines.Count;
            Assert.True(hatching.CalculateHatchLines(true));
            Assert.Equal(count, hatching.SolidHatchLines.Count);
        }

        [Fact]
        public void SpacingZeroPicksASpacingWithinTheBounds()
        {
            // A large and a tiny block test that the automatic spacing is held within both of its
            // limits.
            foreach (double size in new[] { 4, 0.01 })
            {
                PlanarSection section = SectionManager.DemandPlanarSection(InDocument(Block(size, size, size)), Horizontal(size / 2));
                CrossHatching hatching = Hatch(section, CrossHatchingType.Drafting, 0.3, 0);

                Assert.NotEmpty(hatching.SolidHatchLines);
                Assert.InRange(hatching.Spacing, hatching.MinimumHatchSpacing, hatching.MaximumHatchSpacing);
            }
        }

        [Fact]
        public void TheLastGapIsFromTheLastLineToTheTopOfTheSection()
        {
            PlanarSection section = SectionManager.DemandPlanarSection(InDocument(Block(2, 1, 1)), Horizontal(0.5));
            CrossHatching hatching = Hatch(section, CrossHatchingType.Drafting, 0, 0.3);

            // The lines are at y = 0, 0.3, 0.6 and 0.9, and the section's top is at y = 1.
            Assert.True(hatching.CalculateHatchLines(section.SectionPlane.Origin, false, false, out double gap, out _));
            // 1 − 0.9 = 0.1.
            Assert.Equal(0.1, gap, 9);
        }

        [Fact]
        public void ASectionWithNoCutsGivesNoLinesAndThePlanesHatchingDirection()
        {
            // The plane at z = 3 is above the block, so there are no cuts.
            PlanarSection section = SectionManager.DemandPlanarSection(InDocument(Block(2, 1, 1)), Horizontal(3));
            CrossHatching hatching = Hatch(section, CrossHatchingType.Graphics, Math.PI / 2, 0.1);

            // The call fails, yet the direction is still given. With angle π/2 it lies along y and
            // square to x.
            Assert.False(hatching.CalculateHatchLines(Point3D.Origin, true, false, out double gap, out Direction direction));
            Assert.Equal(0, Vector.Dot(direction, Dir(1, 0, 0)), 9);
            Assert.Equal(1, Vector.Dot(direction, Dir(0, 1, 0)), 9);
            Assert.True(hatching.IsEmpty);
        }
    }
}
