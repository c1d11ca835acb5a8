/*
 * Checks how a body is cut by a plane, keeping the side behind the plane's normal. Bodies are
 * built with the shared helpers and put in a document. Sections come from
 * SectionManager.DemandPlanarSection. The tests read the result of TryComputeCutBody: its extent,
 * its closure and its cap face. They also cover the whole-kept and whole-removed cases, the
 * result's caching until the body is replaced, and the boolean options chosen for open and closed
 * bodies.
 */
using System.Linq;
using SpaceClaim.Geometry;
using SpaceClaim.Modeler;
using Xunit;
using static SpaceClaim.Section.Tests.Bodies;

namespace SpaceClaim.Section.Tests
{
    public class CutBodyTests
    {
        /// <summary>
        /// The plane x = at, normal +x: the side x > at is the removed one.
        /// </summary>
        private static Plane AtX(double at) => new Plane(new Point3D(at, 0, 0), Dir(0, 1, 0), Dir(0, 0, 1));

        [Fact]
        public void ABlockStraddlingThePlaneKeepsOnlyTheKeptSide()
        {
            NominalBody body = InDocument(Block(4, 2, 1));
            // The block runs from x = 0 to 4, so a cut at x = 1 leaves the slab 0..1, whose box is
            // (0,0,0)–(1,2,1).
            PlanarSection section = SectionManager.DemandPlanarSection(body, AtX(1));

            Assert.True(section.TryComputeCutBody(out ISolidBody cutBody));

            Box box = cutBody.GetBoundingBox(Matrix.Identity);
            Assert.Equal(new Point3D(0, 0, 0), box.Min);
            Assert.Equal(new Point3D(1, 2, 1), box.Max);
            Assert.True(cutBody.IsClosedBody);
            // Exactly one face lies on the cut plane. This cap's normal points +x, away from the
            // kept material. The result is still a six-faced box.
            IFace cap = Assert.Single(((PolyhedralBody)cutBody).Faces, face => Plane.Coincident(face.GetSurface<IPlane>(), AtX(1)));
            Assert.Equal(1, Vector.Dot(FaceGeometry.Normal(cap, box.Center), Dir(1, 0, 0)), 9);
            Assert.Equal(6, ((PolyhedralBody)cutBody).Faces.Count);

            // The static overload works on a raw modeler body with no section object, and it must
            // reach the same far corner.
            Assert.True(PlanarSection.TryComputeCutBody(body.Definition.RawFormTemplate.Body, AtX(1), out ISolidBody other));
            Assert.Equal(box.Max, other.GetBoundingBox(Matrix.Identity).Max);
        }

        [Fact]
        public void ABodyWhollyOnOneSideIsKeptWholeOrRemoved()
        {
            PolyhedralBody block = Block(4, 2, 1);
            Box box = block.GetBoundingBox(Matrix.Identity);
            NominalBody body = InDocument(block);

            // At x = 5 the plane is past the whole block, so the same body instance comes back
            // uncut. The plane crosses no area, so QuickRejectArea is true, but the volume
            // survives, so QuickRejectVolume is false.
            Assert.True(SectionManager.DemandPlanarSection(body, AtX(5)).TryComputeCutBody(out ISolidBody kept));
            Assert.Same(block, kept);
            Assert.True(PlanarSection.QuickRejectArea(box, AtX(5)));
            Assert.False(PlanarSection.QuickRejectVolume(box, AtX(5)));

            // At x = -1 everything is on the removed side. The call still succeeds (true), but the
            // out body is null.
            Assert.True(SectionManager.DemandPlanarSection(body, AtX(-1)).TryComputeCutBody(out ISolidBody removed));
            Assert.Null(removed);
            Assert.True(PlanarSection.QuickRejectVolume(box, AtX(-1)));
            Assert.True(PlanarSection.TryComputeCutBody(block, AtX(-1), out removed));
            Assert.Null(removed);

            // A straddling plane can be rejected by neither quick test, so the full cut has to
            // run.
            Assert.False(PlanarSection.QuickRejectArea(box, AtX(1)));
            Assert.False(PlanarSection.QuickRejectVolume(box, AtX(1)));
        }

        [Fact]
        public void TheCutBodyIsCachedUntilTheBodyChanges()
        {
            NominalBody body = InDocument(Block(4, 2, 1));
            PlanarSection section = SectionManager.DemandPlanarSection(body, AtX(1));
            section.TryComputeCutBody(out ISolidBody first);

            // A second call with no change returns the cached instance itself, not an equal copy.
            section.TryComputeCutBody(out ISolidBody again);
            Assert.Same(first, again);

            // The next read of the section updates it, which drops the cached cut body.
            body.Replace(Block(4, 3, 1));
            // Reading Cuts here is what makes the section notice the replaced body.
            Assert.NotEmpty(section.Cuts);
            section.TryComputeCutBody(out ISolidBody changed);
            Assert.NotSame(first, changed);
            // The new block is 3 deep in y, so the kept slab's far corner moves from y = 2 to y =
            // 3.
            Assert.Equal(new Point3D(1, 3, 1), changed.GetBoundingBox(Matrix.Identity).Max);
        }

        [Fact]
        public void AnOpenBodyGetsOpenBodyBooleanOptions()
        {
            // A sheet is an open body, which is the case that needs the open-body flags.
            ISolidBody sheet = DefaultModeler.Modeler.CreateSheet(AtX(1), Block(1, 1, 1).GetBoundingBox(Matrix.Identity));

            BooleanOptions open = PlanarSection.GetSectionBooleanOptions(sheet, true, BooleanOperation.CutTargetWithTool);
            BooleanOptions closed = PlanarSection.GetSectionBooleanOptions(Block(1, 1, 1), true, BooleanOperation.CutTargetWithTool);

            // An open body gets OpenBody, IntersectOpenClosed and AcceptOpenBody but not
            // NonRegularBoolean. The closed block gets the reverse.
            Assert.True(open.OpenBody && open.IntersectOpenClosed && open.AcceptOpenBody);
            Assert.False(open.NonRegularBoolean);
            Assert.False(closed.OpenBody || closed.IntersectOpenClosed);
            Assert.True(closed.NonRegularBoolean);
        }
    }
}
