/*
 * A straight hatch segment between two model-space points, with a point-on-segment test and a
 * bounding box under a transform.
 */
using SpaceClaim.Geometry;

namespace SpaceClaim.Section
{
    public struct HatchLine: IBounded
    {
        private readonly Point3D start;
        private readonly Point3D end;

        public HatchLine(Point3D start, Point3D end)
        {
            this.start = start;
            this.end = end;
        }

        public Point3D Start { get { return start; } }
        public Point3D End { get { return end; } }

        /// <summary>
        /// Projects the point onto the segment's direction and rejects projections within
        /// LengthAccuracy of either end, so endpoints count as outside. For example, on a segment
        /// from (0,0,0) to (2,0,0), the point (1,0,0) projects to 1 and matches, while (0,0,0)
        /// projects to 0 and fails.
        /// </summary>
        public bool ContainsPoint(Point3D point)
        {
            Direction dir;
            double length;
            (End - Start).Decompose(out dir, out length);
            double dot = Vector.Dot(point - Start, dir);
            if (dot < Accuracy.LengthAccuracy || dot > length - Accuracy.LengthAccuracy)
                return false;
            return Start + dot * dir == point;
        }

        public Box GetBoundingBox(Matrix trans)
        {
            return new Box(new Point3D[] { trans * this.Start, trans * this.End });
        }
    }
}
