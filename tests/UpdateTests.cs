/*
 * Checks how a planar section of a body follows edits to that body. Each test puts a block in a
 * document, demands a horizontal section, records its cuts, then replaces or deletes the body.
 * Faces the edit leaves alone must keep the same cut objects. Cuts of changed, removed or added
 * faces must be renewed, dropped or created, and edge cuts must follow.
 */
using System.Collections.Generic;
using System.Linq;
using SpaceClaim.Geometry;
using SpaceClaim.Modeler;
using Xunit;
using static SpaceClaim.Section.Tests.Bodies;

namespace SpaceClaim.Section.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// ToDictionary throws on a duplicate key, so every caller also asserts that each face has
        /// at most one cut.
        /// </summary>
        private static Dictionary<ObjectId<INominalFaceDef>, SectionCut> CutsByFace(PlanarSection section) =>
            section.Cuts.ToDictionary(cut => cut.FaceId);

        [Fact]
        public void MovingAFaceRenewsOnlyTheCutsOfTheFacesItChanged()
        {
            NominalBody body = InDocument(Block(4, 2, 1));
            PlanarSection section = SectionManager.DemandPlanarSection(body, Horizontal(0.5));
            var before = CutsByFace(section);
            // The face x = 0 is untouched when the block stretches to x = 5, so its cut must
            // survive as the same object.
            var farSide = new ObjectId<INominalFaceDef>(FaceId(body, Dir(-1, 0, 0)));
            var moved = new ObjectId<INominalFaceDef>(FaceId(body, Dir(1, 0, 0)));
            var edge = new ObjectId<INominalEdgeDef>(EdgeId(body, new Point3D(4, 0, 0), new Point3D(4, 0, 1)));
            Assert.Equal(new Point3D(4, 0, 0.5), section.GetEdgeCuts(edge).TrimmedCurves.Single().StartPoint);

            // The face x = 4 goes to x = 5, which stretches the faces y = 0 and y = 2 with it.
            body.Replace(Block(5, 2, 1));
            var after = CutsByFace(section);

            // The plane z = 0.5 crosses only the four side faces of the block, not its top or
            // bottom, so four cuts are expected.
            Assert.Equal(4, after.Count);
            Assert.Same(before[farSide], after[farSide]);
            // The moved face and the two faces stretched with it, y = 0 and y = 2, make three
            // renewed cuts.
            Assert.Equal(3, after.Count(pair => !ReferenceEquals(pair.Value, before[pair.Key])));
            // The last argument is the precision in decimal places.
            Assert.Equal(5, after[moved].Geometry.StartPoint.X, 9);
            Assert.Equal(new Point3D(5, 0, 0.5), section.GetEdgeCuts(edge).TrimmedCurves.Single().StartPoint);
        }

        [Fact]
        public void ARemovedFacesCutsGoAndAnAddedFacesCutsCome()
        {
            PolyhedralBody block = Block(4, 2, 1);
            NominalBody body = InDocument(block);
            PlanarSection section = SectionManager.DemandPlanarSection(body, Horizontal(0.5));
            var before = CutsByFace(section);
            var split = new ObjectId<INominalFaceDef>(FaceId(body, Dir(1, 0, 0)));

            // The face x = 4, on points 1, 2, 6 and 5, becomes two triangles.
            body.Replace(new PolyhedralBody(block.Points, new[] {
                new[] { 3, 2, 1, 0 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 },
                new[] { 1, 2, 6 }, new[] { 1, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 } }));
            var after = CutsByFace(section);

            // The split face no longer exists, so asking for its cuts gives an empty result rather
            // than the old cut.
            Assert.Empty(section.GetCuts(split));
            Assert.False(after.ContainsKey(split));
            // Removing one cut face and adding two triangles takes the count from 4 to 5, and the
            // three untouched faces keep their old cut objects.
            Assert.Equal(5, after.Count);
            Assert.Equal(3, after.Count(pair => before.TryGetValue(pair.Key, out SectionCut old) && ReferenceEquals(old, pair.Value)));
            // The new diagonal edge joins points 1 and 6, opposite corners of the old face, so at
            // half height it crosses at y = 1.
            Assert.Contains(section.WalkEdgeCuts(), pair => pair.Value.TrimmedCurves.Single().StartPoint == new Point3D(4, 1, 0.5));
        }

        [Fact]
        public void AnEdgeThatGoesWhileStillQueuedLosesItsEdgeCut()
        {
            NominalBody body = InDocument(Block(4, 2, 1));
            PlanarSection section = SectionManager.DemandPlanarSection(body, Horizontal(1));
            var top = new ObjectId<INominalEdgeDef>(EdgeId(body, new Point3D(4, 0, 1), new Point3D(4, 2, 1)));
            // Sectioning the face x = 4 alone records its top edge's cut, while that edge stays queued.
            section.GetCuts(new ObjectId<INominalFaceDef>(FaceId(body, Dir(1, 0, 0))));

            // The block becomes a wedge: the face x = 4 and its top edge go.
            body.Replace(PolyhedralBody.Prism(new[] { new Point3D(0, 0, 0), new Point3D(4, 0, 0), new Point3D(0, 2, 0) }, new Vector(0, 0, 1)));

            // After the wedge replaces the block, the recorded cut of the queued edge must be
            // dropped from lookup and from the walk alike.
            Assert.Null(section.GetEdgeCuts(top));
            Assert.DoesNotContain(section.WalkEdgeCuts(), pair => pair.Key == top);
        }

        [Fact]
        public void AnEditThatChangesNothingKeepsEveryCut()
        {
            NominalBody body = InDocument(Block(4, 2, 1));
            PlanarSection section = SectionManager.DemandPlanarSection(body, Horizontal(0.5));
            List<SectionCut> before = section.Cuts.ToList();
            PlanarSectionUpdateState state = section.UpdateState;

            body.Replace(Block(4, 2, 1));

            // Identical geometry keeps the same cuts in the same order, and the update state does
            // not move.
            Assert.Equal(before, section.Cuts);
            Assert.Equal(state, section.UpdateState);
        }

        [Fact]
        public void ADeletedBodyLeavesTheSectionEmpty()
        {
            NominalBody body = InDocument(Block(4, 2, 1));
            PlanarSection section = SectionManager.DemandPlanarSection(body, Horizontal(0.5));
            Assert.False(section.IsEmpty);

            body.Delete();

            // Deleting the body must clear every cut, leaving no stale ones behind.
            Assert.True(section.IsEmpty);
        }
    }
}
