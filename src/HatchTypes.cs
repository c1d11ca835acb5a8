/*
 * Small immutable value types used by the hatch sweep: a 2D point in the hatch frame, a
 * tessellated cut with its material sides, and a scanline crossing with its enter/exit flags.
 */
using SpaceClaim.Geometry;

namespace SpaceClaim.Section
{
    internal struct Point2D
    {
        private readonly double x;
        private readonly double y;

        public Point2D(double x, double y)
        {
            this.x = x;
            this.y = y;
        }

        /// <summary>
        /// Going back to 3D puts the point at z = 0, on the plane of the hatch frame.
        /// </summary>
        public static explicit operator Point3D(Point2D point2D)
        {
            return new Point3D(point2D.X, point2D.Y, 0);
        }

        /// <summary>
        /// Implicit, so a Point3D converts silently and its Z is discarded.
        /// </summary>
        public static implicit operator Point2D(Point3D point3D)
        {
            return new Point2D(point3D.X, point3D.Y);
        }

        public double X
        {
            get { return this.x; }
        }

        public double Y
        {
            get { return this.y; }
        }
    }

    internal struct BoundaryElement
    {
        private readonly Point2D[] polyline;
        /// <summary>
        /// Null means that kind of material is not hatched for this cut; true places the material
        /// left of the polyline's direction.
        /// </summary>
        private readonly bool? solidIsOnLeft;
        private readonly bool? surfaceIsOnLeft;

        public BoundaryElement(Point2D[] polyline, bool? solidIsOnLeft, bool? surfaceIsOnLeft)
        {
            this.polyline = polyline;
            this.solidIsOnLeft = solidIsOnLeft;
            this.surfaceIsOnLeft = surfaceIsOnLeft;
        }

        public Point2D[] Polyline
        {
            get { return polyline; }
        }

        public bool? SolidIsOnLeft
        {
            get { return solidIsOnLeft; }
        }

        public bool? SurfaceIsOnLeft
        {
            get { return surfaceIsOnLeft; }
        }
    }

    internal struct HatchPoint
    {
        private readonly double x;
        /// <summary>
        /// True when moving toward +x along the scanline enters that material, false when it
        /// leaves, and null when the crossing's cut has no such side.
        /// </summary>
        private readonly bool? enteringSolid;
        private readonly bool? enteringSurface;

        public HatchPoint(double x, bool? enteringSolid, bool? enteringSurface)
        {
            this.x = x;
            this.enteringSolid = enteringSolid;
            this.enteringSurface = enteringSurface;
        }

        public double X
        {
            get { return this.x; }
        }

        public bool? EnteringSolid
        {
            get { return this.enteringSolid; }
        }

        public bool? EnteringSurface
        {
            get { return this.enteringSurface; }
        }
    }
}
