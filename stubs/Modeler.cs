// Stands in for the host CAD program: its solid-modelling kernel, a plain one for planar faces.
// It handles polyhedra and sheets whose faces are each bounded by one loop.
namespace SpaceClaim.Modeler.ModelerEvents {
    public interface ITracker {
    }
}

namespace SpaceClaim.Modeler {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using SpaceClaim.Geometry;
    using SpaceClaim.Modeler.ModelerEvents;

    public interface IFace : IBounded {
        T GetSurface<T>() where T : class;
        object Surface { get; }
        SurfaceType SurfaceType { get; }
        ICollection<IEdge> Edges { get; }
        bool IsReversed { get; }
    }

    public interface IEdge : ITrimmedCurve {
        ICollection<IFin> Fins { get; }
        ICollection<IFace> Faces { get; }
        bool IsReversed { get; }
        ICurveEvaluation ProjectPoint(Point3D point);
    }

    public interface IFin {
        IFace Face { get; }
        bool IsReversed { get; }
    }

    public interface IVertex {
        ICollection<IEdge> Edges { get; }
    }

    public interface IBodyIntersectionResult {
        /// <summary>
        /// The IFace, IEdge or IVertex of the target that gave the intersection.
        /// </summary>
        object ToolContributor { get; }
        ITrimmedCurve Intersection { get; }
    }

    public interface ISurfaceCurveIntPoint {
        Point3D Point { get; }
    }

    public interface IEdgeBoundBoxEnumerator : IEnumerator<IEdge> {
        bool Filter(IEdge edge);
        bool Task(IEdge edge, Box box);
    }

    public interface ISolidBody : IDisposable, IBounded {
        bool IsDeleted { get; }
        bool IsClosedBody { get; }

        ICollection<IBodyIntersectionResult> GetIntersections(ITracker tracker, ICollection<IFace> toolFaces, ISolidBody target,
                                                              ICollection<IEdge> targetEdges, ICollection<IFace> targetFaces, int options);

        bool Boolean(ISolidBody tool, BooleanOperation operation, BooleanOptions options, ITracker tracker, ICollection<ISolidBody> pieces);
    }

    public enum BooleanOperation {
        CutTargetWithTool
    }

    public enum GraphicalBooleanStatus {
        Inside,
        Outside,
        Intersecting,
        Failure
    }

    public class BooleanOptions {
        public bool AcceptOpenBody { get; set; }
        public bool AllowDisjoint { get; set; }
        public bool DoBooleanOnlyIfIntersect { get; set; }
        public bool NeedsClosedBody { get; set; }
        public bool SplitBody { get; set; }
        public bool OpenBody { get; set; }
        public bool IntersectOpenClosed { get; set; }
        public bool NonRegularBoolean { get; set; }
    }

    public static class GraphicalBooleanHelper {
        public delegate bool BooleanTask(ISolidBody target, ITracker tracker);

        /// <summary>
        /// Runs the task on a copy of the body: Failure when it fails, Inside when nothing is left,
        /// else Intersecting with the copy.
        /// </summary>
        public static GraphicalBooleanStatus DoGraphicalBooleanWithCopy(ISolidBody body, BooleanTask task, ITracker tracker, out ISolidBody result) {
            PolyhedralBody copy = ((PolyhedralBody)body).Copy();
            result = null;
            if (!task(copy, tracker)) {
                copy.Dispose();
                return GraphicalBooleanStatus.Failure;
            }
            if (copy.Faces.Count == 0) {
                copy.Dispose();
                return GraphicalBooleanStatus.Inside;
            }
            result = copy;
            return GraphicalBooleanStatus.Intersecting;
        }
    }

    public sealed class TemporaryBodyWrapper : IDisposable {
        public TemporaryBodyWrapper(ISolidBody body) {
            this.Body = body;
        }

        public ISolidBody Body { get; }

        public void Dispose() {
            this.Body?.Dispose();
        }
    }

    public static class FaceGeometry {
        /// <summary>
        /// The face's outward normal at the point.
        /// </summary>
        public static Direction Normal(IFace face, Point3D point) {
            Direction normal = face.GetSurface<IPlane>().DirZ;
            return face.IsReversed ? -normal : normal;
        }
    }

    public static class DefaultModeler {
        public static bool IsAcis => false;

        public static PolyhedralModeler Modeler { get; } = new PolyhedralModeler();
    }

    public sealed class PolyhedralModeler {
        public PolyhedralModeler CreateModel() {
            return new PolyhedralModeler();
        }

        /// <summary>
        /// A one-face sheet on the plane, covering the box; null for an empty box.
        /// </summary>
        public ISolidBody CreateSheet(IPlane plane, Box box) {
            if (box.IsEmpty) {
                return null;
            }
            Point3D center = box.Center - Plane.SignedDistance(plane, box.Center) * plane.DirZ;
            double r = box.Diameter + 1;
            Vector x = r * plane.DirX, y = r * plane.DirY;
            return new PolyhedralBody(new[] { center - x - y, center + x - y, center + x + y, center - x + y }, new[] { new[] { 0, 1, 2, 3 } });
        }

        /// <summary>
        /// The profile sheet's face swept along the path. The result stands for the half-space on
        /// the sweep side of the profile's plane when it is a Boolean's tool.
        /// </summary>
        public ISolidBody ExtrudeSketch(IList<ITrimmedCurve> path, ISolidBody profile, ITracker tracker, bool solid, double tolerance, bool simplify) {
            var sweep = new Vector();
            foreach (ITrimmedCurve curve in path) {
                sweep += curve.EndPoint - curve.StartPoint;
            }
            ModelerFace face = ((PolyhedralBody)profile).Faces.Cast<ModelerFace>().Single();
            PolyhedralBody body = PolyhedralBody.Prism(face.LoopPoints, sweep);
            body.HalfSpace = new Plane(face.LoopPoints[0], face.Plane.DirX, Vector.Dot(face.Plane.DirZ, sweep) < 0 ? -face.Plane.DirY : face.Plane.DirY);
            return body;
        }

        public IDictionary<ITrimmedCurve, ITrimmedCurve> CopyManyTrimmedCurvesOrEdges(IEnumerable<ITrimmedCurve> curves) {
            var copies = new Dictionary<ITrimmedCurve, ITrimmedCurve>();
            foreach (ITrimmedCurve curve in curves) {
                copies[curve] = TrimmedCurve.Copy(curve);
            }
            return copies;
        }

        public ICollection<IEdge> GetFaceEdges(IEnumerable<IFace> faces) {
            return faces.SelectMany(face => face.Edges).Distinct().ToList();
        }

        /// <summary>
        /// Walks the edges from the enumerator's Current on, giving each edge that passes Filter
        /// to Task with its box, until Task or MoveNext returns false.
        /// </summary>
        public void WalkEdgeBoundingBoxes(IEdgeBoundBoxEnumerator edges) {
            do {
                IEdge edge = edges.Current;
                if (edges.Filter(edge) && !edges.Task(edge, edge.GetBoundingBox(Matrix.Identity))) {
                    return;
                }
            } while (edges.MoveNext());
        }

        /// <summary>
        /// The points where the edge crosses or touches the plane; none for an edge in it.
        /// </summary>
        public ICollection<ISurfaceCurveIntPoint> Intersect(IPlane plane, IEdge edge) {
            var points = new List<ISurfaceCurveIntPoint>();
            Point3D start = edge.StartPoint, end = edge.EndPoint;
            double a = PolyhedralBody.Distance(plane, start), b = PolyhedralBody.Distance(plane, end);
            if (a == 0 && b == 0) {
                return points;
            }
            if (a == 0 || b == 0 || a * b < 0) {
                points.Add(new IntPoint(PolyhedralBody.Crossing(start, a, end, b)));
            }
            return points;
        }

        private sealed class IntPoint : ISurfaceCurveIntPoint {
            public IntPoint(Point3D point) {
                this.Point = point;
            }

            public Point3D Point { get; }
        }
    }

    /// <summary>
    /// A polyhedral body: points, and face loops of point indices wound so that the normal points
    /// out of the body. Each edge joins two points, and runs from the lower index to the higher;
    /// each face using it has a fin, reversed when that face's loop runs against the edge.
    /// </summary>
    public sealed class PolyhedralBody : ISolidBody {
        private List<ModelerFace> faces;
        private List<ModelerEdge> edges;

        public PolyhedralBody(IList<Point3D> points, IList<int[]> loops) {
            this.Build(points, loops);
        }

        public IList<Point3D> Points { get; private set; }
        public IList<IFace> Faces => this.faces.ToArray();
        public IList<IEdge> Edges => this.edges.ToArray();
        public bool IsDeleted { get; private set; }
        public bool IsClosedBody => this.edges.All(edge => edge.Fins.Count == 2);

        /// <summary>
        /// For a body made by ExtrudeSketch: its profile's plane, with DirZ along the sweep.
        /// </summary>
        internal Plane HalfSpace { get; set; }

        private void Build(IList<Point3D> points, IList<int[]> loops) {
            this.Points = points.ToArray();
            this.faces = new List<ModelerFace>();
            this.edges = new List<ModelerEdge>();
            var edgeMap = new Dictionary<(int, int), ModelerEdge>();
            var vertices = new Dictionary<int, ModelerVertex>();
            foreach (int[] loop in loops) {
                var face = new ModelerFace(this, loop);
                this.faces.Add(face);
                for (int i = 0; i < loop.Length; i++) {
                    int a = loop[i], b = loop[(i + 1) % loop.Length];
                    var key = (Math.Min(a, b), Math.Max(a, b));
                    if (!edgeMap.TryGetValue(key, out ModelerEdge edge)) {
                        edgeMap[key] = edge = new ModelerEdge(this, key.Item1, key.Item2);
                        this.edges.Add(edge);
                        foreach (int v in new[] { key.Item1, key.Item2 }) {
                            if (!vertices.TryGetValue(v, out ModelerVertex vertex)) {
                                vertices[v] = vertex = new ModelerVertex(v);
                            }
                            vertex.Edges.Add(edge);
                        }
                    }
                    edge.Fins.Add(new ModelerFin(face, a > b));
                    face.Edges.Add(edge);
                }
            }
            foreach (ModelerEdge edge in this.edges) {
                edge.StartVertex = vertices[edge.Start];
                edge.EndVertex = vertices[edge.End];
            }
        }

        /// <summary>
        /// The closed body that a planar profile sweeps along a vector, the profile wound either
        /// way.
        /// </summary>
        public static PolyhedralBody Prism(IList<Point3D> profile, Vector sweep) {
            Point3D[] loop = profile.ToArray();
            if (Vector.Dot(ModelerFace.Normal(loop), sweep) < 0) {
                Array.Reverse(loop);
            }
            int n = loop.Length;
            var loops = new List<int[]> { Enumerable.Range(0, n).Reverse().ToArray(), Enumerable.Range(n, n).ToArray() };
            for (int i = 0; i < n; i++) {
                loops.Add(new[] { i, (i + 1) % n, (i + 1) % n + n, i + n });
            }
            return new PolyhedralBody(loop.Concat(loop.Select(p => p + sweep)).ToArray(), loops);
        }

        internal PolyhedralBody Copy() {
            return new PolyhedralBody(this.Points, this.faces.Select(face => face.Loop).ToList());
        }

        public Box GetBoundingBox(Matrix trans) {
            return new Box(this.faces.SelectMany(face => face.Loop).Distinct().Select(v => trans * this.Points[v]).ToArray());
        }

        public void Dispose() {
            this.IsDeleted = true;
        }

        /// <summary>
        /// The signed distance of a point from the plane, with distances within LengthAccuracy
        /// taken as zero.
        /// </summary>
        internal static double Distance(IPlane plane, Point3D point) {
            double distance = Plane.SignedDistance(plane, point);
            return distance.LengthIsZero() ? 0 : distance;
        }

        /// <summary>
        /// Where the plane meets the segment between points at the given distances; the result
        /// does not depend on the order of the two.
        /// </summary>
        internal static Point3D Crossing(Point3D p, double dp, Point3D q, double dq) {
            if (dp == 0 || dq == 0) {
                return dp == 0 ? p : q;
            }
            if (p.X > q.X || p.X == q.X && (p.Y > q.Y || p.Y == q.Y && p.Z > q.Z)) {
                return Crossing(q, dq, p, dp);
            }
            return p + dp / (dp - dq) * (q - p);
        }

        /// <summary>
        /// Called on a sheet: where its plane meets the target's faces. Each stretch where the
        /// plane crosses a face is a segment with the face as contributor, an edge lying in the
        /// plane is given once as itself, and a point of the target that the plane only touches is
        /// given once as a point curve with its vertex. The sheet covers the target's box, so its
        /// boundary is not met.
        /// </summary>
        public ICollection<IBodyIntersectionResult> GetIntersections(ITracker tracker, ICollection<IFace> toolFaces, ISolidBody target,
                                                                     ICollection<IEdge> targetEdges, ICollection<IFace> targetFaces, int options) {
            IPlane plane = this.faces[0].Plane;
            var results = new List<IBodyIntersectionResult>();
            var seen = new HashSet<object>();
            foreach (ModelerFace face in targetFaces ?? ((PolyhedralBody)target).Faces) {
                foreach (LineSegment segment in face.CrossingSegments(plane)) {
                    results.Add(new IntersectionResult(face, segment));
                }
                foreach (ModelerEdge edge in face.Edges) {
                    if (plane.ContainsCurve(edge) && seen.Add(edge)) {
                        results.Add(new IntersectionResult(edge, edge));
                    }
                    foreach (ModelerVertex vertex in new[] { edge.StartVertex, edge.EndVertex }) {
                        if (face.Body.IsTouchedOnly(vertex, plane) && seen.Add(vertex)) {
                            results.Add(new IntersectionResult(vertex, TrimmedCurve.Create(new PointGeometryCurve(face.Body.Points[vertex.Index]))));
                        }
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// True for a point on the plane whose edges all run to one side of it.
        /// </summary>
        private bool IsTouchedOnly(ModelerVertex vertex, IPlane plane) {
            if (Distance(plane, this.Points[vertex.Index]) != 0) {
                return false;
            }
            var sides = vertex.Edges.Cast<ModelerEdge>()
                .Select(edge => Math.Sign(Distance(plane, this.Points[edge.Start == vertex.Index ? edge.End : edge.Start])))
                .Distinct().ToList();
            return sides.Count == 1 && sides[0] != 0;
        }

        /// <summary>
        /// Only CutTargetWithTool with a tool made by ExtrudeSketch: this body keeps what lies off
        /// the tool's half-space. Each face is clipped to the kept side, and the opening is closed
        /// by cap faces on the plane, chained from the clipped faces' new boundary edges.
        /// </summary>
        public bool Boolean(ISolidBody tool, BooleanOperation operation, BooleanOptions options, ITracker tracker, ICollection<ISolidBody> pieces) {
            Plane halfSpace = (tool as PolyhedralBody)?.HalfSpace;
            if (operation != BooleanOperation.CutTargetWithTool || halfSpace == null || this.IsDeleted) {
                return false;
            }
            var points = new List<Point3D>();
            int IndexOf(Point3D point) {
                int index = points.FindIndex(p => p == point);
                if (index < 0) {
                    points.Add(point);
                    index = points.Count - 1;
                }
                return index;
            }
            var loops = new List<int[]>();
            var capEdges = new Dictionary<int, int>();
            foreach (ModelerFace face in this.faces) {
                List<List<Point3D>> kept = face.Clip(halfSpace, out List<(Point3D From, Point3D To)> openings);
                foreach (List<Point3D> loop in kept) {
                    int[] indices = loop.Select(IndexOf).ToArray();
                    if (indices.Distinct().Count() >= 3) {
                        loops.Add(indices);
                    }
                }
                foreach (var opening in openings) {
                    capEdges[IndexOf(opening.To)] = IndexOf(opening.From);
                }
            }
            while (capEdges.Count > 0) {
                var cap = new List<int> { capEdges.Keys.First() };
                while (capEdges.TryGetValue(cap[cap.Count - 1], out int next)) {
                    capEdges.Remove(cap[cap.Count - 1]);
                    if (next != cap[0]) {
                        cap.Add(next);
                    }
                }
                if (cap.Count >= 3) {
                    loops.Add(cap.ToArray());
                }
            }
            this.Build(points, loops);
            return true;
        }

        private sealed class IntersectionResult : IBodyIntersectionResult {
            public IntersectionResult(object contributor, ITrimmedCurve intersection) {
                this.ToolContributor = contributor;
                this.Intersection = intersection;
            }

            public object ToolContributor { get; }
            public ITrimmedCurve Intersection { get; }
        }
    }

    internal sealed class ModelerFace : IFace {
        public ModelerFace(PolyhedralBody body, int[] loop) {
            this.Body = body;
            this.Loop = loop;
            Point3D[] points = this.LoopPoints = loop.Select(v => body.Points[v]).ToArray();
            Direction dirZ = Normal(points);
            Direction dirX = (points[1] - points[0]).Direction.RemoveComponent(dirZ);
            this.Plane = new Plane(points[0], dirX, Direction.Cross(dirZ, dirX));
        }

        /// <summary>
        /// The normal of a loop, by Newell's sum: it points to the side the loop turns
        /// counter-clockwise around.
        /// </summary>
        public static Direction Normal(Point3D[] points) {
            var normal = new Vector();
            for (int i = 0; i < points.Length; i++) {
                normal += Vector.Cross(points[i] - Point3D.Origin, points[(i + 1) % points.Length] - Point3D.Origin);
            }
            return normal.Direction;
        }

        public PolyhedralBody Body { get; }
        public int[] Loop { get; }
        public Plane Plane { get; }
        public Point3D[] LoopPoints { get; }
        public object Surface => this.Plane;
        public SurfaceType SurfaceType => SurfaceType.Plane;
        public ICollection<IEdge> Edges { get; } = new List<IEdge>();
        public bool IsReversed => false;

        public T GetSurface<T>() where T : class => this.Plane as T;

        public Box GetBoundingBox(Matrix trans) => new Box(this.LoopPoints.Select(p => trans * p).ToArray());

        /// <summary>
        /// Where the line of the two planes meets the loop, as sorted parameters along that line
        /// paired into the stretches inside the loop. Points on the plane count on the positive
        /// side or on the other, as asked: the stretches of both readings are the plane's real
        /// crossings, while a stretch of only one of them runs along the loop's boundary.
        /// </summary>
        private List<(double Low, double High)> Stretches(IPlane plane, Direction along, bool zeroIsPositive, IList<Point3D> crossings) {
            Point3D[] points = this.LoopPoints;
            var found = new List<(double Param, Point3D Point)>();
            for (int i = 0; i < points.Length; i++) {
                Point3D p = points[i], q = points[(i + 1) % points.Length];
                double dp = PolyhedralBody.Distance(plane, p), dq = PolyhedralBody.Distance(plane, q);
                if ((dp > 0 || dp == 0 && zeroIsPositive) != (dq > 0 || dq == 0 && zeroIsPositive)) {
                    Point3D crossing = PolyhedralBody.Crossing(p, dp, q, dq);
                    found.Add((Vector.Dot(crossing - Point3D.Origin, along), crossing));
                }
            }
            found.Sort((a, b) => a.Param.CompareTo(b.Param));
            var stretches = new List<(double, double)>();
            for (int i = 0; i + 1 < found.Count; i += 2) {
                stretches.Add((found[i].Param, found[i + 1].Param));
                crossings?.Add(found[i].Point);
                crossings?.Add(found[i + 1].Point);
            }
            return stretches;
        }

        /// <summary>
        /// The segments where the plane crosses this face, running along Cross(plane normal, face
        /// normal).
        /// </summary>
        public IEnumerable<LineSegment> CrossingSegments(IPlane plane) {
            Direction along = Direction.Cross(plane.DirZ, this.Plane.DirZ);
            if (along.UnitVector.Magnitude == 0) {
                yield break;
            }
            var crossings = new List<Point3D>();
            List<(double Low, double High)> above = this.Stretches(plane, along, true, crossings);
            List<(double Low, double High)> below = this.Stretches(plane, along, false, null);
            Point3D basePoint = crossings.FirstOrDefault();
            double baseParam = Vector.Dot(basePoint - Point3D.Origin, along);
            foreach (var a in above) {
                foreach (var b in below) {
                    double low = Math.Max(a.Low, b.Low), high = Math.Min(a.High, b.High);
                    if ((high - low).LengthIsPositive()) {
                        yield return new LineSegment(basePoint + (low - baseParam) * along, basePoint + (high - baseParam) * along);
                    }
                }
            }
        }

        /// <summary>
        /// This face's loops that lie off the half-space (points on its plane are kept), and the
        /// openings that join them along the plane, each from the loop's exit to its next entry.
        /// </summary>
        public List<List<Point3D>> Clip(IPlane halfSpace, out List<(Point3D From, Point3D To)> openings) {
            openings = new List<(Point3D, Point3D)>();
            Point3D[] points = this.LoopPoints;
            double[] distances = points.Select(p => PolyhedralBody.Distance(halfSpace, p)).ToArray();
            if (distances.All(d => d <= 0)) {
                return new List<List<Point3D>> { points.ToList() };
            }
            if (distances.All(d => d > 0)) {
                return new List<List<Point3D>>();
            }
            // The kept runs of the loop, each from an entry onto the plane to an exit from it.
            var runs = new List<List<Point3D>>();
            List<Point3D> run = null;
            int n = points.Length;
            int start = Enumerable.Range(0, n).First(i => distances[i] > 0);
            for (int k = 1; k <= n; k++) {
                int i = (start + k) % n, prev = (start + k - 1) % n;
                bool kept = distances[i] <= 0;
                if (kept && distances[prev] > 0) {
                    run = new List<Point3D> { PolyhedralBody.Crossing(points[prev], distances[prev], points[i], distances[i]) };
                    runs.Add(run);
                }
                if (kept) {
                    run.Add(points[i]);
                    int next = (i + 1) % n;
                    if (distances[next] > 0) {
                        run.Add(PolyhedralBody.Crossing(points[i], distances[i], points[next], distances[next]));
                    }
                }
            }
            // Along the plane, the sorted crossings pair into the stretches inside the face: each
            // run's exit goes on to the entry that it is paired with.
            Direction along = Direction.Cross(halfSpace.DirZ, this.Plane.DirZ);
            var ends = runs.SelectMany(r => new[] { r[0], r[r.Count - 1] })
                .OrderBy(p => Vector.Dot(p - Point3D.Origin, along)).ToList();
            var loops = new List<List<Point3D>>();
            var unused = new List<List<Point3D>>(runs);
            while (unused.Count > 0) {
                var loop = new List<Point3D>();
                List<Point3D> current = unused[0];
                while (unused.Remove(current)) {
                    loop.AddRange(current);
                    Point3D exit = current[current.Count - 1];
                    int index = ends.FindIndex(p => p == exit);
                    Point3D entry = ends[index % 2 == 0 ? index + 1 : index - 1];
                    if (exit != entry) {
                        openings.Add((exit, entry));
                    }
                    current = runs.FirstOrDefault(r => r[0] == entry) ?? current;
                }
                loops.Add(loop.Where((p, i) => p != loop[(i + 1) % loop.Count]).ToList());
            }
            return loops;
        }
    }

    internal sealed class ModelerEdge : LineSegment, IEdge {
        public ModelerEdge(PolyhedralBody body, int start, int end) : base(body.Points[start], body.Points[end]) {
            this.Start = start;
            this.End = end;
        }

        public int Start { get; }
        public int End { get; }
        public ModelerVertex StartVertex { get; set; }
        public ModelerVertex EndVertex { get; set; }
        public ICollection<IFin> Fins { get; } = new List<IFin>();
        public ICollection<IFace> Faces => this.Fins.Select(fin => fin.Face).ToList();
        public bool IsReversed => false;

        public ICurveEvaluation ProjectPoint(Point3D point) => this.Curve.ProjectPoint(point);
    }

    internal sealed class ModelerFin : IFin {
        public ModelerFin(IFace face, bool isReversed) {
            this.Face = face;
            this.IsReversed = isReversed;
        }

        public IFace Face { get; }
        public bool IsReversed { get; }
    }

    internal sealed class ModelerVertex : IVertex {
        public ModelerVertex(int index) {
            this.Index = index;
        }

        public int Index { get; }
        public ICollection<IEdge> Edges { get; } = new List<IEdge>();
    }
}
