/*
 * Builds the test geometry (section planes, prism bodies and an interior test for the L), puts a
 * body in a new document, and finds design face and edge IDs by matching geometry in its raw-form
 * template.
 */
using System.Linq;
using SpaceClaim.Geometry;
using SpaceClaim.Modeler;

namespace SpaceClaim.Section.Tests
{
    /// <summary>
    /// Bodies and planes that the tests section.
    /// </summary>
    internal static class Bodies
    {
        /// <summary>
        /// Goes through Vector's Direction, so scaled inputs such as (2, 0, 0) and (1, 0, 0) give
        /// the same direction.
        /// </summary>
        public static Direction Dir(double x, double y, double z) => new Vector(x, y, z).Direction;

        /// <summary>
        /// The horizontal plane at height z, normal up.
        /// </summary>
        public static Plane Horizontal(double z) => new Plane(new Point3D(0, 0, z), Dir(1, 0, 0), Dir(0, 1, 0));

        /// <summary>
        /// The vertical plane x + y = 3, normal away from the L's corner.
        /// </summary>
        public static Plane Diagonal() => new Plane(new Point3D(1.5, 1.5, 0), Dir(-1, 1, 0), Dir(0, 0, 1));

        /// <summary>
        /// An axis-aligned box with one corner at the origin, base x by y on z = 0, extruded z
        /// upward.
        /// </summary>
        public static PolyhedralBody Block(double x, double y, double z) =>
            PolyhedralBody.Prism(new[] { new Point3D(0, 0, 0), new Point3D(x, 0, 0), new Point3D(x, y, 0), new Point3D(0, y, 0) }, new Vector(0, 0, z));

        /// <summary>
        /// A 4 x 4 square less the 3 x 3 notch at (1, 1), 1 high.
        /// </summary>
        public static PolyhedralBody L() =>
            PolyhedralBody.Prism(new[] {
                new Point3D(0, 0, 0), new Point3D(4, 0, 0), new Point3D(4, 1, 0),
                new Point3D(1, 1, 0), new Point3D(1, 4, 0), new Point3D(0, 4, 0) }, new Vector(0, 0, 1));

        /// <summary>
        /// Strict inequalities make boundary points return false; the two OR arms are the L's legs,
        /// so (2, 2, 0.5) lies in the notch and fails both.
        /// </summary>
        public static bool InsideL(Point3D p) =>
            p.Z > 0 && p.Z < 1 && p.X > 0 && p.Y > 0 && (p.X < 1 && p.Y < 4 || p.X < 4 && p.Y < 1);

        public static NominalBody InDocument(PolyhedralBody body) => new NominalBody(new Document(), body);

        public static ObjectId FaceId(NominalBody body, Direction normal)
        {
            IRawFormTemplate template = body.Definition.RawFormTemplate;
            // Takes the first face whose normal is within 1e-9 of the given one; on the L, (1, 0,
            // 0) matches faces at x = 1 and x = 4, so face order decides.
            return template.GetDesignFaceId(((PolyhedralBody)template.Body).Faces.First(
                face => Vector.Dot(face.GetSurface<IPlane>().DirZ, normal) > 1 - 1e-9));
        }

        public static ObjectId EdgeId(NominalBody body, Point3D start, Point3D end)
        {
            IRawFormTemplate template = body.Definition.RawFormTemplate;
            // Accepts the edge in either direction.
            return template.GetDesignEdgeId(((PolyhedralBody)template.Body).Edges.First(
                edge => edge.StartPoint == start && edge.EndPoint == end || edge.StartPoint == end && edge.EndPoint == start));
        }
    }
}
