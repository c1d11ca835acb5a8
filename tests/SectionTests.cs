/*
 * Checks how PlanarSection cuts the faces and edges of a body. It covers where cuts fall, how they
 * are split into fragments, how material sides are reported, and how edges lying in the plane are
 * filed with a face. Sections come from SectionManager, and reading Cuts brings a section up to
 * date. The tests also show cuts computed for a box only, with the other faces left queued until a
 * later full read, and the cache returning one section per body and plane.
 */
using System.Collections.Generic;
using System.Linq;
using SpaceClaim.Geometry;
using SpaceClaim.Modeler;
using Xunit;
using static SpaceClaim.Section.Tests.Bodies;

namespace SpaceClaim.Section.Tests
{
    public class SectionTests
    {
        [Fact]
        public void CutsWhereThePlaneMeetsTheFaces()
        {
            NominalBody body = InDocument(L());
            PlanarSection section = SectionManager.DemandPlanarSection(body, Diagonal());

            // The update state given out matches the section's UpdateState afterwards.
            ICollection<SectionCut> cuts = section.GetCuts(out PlanarSectionUpdateState state);

            // Two rectangles, one across each arm: top, bottom and two sides each.
            Assert.Equal(8, cuts.Count);
            Assert.False(section.IsEmpty);
            Assert.Equal(state, section.UpdateState);
            // Every cut belongs to the section and lies in its plane.
            Assert.All(cuts, cut => Assert.True(section.ContainsSection(cut)));
            Assert.All(cuts, cut => Assert.True(section.SectionPlane.ContainsCurve(cut.Geometry)));
        }

        [Fact]
        public void AFaceCrossedInTwoPlacesGivesTwoCutsOnOneTrack()
        {
            NominalBody body = InDocument(L());
            PlanarSection section = SectionManager.DemandPlanarSection(body, Diagonal());
            // The top face, looked up by its +z direction.
            var topId = new ObjectId<INominalFaceDef>(FaceId(body, Dir(0, 0, 1)));

            IList<SectionCut> top = section.GetCuts(topId);

            // The plane crosses the top face once per arm. This gives fragments 0 and 1 on track
            // 0, ordered by where their intervals start.
            Assert.Equal(2, top.Count);
            Assert.Equal(new[] { 0, 1 }, top.Select(cut => cut.Fragment));
            Assert.All(top, cut => Assert.Equal(0, cut.Track));
            Assert.True(top[0].Geometry.Interval.Start < top[1].Geometry.Interval.Start);
            // Asking by the face object gives the same list as asking by its id.
            Assert.Equal(top, section.GetCuts(top[0].GetFace(body.Context)));
        }

        [Fact]
        public void GetCutsOfABoxSectionsOnlyTheFacesTheBoxMeets()
        {
            NominalBody body = InDocument(L());
            PlanarSection section = SectionManager.DemandPlanarSection(body, Diagonal());
            // The box corners are (2,-1,-1) and (4,0.5,2).
            var box = new Box(new[] { new Point3D(2, -1, -1), new Point3D(4, 0.5, 2) });

            ICollection<SectionCut> cuts = section.GetCuts(box);

            // The side y = 0 and the first arm's top and bottom; the faces off the box stay queued.
            Assert.Equal(3, cuts.Count);
            Assert.All(cuts, cut => Assert.False(Box.Intersect(cut.Geometry.GetBoundingBox(Matrix.Identity), box).IsEmpty));
            Assert.Contains("cuts=5", section.ToString());
            // Reading Cuts sections the queued faces too, reaching the full eight.
            Assert.Equal(8, section.Cuts.Count);
        }

        [Fact]
        public void EdgeCutsArePointsWhereEdgesCrossThePlane()
        {
            NominalBody body = InDocument(L());
            PlanarSection section = SectionManager.DemandPlanarSection(body, Diagonal());
            // The bottom front edge from (0,0,0) to (4,0,0) meets the plane at x = 3.
            var edgeId = new ObjectId<INominalEdgeDef>(EdgeId(body, new Point3D(0, 0, 0), new Point3D(4, 0, 0)));

            EdgeCut single = section.GetEdgeCuts(edgeId);
            Assert.Equal(new Point3D(3, 0, 0), single.TrimmedCurves.Single().GetGeometry<IPointCurve>().Origin);

            List<KeyValuePair<ObjectId<INominalEdgeDef>, EdgeCut>> all = section.WalkEdgeCuts().ToList();
            // Eight edges cross the plane, each at one point, and each has faces leaving the
            // plane.
            Assert.Equal(8, all.Count);
            Assert.All(all, pair => Assert.True(pair.Value.TrimmedCurves.Single().IsGeometry<IPointCurve>()));
            Assert.All(all, pair => Assert.True(pair.Value.HasOutOfPlaneFaces));
        }

        [Fact]
        public void TheSolidSideOfEachCutHoldsMaterial()
        {
            NominalBody body = InDocument(L());
            PlanarSection section = SectionManager.DemandPlanarSection(body, Diagonal());

            foreach (SectionCut cut in section.Cuts)
            {
                ICurveEvaluation mid = cut.Geometry.EvalProportion(0.5);
                // A short step of 0.01 to the cut's left in the plane (DirZ × tangent). The
                // reported solid side must match which step lands inside the L.
                Vector left = 0.01 * Direction.Cross(section.SectionPlane.DirZ, mid.Tangent);
                SectionCutMaterialSide side = cut.GetSolidSide(section);
                Assert.Equal(InsideL(mid.Point + left), side == SectionCutMaterialSide.Left);
                Assert.Equal(InsideL(mid.Point - left), side == SectionCutMaterialSide.Right);
            }
        }

        [Fact]
        public void APlaneOnAFaceGivesItsEdgesAndFilesTheSideCutsWithThem()
        {
            NominalBody body = InDocument(Block(2, 1, 1));
            // z = 1 is the block's top face.
            PlanarSection section = SectionManager.DemandPlanarSection(body, Horizontal(1));

            ICollection<SectionCut> cuts = section.Cuts;

            // Each side face's cut is the top edge it shares with the face in the plane.
            Assert.Equal(4, cuts.Count);
            foreach (SectionCut cut in cuts)
            {
                // The edge each cut is filed with lies in the plane and coincides with the cut.
                IEdge edge = body.Definition.RawFormTemplate.GetModelerEdge(cut.GetEdge(body.Context).Id);
                Assert.True(section.SectionPlane.ContainsCurve(edge));
                Assert.True(TrimmedCurve.AreCoincident(edge, cut.Geometry));
                IPlane face = body.Definition.RawFormTemplate.GetModelerFace(cut.GetFace(body.Context).Id).GetSurface<IPlane>();
                // The filed face's normal is square to the plane's, so it is a side face, and it
                // still has a surface side.
                Assert.Equal(0, Vector.Dot(face.DirZ, section.SectionPlane.DirZ), 9);
                Assert.NotEqual(SectionCutMaterialSide.Neither, cut.GetSurfaceSide(section));
            }

            // The top edges lie whole in the plane; the upright edges touch it at their tops.
            List<EdgeCut> edgeCuts = section.WalkEdgeCuts().Select(pair => pair.Value).ToList();
            // The four top edges appear as whole curves, and the four upright edges as single
            // points.
            Assert.Equal(4, edgeCuts.Count(c => !c.TrimmedCurves.Single().IsGeometry<IPointCurve>()));
            Assert.Equal(4, edgeCuts.Count(c => c.TrimmedCurves.Single().IsGeometry<IPointCurve>()));
        }

        [Fact]
        public void AnEdgeInThePlaneBetweenTwoEquallySlopedFacesIsFiledWithTheFaceBelow()
        {
            // A prism along x on a diamond: the plane z = 0 holds its two side edges y = 1 and y = -1.
            NominalBody body = InDocument(PolyhedralBody.Prism(new[] {
                new Point3D(0, 0, -1), new Point3D(0, 1, 0), new Point3D(0, 0, 1), new Point3D(0, -1, 0) }, new Vector(4, 0, 0)));
            PlanarSection section = SectionManager.DemandPlanarSection(body, Horizontal(0));

            // Only cuts filed with an edge have a non-empty EdgeId. There is one for each side
            // edge at y = ±1.
            List<SectionCut> edgeCuts = section.Cuts.Where(cut => !cut.EdgeId.IsEmpty).ToList();

            Assert.Equal(2, edgeCuts.Count);
            foreach (SectionCut cut in edgeCuts)
            {
                IPlane face = body.Definition.RawFormTemplate.GetModelerFace(cut.FaceId.Id).GetSurface<IPlane>();
                // Of the two faces at each edge, the cut goes to the one whose normal points down.
                Assert.True(face.DirZ.Z < 0);
            }
        }

        [Fact]
        public void APlaneThatMissesTheBodyIsEmpty()
        {
            // The plane z = 3 lies above the block, which is 1 high.
            PlanarSection section = SectionManager.DemandPlanarSection(InDocument(Block(2, 1, 1)), Horizontal(3));

            Assert.True(section.IsEmpty);
            Assert.Empty(section.Cuts);
        }

        [Fact]
        public void TheCacheGivesOneSectionPerBodyAndPlane()
        {
            NominalBody body = InDocument(Block(2, 1, 1));
            Plane plane = Horizontal(0.5);
            // The same plane with its origin moved within it, and the same axes.
            var shifted = new Plane(new Point3D(1, 1, 0.5), Dir(1, 0, 0), Dir(0, 1, 0));

            // Compaction is suspended, nested twice, while the sections are compared.
            using (SectionManager.SuspendCompaction())
            using (SectionManager.SuspendCompaction())
            {
                PlanarSection section = SectionManager.DemandPlanarSection(body, plane);
                Assert.Same(section, SectionManager.DemandPlanarSection(body, plane));
                // The shifted plane is treated as the same plane, but passing true forces a new
                // section. A different body always gets its own section.
                Assert.Same(section, SectionManager.DemandPlanarSection(body, shifted));
                Assert.NotSame(section, SectionManager.DemandPlanarSection(body, shifted, true));
                Assert.NotSame(section, SectionManager.DemandPlanarSection(InDocument(Block(2, 1, 1)), plane));
            }
        }
    }
}
