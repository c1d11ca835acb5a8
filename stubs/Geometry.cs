// Stands in for the host CAD program: its geometry types, for straight curves and planes.
namespace SpaceClaim.Geometry {
    using System;
    using System.Collections.Generic;

    public static class Accuracy {
        public const double LengthAccuracy = 1e-8;
        public const double AngularAccuracy = 1e-10;
        public const double DoubleAccuracy = 1e-13;

        public static bool EqualLengths(this double a, double b) => LengthIsZero(a - b);
        public static bool EqualAngles(this double a, double b) => Math.Abs(a - b) <= AngularAccuracy;
        public static bool EqualDoubles(this double a, double b) => Math.Abs(a - b) <= DoubleAccuracy;
        public static bool LengthIsPositive(this double length) => length > LengthAccuracy;
        public static bool LengthIsNegative(this double length) => length < -LengthAccuracy;
        public static bool LengthIsZero(this double length) => Math.Abs(length) <= LengthAccuracy;
        public static bool AngleIsPositive(this double angle) => angle > AngularAccuracy;
    }

    public static class AngleHelper {
        /// <summary>
        /// The same angle brought into [min, min + 2π).
        /// </summary>
        public static double ClampMin(double angle, double min) {
            double turn = 2 * Math.PI;
            double result = angle - turn * Math.Floor((angle - min) / turn);
            return result >= min + turn ? result - turn : result;
        }
    }

    public struct Vector {
        public Vector(double x, double y, double z) {
            this.X = x;
            this.Y = y;
            this.Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double Magnitude => Math.Sqrt(Dot(this, this));

        /// <summary>
        /// The vector normalised, or Direction.Zero for a zero vector.
        /// </summary>
        public Direction Direction => new Direction(this.X, this.Y, this.Z);

        public void Decompose(out Direction direction, out double length) {
            direction = this.Direction;
            length = this.Magnitude;
        }

        public static double Dot(Vector a, Vector b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        public static Vector Cross(Vector a, Vector b) =>
            new Vector(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static Vector operator +(Vector a, Vector b) => new Vector(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector operator -(Vector a, Vector b) => new Vector(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector operator -(Vector a) => new Vector(-a.X, -a.Y, -a.Z);
        public static Vector operator *(Vector a, double s) => new Vector(a.X * s, a.Y * s, a.Z * s);
        public static Vector operator *(double s, Vector a) => a * s;
    }

    /// <summary>
    /// A unit vector, or Zero.
    /// </summary>
    public struct Direction {
        public static readonly Direction Zero = new Direction();

        private readonly Vector unit;

        internal Direction(double x, double y, double z) {
            double length = Math.Sqrt(x * x + y * y + z * z);
            this.unit = length < Accuracy.DoubleAccuracy ? new Vector() : new Vector(x / length, y / length, z / length);
        }

        public Vector UnitVector => this.unit;
        public double X => this.unit.X;
        public double Y => this.unit.Y;
        public double Z => this.unit.Z;

        public static implicit operator Vector(Direction direction) => direction.unit;

        public static Direction Cross(Direction a, Direction b) => Vector.Cross(a, b).Direction;

        public static Direction operator -(Direction a) => new Direction(-a.X, -a.Y, -a.Z);
        public static Vector operator *(Direction a, double s) => a.unit * s;
        public static Vector operator *(double s, Direction a) => a.unit * s;

        /// <summary>
        /// True for the same or the opposite sense.
        /// </summary>
        public bool IsParallelTo(Direction other) => Vector.Cross(this, other).Magnitude <= Accuracy.AngularAccuracy;

        /// <summary>
        /// This direction less its component along the other, normalised.
        /// </summary>
        public Direction RemoveComponent(Direction other) => ((Vector)this - Vector.Dot(this, other) * other).Direction;
    }

    public struct Point3D {
        public static readonly Point3D Origin = new Point3D(0, 0, 0);

        public Point3D(double x, double y, double z) {
            this.X = x;
            this.Y = y;
            this.Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static Vector operator -(Point3D p, Point3D q) => new Vector(p.X - q.X, p.Y - q.Y, p.Z - q.Z);
        public static Point3D operator +(Point3D p, Vector v) => new Point3D(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3D operator -(Point3D p, Vector v) => new Point3D(p.X - v.X, p.Y - v.Y, p.Z - v.Z);

        /// <summary>
        /// Points within LengthAccuracy of each other are equal.
        /// </summary>
        public static bool operator ==(Point3D p, Point3D q) => (p - q).Magnitude <= Accuracy.LengthAccuracy;
        public static bool operator !=(Point3D p, Point3D q) => !(p == q);

        public override bool Equals(object obj) => obj is Point3D other && this == other;

        /// <summary>
        /// Equality within a tolerance admits no finer hash.
        /// </summary>
        public override int GetHashCode() => 0;

        public override string ToString() => FormattableString.Invariant($"({this.X:0.####}, {this.Y:0.####}, {this.Z:0.####})");
    }

    /// <summary>
    /// A rigid transform: frame axes and origin in model space.
    /// </summary>
    public sealed class Matrix {
        public static readonly Matrix Identity = new Matrix(Point3D.Origin, new Vector(1, 0, 0), new Vector(0, 1, 0), new Vector(0, 0, 1));

        private readonly Point3D origin;
        private readonly Vector axisX, axisY, axisZ;

        private Matrix(Point3D origin, Vector axisX, Vector axisY, Vector axisZ) {
            this.origin = origin;
            this.axisX = axisX;
            this.axisY = axisY;
            this.axisZ = axisZ;
        }

        /// <summary>
        /// Maps frame coordinates to model space.
        /// </summary>
        public static Matrix CreateTransformToFrame(Point3D origin, Direction dirX, Direction dirY) {
            return new Matrix(origin, dirX, dirY, Direction.Cross(dirX, dirY));
        }

        public Matrix Inverse {
            get {
                var rowX = new Vector(this.axisX.X, this.axisY.X, this.axisZ.X);
                var rowY = new Vector(this.axisX.Y, this.axisY.Y, this.axisZ.Y);
                var rowZ = new Vector(this.axisX.Z, this.axisY.Z, this.axisZ.Z);
                var inverse = new Matrix(Point3D.Origin, rowX, rowY, rowZ);
                return new Matrix(inverse * (Point3D.Origin - (this.origin - Point3D.Origin)), rowX, rowY, rowZ);
            }
        }

        public bool IsIdentity =>
            this.origin == Point3D.Origin &&
            (this.axisX - Identity.axisX).Magnitude <= Accuracy.AngularAccuracy &&
            (this.axisY - Identity.axisY).Magnitude <= Accuracy.AngularAccuracy &&
            (this.axisZ - Identity.axisZ).Magnitude <= Accuracy.AngularAccuracy;

        public static Point3D operator *(Matrix m, Point3D p) =>
            m.origin + p.X * m.axisX + p.Y * m.axisY + p.Z * m.axisZ;
    }

    /// <summary>
    /// An axis-aligned box; the default value is empty.
    /// </summary>
    public struct Box {
        public static readonly Box Empty = new Box();

        private readonly bool hasPoints;

        public Box(Point3D[] points) {
            this = Empty;
            foreach (Point3D p in points) {
                this = this.hasPoints
                    ? new Box(new Point3D(Math.Min(p.X, this.Min.X), Math.Min(p.Y, this.Min.Y), Math.Min(p.Z, this.Min.Z)),
                              new Point3D(Math.Max(p.X, this.Max.X), Math.Max(p.Y, this.Max.Y), Math.Max(p.Z, this.Max.Z)))
                    : new Box(p, p);
            }
        }

        private Box(Point3D min, Point3D max) {
            this.Min = min;
            this.Max = max;
            this.hasPoints = true;
        }

        public Point3D Min { get; }
        public Point3D Max { get; }
        public bool IsEmpty => !this.hasPoints;
        public Point3D Center => this.Min + 0.5 * (this.Max - this.Min);
        public double Diameter => this.IsEmpty ? 0 : (this.Max - this.Min).Magnitude;

        internal IEnumerable<Point3D> Corners {
            get {
                foreach (double x in new[] { this.Min.X, this.Max.X })
                    foreach (double y in new[] { this.Min.Y, this.Max.Y })
                        foreach (double z in new[] { this.Min.Z, this.Max.Z })
                            yield return new Point3D(x, y, z);
            }
        }

        public static Box Unite(Box a, Box b) {
            if (a.IsEmpty) {
                return b;
            }
            return b.IsEmpty ? a : new Box(new[] { a.Min, a.Max, b.Min, b.Max });
        }

        /// <summary>
        /// The common part; boxes that touch meet in a flat box.
        /// </summary>
        public static Box Intersect(Box a, Box b) {
            if (a.IsEmpty || b.IsEmpty) {
                return Empty;
            }
            var min = new Point3D(Math.Max(a.Min.X, b.Min.X), Math.Max(a.Min.Y, b.Min.Y), Math.Max(a.Min.Z, b.Min.Z));
            var max = new Point3D(Math.Min(a.Max.X, b.Max.X), Math.Min(a.Max.Y, b.Max.Y), Math.Min(a.Max.Z, b.Max.Z));
            Vector size = max - min;
            if (size.X.LengthIsNegative() || size.Y.LengthIsNegative() || size.Z.LengthIsNegative()) {
                return Empty;
            }
            return new Box(new[] { min, max });
        }

        /// <summary>
        /// True when the plane passes through or touches the box.
        /// </summary>
        public bool IntersectsPlane(IPlane plane) {
            if (this.IsEmpty) {
                return false;
            }
            double low = double.MaxValue, high = double.MinValue;
            foreach (Point3D corner in this.Corners) {
                double distance = Plane.SignedDistance(plane, corner);
                low = Math.Min(low, distance);
                high = Math.Max(high, distance);
            }
            return !low.LengthIsPositive() && !high.LengthIsNegative();
        }
    }

    /// <summary>
    /// A span of parameters; the default value is empty.
    /// </summary>
    public struct Interval {
        public static readonly Interval Empty = new Interval();

        private readonly bool hasValues;

        public Interval(double value) : this(value, value) {
        }

        public Interval(double a, double b) {
            this.Low = Math.Min(a, b);
            this.High = Math.Max(a, b);
            this.hasValues = true;
        }

        public double Low { get; }
        public double High { get; }
        public double Start => this.Low;
        internal double Span => this.High - this.Low;
        internal bool IsEmpty => !this.hasValues;

        public static Interval Unite(Interval a, Interval b) {
            if (a.IsEmpty) {
                return b;
            }
            return b.IsEmpty ? a : new Interval(Math.Min(a.Low, b.Low), Math.Max(a.High, b.High));
        }
    }

    public interface IBounded {
        Box GetBoundingBox(Matrix trans);
    }

    public interface IPlane {
        Point3D Origin { get; }
        Direction DirX { get; }
        Direction DirY { get; }
        Direction DirZ { get; }
        bool ContainsCurve(ITrimmedCurve curve);
    }

    public sealed class Plane : IPlane {
        public Plane(Point3D origin, Direction dirX, Direction dirY) {
            this.Origin = origin;
            this.DirX = dirX;
            this.DirZ = Direction.Cross(dirX, dirY);
            this.DirY = Direction.Cross(this.DirZ, dirX);
        }

        public Point3D Origin { get; }
        public Direction DirX { get; }
        public Direction DirY { get; }
        public Direction DirZ { get; }

        /// <summary>
        /// The signed distance of a point from the plane, along its normal.
        /// </summary>
        internal static double SignedDistance(IPlane plane, Point3D point) => Vector.Dot(point - plane.Origin, plane.DirZ);

        public bool ContainsCurve(ITrimmedCurve curve) {
            return Array.TrueForAll(curve.GetPolyline(PolylineAccuracy.Fine), p => SignedDistance(this, p).LengthIsZero());
        }

        /// <summary>
        /// The same points, with either sense of normal.
        /// </summary>
        public static bool Coincident(IPlane a, IPlane b) {
            return a != null && b != null && a.DirZ.IsParallelTo(b.DirZ) &&
                   SignedDistance(a, b.Origin).LengthIsZero();
        }

        /// <summary>
        /// The same points and the same sense of normal.
        /// </summary>
        public static bool Equivalent(IPlane a, IPlane b) {
            return Coincident(a, b) && Vector.Dot(a.DirZ, b.DirZ) > 0;
        }

        /// <summary>
        /// The same origin and axes.
        /// </summary>
        public static bool EqualForms(IPlane a, IPlane b) {
            return a.Origin == b.Origin &&
                   ((Vector)a.DirX - b.DirX).Magnitude <= Accuracy.AngularAccuracy &&
                   ((Vector)a.DirY - b.DirY).Magnitude <= Accuracy.AngularAccuracy;
        }
    }

    public enum SurfaceType {
        Plane,
        Cylinder,
        Sphere,
        Torus
    }

    public enum PolylineAccuracy {
        Coarse,
        Medium,
        Fine
    }

    public interface ISpline {
    }

    public interface IRevolvedSurface {
    }

    public interface IHasAxis {
        Line Axis { get; }
    }

    public interface ICurveEvaluation {
        double Param { get; }
        Point3D Point { get; }
        Direction Tangent { get; }
    }

    public interface ICurve {
        ICurveEvaluation Evaluate(double param);
        ICurveEvaluation ProjectPoint(Point3D point);
        ICurve Reverse { get; }
    }

    public interface IPointCurve {
        Point3D Origin { get; }
    }

    public interface IHasCurve {
        bool IsGeometry<T>() where T : class;
    }

    public interface ITrimmedCurve : IHasCurve, IBounded {
        ICurve Curve { get; }
        Interval Interval { get; }
        Point3D StartPoint { get; }
        Point3D EndPoint { get; }
        ICurveEvaluation EvalProportion(double proportion);
        ICurveEvaluation ProjectPointToCurve(Point3D point);
        bool ContainsPoint(Point3D point);
        Point3D[] GetPolyline(PolylineAccuracy accuracy);
        T GetGeometry<T>() where T : class;
    }

    internal sealed class CurveEvaluation : ICurveEvaluation {
        public CurveEvaluation(double param, Point3D point, Direction tangent) {
            this.Param = param;
            this.Point = point;
            this.Tangent = tangent;
        }

        public double Param { get; }
        public Point3D Point { get; }
        public Direction Tangent { get; }
    }

    /// <summary>
    /// A straight line, parameterised by distance from its origin.
    /// </summary>
    public sealed class Line : ICurve {
        public Line(Point3D origin, Direction direction) {
            this.Origin = origin;
            this.Direction = direction;
        }

        public Point3D Origin { get; }
        public Direction Direction { get; }

        public ICurveEvaluation Evaluate(double param) =>
            new CurveEvaluation(param, this.Origin + param * this.Direction, this.Direction);

        public ICurveEvaluation ProjectPoint(Point3D point) => this.Evaluate(Vector.Dot(point - this.Origin, this.Direction));

        public ICurve Reverse => new Line(this.Origin, -this.Direction);
    }

    /// <summary>
    /// A curve that is one point.
    /// </summary>
    public sealed class PointGeometryCurve : ICurve, IPointCurve {
        public PointGeometryCurve(Point3D origin) {
            this.Origin = origin;
        }

        public Point3D Origin { get; }

        public ICurveEvaluation Evaluate(double param) => new CurveEvaluation(param, this.Origin, Direction.Zero);

        public ICurveEvaluation ProjectPoint(Point3D point) => this.Evaluate(0);

        public ICurve Reverse => this;
    }

    /// <summary>
    /// A curve between two of its parameters. The curves of this stand-in are straight, so two
    /// points make the polyline of any of them.
    /// </summary>
    public class TrimmedCurve : ITrimmedCurve {
        public TrimmedCurve(ICurve curve, Interval interval) {
            this.Curve = curve;
            this.Interval = interval;
        }

        public ICurve Curve { get; }
        public Interval Interval { get; }
        public Point3D StartPoint => this.Curve.Evaluate(this.Interval.Low).Point;
        public Point3D EndPoint => this.Curve.Evaluate(this.Interval.High).Point;

        public ICurveEvaluation EvalProportion(double proportion) =>
            this.Curve.Evaluate(this.Interval.Low + proportion * this.Interval.Span);

        public ICurveEvaluation ProjectPointToCurve(Point3D point) {
            double param = Math.Min(Math.Max(this.Curve.ProjectPoint(point).Param, this.Interval.Low), this.Interval.High);
            return this.Curve.Evaluate(param);
        }

        public bool ContainsPoint(Point3D point) => this.ProjectPointToCurve(point).Point == point;

        public Point3D[] GetPolyline(PolylineAccuracy accuracy) =>
            this.Curve is IPointCurve ? new[] { this.StartPoint } : new[] { this.StartPoint, this.EndPoint };

        public T GetGeometry<T>() where T : class => this.Curve as T;

        public bool IsGeometry<T>() where T : class => this.Curve is T;

        public Box GetBoundingBox(Matrix trans) => new Box(Array.ConvertAll(this.GetPolyline(PolylineAccuracy.Fine), p => trans * p));

        public static ITrimmedCurve Copy(ITrimmedCurve curve) => new TrimmedCurve(curve.Curve, curve.Interval);

        /// <summary>
        /// The whole of a bounded curve: a point curve at its one parameter.
        /// </summary>
        public static ITrimmedCurve Create(ICurve curve) => new TrimmedCurve(curve, new Interval(0));

        /// <summary>
        /// True when both cover the same points.
        /// </summary>
        public static bool AreCoincident(ITrimmedCurve a, ITrimmedCurve b) {
            return (a.StartPoint == b.StartPoint && a.EndPoint == b.EndPoint ||
                    a.StartPoint == b.EndPoint && a.EndPoint == b.StartPoint) &&
                   a.ContainsPoint(b.EvalProportion(0.5).Point) && b.ContainsPoint(a.EvalProportion(0.5).Point);
        }

        /// <summary>
        /// The curve's span as parameters of another curve that it lies on.
        /// </summary>
        public static Interval RemapInterval(ITrimmedCurve curve, ICurve onto) {
            return new Interval(onto.ProjectPoint(curve.StartPoint).Param, onto.ProjectPoint(curve.EndPoint).Param);
        }
    }

    public class LineSegment : TrimmedCurve {
        public LineSegment(Point3D start, Point3D end)
            : base(new Line(start, (end - start).Direction), new Interval(0, (end - start).Magnitude)) {
        }
    }

    public static class GeometryComparisonHelper {
        /// <summary>
        /// True when both lie on one curve: every point of each lies on the other's curve.
        /// </summary>
        public static bool CoincidentForms(ITrimmedCurve a, ITrimmedCurve b) {
            return LiesOn(a, b.Curve) && LiesOn(b, a.Curve);
        }

        private static bool LiesOn(ITrimmedCurve curve, ICurve onto) {
            return Array.TrueForAll(curve.GetPolyline(PolylineAccuracy.Fine), p => onto.ProjectPoint(p).Point == p);
        }
    }
}
