/*
 * Keeps a lazily refreshed planar section of one nominal body: the curves where the section plane
 * crosses each face, stored as SectionCut entries, and the curves or points where it meets each
 * edge, stored as EdgeCut entries keyed by edge id. Every public accessor first calls Update,
 * which detects document and body changes and hands UpdateCuts and UpdateEdges to the two child
 * queues as callbacks for the changed ids. It then calls SectionFaces to recompute queued faces
 * and edges by intersecting a temporary sheet on the plane with the body. Cuts for one face are
 * kept contiguous in the cuts list, and faceToCutIndex points at the first of them. A second group
 * of members builds a cut body by subtracting a slab extruded from the plane toward +DirZ, caching
 * the result status until the next section update.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

using SpaceClaim.Collections;
using SpaceClaim.Geometry;
using SpaceClaim.Modeler;
using SpaceClaim.Modeler.ModelerEvents;

namespace SpaceClaim.Section
{
    /// <summary>
    /// Sections one body master with one plane, both set by the constructor and never changed; face
    /// cuts, edge cuts and the cached cut body are all derived from that pair and are rebuilt when
    /// the body's definition changes.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "This class needs to do a lot. We partitioned as much as we could out.")]
    public class PlanarSection : Base
    {
        //
        // Section Update Data
        #region Section Update Data

        // Used to avoid computing the section multiple times per undo/redo, once for each call to Update.
        // ObjectId.Empty indicates the initial state.
        private ObjectId lastDocUpdateState = ObjectId.Empty;

        // results of the last section update
        private PlanarSectionUpdateState updateState = PlanarSectionUpdateState.CreateRuntimeUpdateState();

        // sorted list of cuts - see the class SectionCutComparer for details.
        // we maintain this list even if we do selective updating - we leave out
        // the unupdated faces.
        private readonly List<SectionCut> cuts = new List<SectionCut>();

        // indexes into the gets of this list, which is sorted by (faceId, curveId)
        private readonly Dictionary<ObjectId<INominalFaceDef>, int> faceToCutIndex = new Dictionary<ObjectId<INominalFaceDef>, int>();

        // dictionary from edge id to intersections that terminate on that edge
        private readonly Dictionary<ObjectId<INominalEdgeDef>, EdgeCut> edgeCuts = new Dictionary<ObjectId<INominalEdgeDef>, EdgeCut>();

        // the update state - keeps track of what has been updated.
        private readonly ChildQueue<INominalFaceDef> faceQueue = new ChildQueue<INominalFaceDef>();

        // and the same for edge updates.
        private readonly ChildQueue<INominalEdgeDef> edgeQueue = new ChildQueue<INominalEdgeDef>();

        /// <summary>
        /// Recomputes the given face and edge ids and appends their results to cuts and edgeCuts.
        /// Both ids lists normally come from the queues, so this must run after Update has already
        /// removed stale entries for those ids.
        /// </summary>
        private void SectionFaces(ICollection<ObjectId<INominalFaceDef>> faceIds, ICollection<ObjectId<INominalEdgeDef>> edgeIds)
        {
            // An empty request returns before updateState is replaced, so a query with nothing
            // queued keeps the previous update state.
            if (faceIds.Count == 0 && edgeIds.Count == 0)
                return;
            IDocument document = Document;
            var nomBody = MasterBody;
            var template = nomBody.Definition.RawFormTemplate;
            Box bodyBox = ((IBounded)nomBody).GetBoundingBox(Matrix.Identity);
            // When the body's box misses the plane, no face or edge can be cut, so the modeler
            // work is skipped but the ids are still passed to Dequeue below, exactly as on the
            // normal path.
            if (bodyBox.IntersectsPlane(sectionPlane))
            {
                DoSectionFaces(faceIds, edgeIds, template, bodyBox);
            }
            faceQueue.Dequeue(document, faceIds);
            edgeQueue.Dequeue(document, edgeIds);
            // A new runtime update state is created after every non-empty recompute, so a state
            // object fetched before this call describes only the earlier recompute.
            updateState = PlanarSectionUpdateState.CreateRuntimeUpdateState();
        }

        [Conditional("DEBUG")]
        private void AssertBodyIsFullyLabeled(INominalBodyDef nomBodyDef)
        {
        }

        // the actual InternalSectionFaces 
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Temporarily suppressing warning related to go around release schedule")]
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Temporarily suppressing warning related to go around release schedule")]
        private void DoSectionFaces(ICollection<ObjectId<INominalFaceDef>> faceIds, ICollection<ObjectId<INominalEdgeDef>> edgeIds, IRawFormTemplate template, Box bodyBox)
        {
            // Edges still in this set at the end were not covered by a coincident face, an
            // intersection result or a face without intersections; only those are intersected one
            // by one through the bounding-box walk.
            Set<ObjectId<INominalEdgeDef>> edges = new Set<ObjectId<INominalEdgeDef>>(edgeIds);

            // Faces lying in the section plane are kept out of the modeler intersection; only
            // their boundary edges are recorded, as whole-edge cuts, further down.
            Set<IFace> faces = new Set<IFace>(faceIds.Count);
            var coincidentFaces = new LazyList<IFace>();
            foreach (ObjectId<INominalFaceDef> faceId in faceIds)
            {
                IFace face = template.GetModelerFace(faceId.Id);
                if (FaceIsCoincidentWithSectionPlane(face))
                {
                    coincidentFaces.Add(face);
                }
                else
                {
                    faces.Add(face);
                }
            }
            if (coincidentFaces.Count > 0)
            {
                // A set, so an edge shared by two coincident faces is collected once.
                var allCoincidentEdges = new Set<IEdge>();

                foreach (IFace face in coincidentFaces)
                {
                    allCoincidentEdges.AddRange(face.Edges);
                }

                if (allCoincidentEdges.Count > 0)
                {
                    // The ids are built by enumerating the same set, and Walk.InParallel pairs
                    // each edge with its id by position, so both enumerations must visit the set
                    // in the same order.
                    ICollection<ObjectId<INominalEdgeDef>> trimIds = EdgeIdGetter(template, allCoincidentEdges);
                    foreach (var walked in Walk.InParallel(allCoincidentEdges, trimIds))
                    {
                        // A notch is needed when some face on the edge is not among this call's
                        // coincident faces, which also counts a coincident face that was not in
                        // this batch; the SuperSketcher license turns notches off for these edges.
                        bool adjacentFacesRequireNotches = !AdjacentFacesAreCoincidentWithSectionPlane(walked.First, coincidentFaces.List) && !License.Instance.IsSuperSketcherEnabled;
                        if (edgeCuts.TryGetValue(walked.Second, out EdgeCut trim))
                        {
                            trim.Add(walked.First, adjacentFacesRequireNotches);
                        }
                        else
                            edgeCuts.Add(walked.Second, new EdgeCut(walked.First, adjacentFacesRequireNotches));
                    }
                    // These edges already have whole-curve entries, so they are taken out of the
                    // set that feeds the bounding-box walk at the end.
                    edges.RemoveRange(trimIds);
                }
            }

            if (faces.Count > 0)
            {
                // The sheet spans the section plane within the body's box and is disposed by the
                // wrapper when the block ends; it exists only to be intersected with the template
                // body.
                using (TemporaryBodyWrapper wrapper = new TemporaryBodyWrapper(DefaultModeler.Modeler.CreateModel().CreateSheet(sectionPlane, bodyBox)))
                {
                    // Each result names its tool contributor on the body, which is either a face,
                    // an edge or a vertex; the branches below sort results by that kind.
                    var results = wrapper.Body.GetIntersections(null, null, template.Body, null, faces, 0);
                    try
                    {
                        if (results.Count > 0)
                        {
                            var faceToResults = new Dictionary<IFace, List<IBodyIntersectionResult>>(results.Count);
                            foreach (IBodyIntersectionResult result in results)
                            {
                                IFace face = result.ToolContributor as IFace;
                                IEdge edge = result.ToolContributor as IEdge;
                                IVertex vertex = result.ToolContributor as IVertex;
                                // An intersection lying on an edge is recorded as an edge cut and,
                                // in most cases, also credited to one adjacent face so that face
                                // gets a section curve there.
                                if (edge != null)
                                {
                                    ObjectId<INominalEdgeDef> edgeId = new ObjectId<INominalEdgeDef>(template.GetDesignEdgeId(edge));
                                    edges.Remove(edgeId);
                                    // A point-curve result on an edge is treated as a fin touching
                                    // the plane at a point rather than a curve along the edge.
                                    bool generatedByFinDespiteARegularVertex = result.Intersection.IsGeometry<IPointCurve>();
                                    // for normal intersections, intersecting a fin means this edge is damaged.
                                    if (!generatedByFinDespiteARegularVertex)
                                        face = GetMostPerpendicularFace(edge);
                                    // The notch flag is true for point results and for any edge
                                    // curve that was credited to a face, and false only when no
                                    // face took the curve.
                                    if (edgeCuts.TryGetValue(edgeId, out EdgeCut edgeCut))
                                        edgeCut.Add(TrimmedCurve.Copy(result.Intersection), generatedByFinDespiteARegularVertex || face != null);
                                    else
                                        edgeCuts[edgeId] = new EdgeCut(result.Intersection, generatedByFinDespiteARegularVertex || face != null);

                                    // Point results and edge curves with no owning face produce
                                    // only the edge cut and never a face cut.
                                    if (face == null || generatedByFinDespiteARegularVertex)
                                        continue;
                                }
                                else if (vertex != null)
                                {
                                    // A vertex hit is recorded as a point on every edge meeting at
                                    // that vertex, always without a notch, and never reaches the
                                    // face grouping below.
                                    foreach (IEdge vEdge in vertex.Edges)
                                    {
                                        ObjectId<INominalEdgeDef> vEdgeId = new ObjectId<INominalEdgeDef>(template.GetDesignEdgeId(vEdge));
                                        edges.Remove(vEdgeId);
                                        if (edgeCuts.TryGetValue(vEdgeId, out EdgeCut edgeCut))
                                            edgeCut.Add(TrimmedCurve.Copy(result.Intersection), false);
                                        else edgeCuts[vEdgeId] = new EdgeCut(result.Intersection, false);
                                    }
                                    continue;
                                }
                                if (face != null)
                                {
                                    // Removing the face here marks it as intersected; faces left
                                    // in the set afterwards had no results, and their edges are
                                    // skipped by the walk at the end.
                                    faces.Remove(face);
                                    if (!faceToResults.TryGetValue(face, out List<IBodyIntersectionResult> faceResults))
                                        faceToResults[face] = faceResults = new List<IBodyIntersectionResult>();
                                    faceResults.Add(result);
                                }
                            }

                            // Curves of faces with exactly one result are copied in one batch
                            // call; SortSectionResults looks each one up in this dictionary and
                            // copies on its own any curve that is missing.
                            IDictionary<ITrimmedCurve, ITrimmedCurve> copyDictionary = DefaultModeler.Modeler.CopyManyTrimmedCurvesOrEdges(WalkSingleIntersectionCurves(faceToResults));

                            foreach (KeyValuePair<IFace, List<IBodyIntersectionResult>> pair in faceToResults)
                                SortSectionResults(template, copyDictionary, pair.Key, pair.Value);
                        }
                    }
                    finally
                    {
                        // Runs even when sorting throws, so the result collection is released on
                        // every path.
                        Disposable.DisposeIfPossible(results);
                    }
                }

            }
            // Faces remaining here were not cut by the plane, so their edges are dropped from the
            // walk; when no face was queued this loop has nothing to visit.
            foreach (IEdge edge in DefaultModeler.Modeler.GetFaceEdges(faces))
            {
                ObjectId edgeId = template.GetDesignEdgeId(edge);
                // Edges without a design id have no key in edgeCuts and are ignored.
                if (edgeId.IsEmpty)
                    continue;
                edges.Remove(new ObjectId<INominalEdgeDef>(edgeId));
            }

            // Only the leftover edges are intersected one at a time; EdgeEnumerator.Task writes
            // their results straight into edgeCuts.
            if (edges.Count > 0)
                DefaultModeler.Modeler.WalkEdgeBoundingBoxes(new EdgeEnumerator(this, CollectionHelper.ToArray(edges), template));

        }

        /// <summary>
        /// Returns one id per edge, in the order the collection enumerates, with the array sized
        /// from edges.Count; the caller pairs this array back with the edges by position.
        /// </summary>
        private static ICollection<ObjectId<INominalEdgeDef>> EdgeIdGetter(IRawFormTemplate template, ICollection<IEdge> edges)
        {
            ObjectId<INominalEdgeDef>[] ids = new ObjectId<INominalEdgeDef>[edges.Count];
            int count = 0;
            foreach (IEdge edge in edges)
            {
                ids[count++] = new ObjectId<INominalEdgeDef>(template.GetDesignEdgeId(edge));
            }
            return ids;
        }

        /// <summary>
        /// Yields the intersection curve of each face that has exactly one result, skipping faces
        /// with several; a null dictionary yields nothing.
        /// </summary>
        private static IEnumerable<ITrimmedCurve> WalkSingleIntersectionCurves(IDictionary<IFace, List<IBodyIntersectionResult>> faceToResults)
        {
            if (faceToResults != null)
            {
                foreach (KeyValuePair<IFace, List<IBodyIntersectionResult>> entry in faceToResults)
                {
                    IBodyIntersectionResult onlyResult;
                    if (entry.Value.TryGetSingleMember(out onlyResult))
                        yield return onlyResult.Intersection;
                }
            }
        }

        /// <summary>
        /// True when every face on the edge is in the coincident list; an edge with no faces also
        /// returns true, so the caller marks it as needing no notch.
        /// </summary>
        private static bool AdjacentFacesAreCoincidentWithSectionPlane(IEdge edge, ICollection<IFace> coincidentFaces)
        {
            foreach (IFace face in edge.Faces)
            {
                if (!coincidentFaces.Contains(face))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Compares the face's plane surface with the section plane using the geometry library's
        /// coincidence test.
        /// </summary>
        private bool FaceIsCoincidentWithSectionPlane(IFace face)
        {
            return Geometry.Plane.Coincident(face.GetSurface<IPlane>(), sectionPlane);
        }

        // when a face has a curve in common with the face and 
        // is not equivalent to the face, we want to know
        // which of its fins form the same notch as the fin on the section plane.
        // If the normal of said fins (running counter clockwise) is in the same
        // direction of our sketch plane, we want to return that face.
        private IFace GetMostPerpendicularFace(IEdge edge)
        {
            // The fin count decides the path: one fin returns its face at once, two fins are
            // compared by their normals, and any other count falls back to the first fin's face.
            ICollection<IFin> fins = edge.Fins;

            IFin theOnlyFin;
            //The edge only has 1 intersection, meaning it is a wire that is within the section plane
            if (fins.TryGetSingleMember(out theOnlyFin))
                return theOnlyFin.Face;

            IFin lhsFin, rhsFin;

            // the edge touches one face, and is presumably a wire boundary edge, with this face moving away from the section plane. - return the only fin
            if (!fins.TryGetMembers(out lhsFin, out rhsFin))
            {
                return fins.GetFirstMember().Face;
            }

            // get a point on the edge
            ICurveEvaluation eval = edge.EvalProportion(0.5);
            Point3D point = eval.Point;

            // grab the section plane normal and the actual face normals.
            Direction sectionNormal = sectionPlane.DirZ;
            IFace lhsFace = lhsFin.Face;
            IFace rhsFace = rhsFin.Face;
            Direction fLhsNormal = FaceGeometry.Normal(lhsFace, point);
            Direction fRhsNormal = FaceGeometry.Normal(rhsFace, point);

            // Could do cos-1 to get angle, but since all we want is which one is closer to perpendicular, we can operate in the cos domain.
            double cosLhs = Math.Abs(Vector.Dot(fLhsNormal, sectionNormal));
            double cosRhs = Math.Abs(Vector.Dot(fRhsNormal, sectionNormal));
            if (Accuracy.LengthIsPositive(cosLhs - cosRhs))
                return rhsFace;
            if (Accuracy.LengthIsPositive(cosRhs - cosLhs))
                return lhsFace;

            // if we're coincident with one of the edges, return the other edge if it's not planar. Otherwise return null.
            if (Accuracy.LengthIsZero(cosLhs - 1))
            {
                bool lhsPlanar = lhsFace.SurfaceType == SurfaceType.Plane;
                bool rhsPlanar = rhsFace.SurfaceType == SurfaceType.Plane;
                if (lhsPlanar && rhsPlanar)
                    return null;
                if (lhsPlanar)
                    return rhsFace;
                if (rhsPlanar)
                    return lhsFace;
            }

            // They are the same, weed out false positives by checking their fins
            Direction finTangent = eval.Tangent;
            Direction lhsFinDirection, rhsFinDirection;
            if (FinIsReverseOfCurve(edge, lhsFin))
            {
                lhsFinDirection = -finTangent;
                rhsFinDirection = finTangent;
            }
            else
            {
                lhsFinDirection = finTangent;
                rhsFinDirection = -finTangent;
            }

            // The cross product of a face normal and its fin direction lies in that face and
            // across the edge; a negative dot with the plane normal counts that face as notching
            // the section plane.
            Direction lhsNotch = Direction.Cross(fLhsNormal, lhsFinDirection);
            Direction rhsNotch = Direction.Cross(fRhsNormal, rhsFinDirection);
            bool lhsIsNotchingSectionPlane = Vector.Dot(lhsNotch, sectionNormal) < 0;
            bool rhsIsNotchingSectionPlane = Vector.Dot(rhsNotch, sectionNormal) < 0;

            // A face is chosen only when it alone notches; when both or neither do, lhsFace is
            // returned.
            if (lhsIsNotchingSectionPlane && !rhsIsNotchingSectionPlane)
                return lhsFace;
            if (rhsIsNotchingSectionPlane && !lhsIsNotchingSectionPlane)
                return rhsFace;

            return lhsFace;
        }

        /// <summary>
        /// The fin runs against the curve when exactly one of the fin and the edge is reversed; for
        /// example, both reversed gives false.
        /// </summary>
        private static bool FinIsReverseOfCurve(IEdge edge, IFin fin)
        {
            bool finReversed = fin.IsReversed;
            bool edgeReversed = edge.IsReversed;
            return finReversed ^ edgeReversed;
        }

        /// <summary>
        /// Appends one face's results to cuts as a contiguous run and points faceToCutIndex at its
        /// first entry. The face must not already have cuts in the list, or GetCuts and UpdateCuts
        /// would see two runs.
        /// </summary>
        private void SortSectionResults(IRawFormTemplate template, IDictionary<ITrimmedCurve, ITrimmedCurve> copyDictionary, IFace face, ICollection<IBodyIntersectionResult> results)
        {
            ObjectId<INominalFaceDef> faceId = new ObjectId<INominalFaceDef>(template.GetDesignFaceId(face));
            IBodyIntersectionResult result;
            // A single result becomes one cut with group and order indices 0 and 0; the edge id is
            // empty when the contributor is not an edge.
            if (results.TryGetSingleMember(out result))
            {
                faceToCutIndex[faceId] = cuts.Count;
                IEdge edge = result.ToolContributor as IEdge;
                ObjectId<INominalEdgeDef> edgeId = edge != null ? new ObjectId<INominalEdgeDef>(template.GetDesignEdgeId(edge)) : ObjectId<INominalEdgeDef>.Empty;

                var intersection = result.Intersection;
                ITrimmedCurve trimmedCurve;
                // Reuses the batch copy made in DoSectionFaces when available, otherwise copies
                // this curve on its own.
                if (!copyDictionary.TryGetValue(intersection, out trimmedCurve))
                {
                    trimmedCurve = TrimmedCurve.Copy(intersection);
                }

                cuts.Add(new SectionCut(faceId, edgeId, 0, 0, trimmedCurve));
                return;
            }
            // Several results are grouped by coincident underlying geometry, each group being
            // compared through its first member; for example, a plane parallel to a cylinder's
            // axis cuts it in two separate lines, giving two groups.
            var separateSurfaces = new List<List<IBodyIntersectionResult>>();
            foreach (IBodyIntersectionResult subResult in results)
            {
                bool addedToExisting = false;
                foreach (List<IBodyIntersectionResult> existing in separateSurfaces)
                {
                    if (GeometryComparisonHelper.CoincidentForms(existing[0].Intersection, subResult.Intersection))
                    {
                        existing.Add(subResult);
                        addedToExisting = true;
                        break;
                    }
                }

                if (!addedToExisting)
                {
                    var newList = new List<IBodyIntersectionResult>();
                    newList.Add(subResult);
                    separateSurfaces.Add(newList);
                }
            }

            // With exactly two groups on a cylinder, sphere or torus, the groups are ordered by
            // the position of their start points along the direction across both the axis and the
            // plane normal, so the smaller projection always comes first and the order does not
            // depend on the modeler's result order.
            if (separateSurfaces.Count == 2)
            {
                SurfaceType type = face.SurfaceType;

                if (type == SurfaceType.Cylinder || type == SurfaceType.Sphere || type == SurfaceType.Torus)
                {
                    var surfaceDirection = Direction.Cross(((IHasAxis)face.Surface).Axis.Direction, sectionPlane.DirZ);

                    Point3D p0 = separateSurfaces[0][0].Intersection.StartPoint;
                    Point3D p1 = separateSurfaces[1][0].Intersection.StartPoint;

                    if (Vector.Dot(p0 - Point3D.Origin, surfaceDirection) > Vector.Dot(p1 - Point3D.Origin, surfaceDirection))
                        ListHelper.SwapElements(separateSurfaces, 0, 1);
                }
                else
                    face.GetSurface<IRevolvedSurface>();
            }

            // Each group is rebuilt on one shared track curve so its pieces can be ordered by
            // parameter; the i index is the group number.
            for (int i = 0; i < separateSurfaces.Count; i++)
            {
                List<IBodyIntersectionResult> intersectionResults = separateSurfaces[i];
                SectionCut[] sorted = new SectionCut[intersectionResults.Count];
                ICurve track = GetIntersectionTrack(intersectionResults);
                for (int j = 0; j < intersectionResults.Count; j++)
                {
                    // The interval of each piece is remapped onto the track, which makes the piece
                    // intervals comparable along one parameter range.
                    Interval interval = TrimmedCurve.RemapInterval(intersectionResults[j].Intersection, track);
                    ITrimmedCurve curve = new TrimmedCurve(track, interval);
                    IEdge edge = intersectionResults[j].ToolContributor as IEdge;
                    ObjectId<INominalEdgeDef> edgeId = edge != null ? new ObjectId<INominalEdgeDef>(template.GetDesignEdgeId(edge)) : ObjectId<INominalEdgeDef>.Empty;
                    // The j index records the modeler's result order and is fixed before sorting,
                    // so after the sort it need not match the cut's position.
                    sorted[j] = new SectionCut(faceId, edgeId, i, j, curve);
                }
                // Pieces are ordered by start parameter along the track, so each group reads in
                // curve order.
                Array.Sort(sorted, (cutA, cutB) => Comparer<double>.Default.Compare(cutA.Geometry.Interval.Start, cutB.Geometry.Interval.Start));
                // Only the first group sets the index, so faceToCutIndex points at the start of
                // the face's whole run of groups.
                if (i == 0)
                    faceToCutIndex[faceId] = cuts.Count;
                cuts.AddRange(sorted);
            }
        }

        /// <summary>
        /// Picks the curve that all pieces of one group are mapped onto. A face-contributed
        /// intersection is preferred; an edge curve replaces it when no face result exists or that
        /// intersection is a spline.
        /// </summary>
        private static ICurve GetIntersectionTrack(ICollection<IBodyIntersectionResult> results)
        {
            ITrimmedCurve bestTrack = null;

            foreach (IBodyIntersectionResult result in results)
            {
                if (result.ToolContributor is IFace)
                {
                    bestTrack = result.Intersection;
                    break;
                }
            }

            // The edge search stops at the first non-spline edge curve, and each candidate is
            // reversed when its tangent opposes the intersection's tangent at the midpoint, so the
            // track runs the same way as the cut.
            if (bestTrack == null || bestTrack.IsGeometry<ISpline>())
            {
                ICurve edgeCurve = null;
                foreach (IBodyIntersectionResult result in results)
                {
                    IEdge edge = result.ToolContributor as IEdge;
                    if (edge != null)
                    {
                        edgeCurve = edge.Curve;

                        ICurveEvaluation eval = result.Intersection.EvalProportion(0.5);
                        if (Vector.Dot(eval.Tangent, edgeCurve.ProjectPoint(eval.Point).Tangent) < 0)
                            edgeCurve = edgeCurve.Reverse;

                        if (!(edgeCurve is ISpline))
                            break;
                    }
                }
                if (edgeCurve != null)
                {
                    // With no face track, the edge curve is returned even if it is a spline.
                    if (bestTrack == null)
                        return edgeCurve;

                    // A non-spline edge curve replaces a spline face track after being oriented
                    // again against that track's midpoint tangent.
                    if (!(edgeCurve is ISpline))
                    {
                        var eval = bestTrack.EvalProportion(0.5);
                        if (Vector.Dot(eval.Tangent, edgeCurve.ProjectPoint(eval.Point).Tangent) < 0)
                            return edgeCurve.Reverse;
                        return edgeCurve;
                    }
                }
            }
            return bestTrack.Curve;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Only to debug support even when crash")]
        private void Update()
        {
            using (SpaceClaim.Document.EnableAssertOnDocumentCompletion())
            {
                ObjectId docUpdateState = Document.UpdateState;
                if (docUpdateState == lastDocUpdateState)
                    return;
                // Stored before the body check, so later calls at the same document state return
                // immediately whether or not the body changed.
                lastDocUpdateState = docUpdateState;

                INominalBodyDef newBodyDef = NominalBodyDef;
                ChangeState oldBodyState = bodyChangeState;
                ChangeState newBodyState = newBodyDef != null ? newBodyDef.ChangeState : null;
                if (oldBodyState == newBodyState)
                    return;

                bool debugOutput = false;
                if (DebugKeys.ContainsKey(DebugKeys.CopiusSectionDebugOutput))
                    debugOutput = true;

                try
                {
                    // The new change state is stored before any work, so a failure below is not
                    // retried for the same body state.
                    bodyChangeState = newBodyState;
                    if (newBodyDef != null)
                    {
                        Matrix change;
                        // When the only change is a transform and that transform is the identity,
                        // nothing moved, so the cuts and the cut-body cache are kept as they are.
                        if (oldBodyState != null && newBodyDef.TryGetTransformChange(oldBodyState, out change))
                        {
                            if (change.IsIdentity)
                                return;
                        }

                        // The queues call UpdateCuts and UpdateEdges for changed ids, which drops
                        // their stale entries; the recompute itself waits for the next
                        // SectionFaces call.
                        faceQueue.Update(newBodyDef, UpdateCuts);
                        edgeQueue.Update(newBodyDef, UpdateEdges);
                    }
                    else
                    {
                        // With no definition left, every cut, index and queue entry is cleared.
                        cuts.Clear();
                        faceToCutIndex.Clear();
                        faceQueue.Clear();
                        edgeCuts.Clear();
                        edgeQueue.Clear();
                        debugOutput &= DebugKeys.ContainsKey(DebugKeys.CopiusSectionDebugOutput);
                    }
                    // The cut body depends on the body's geometry, so its cache is cleared after
                    // every change that reaches this point.
                    ForceDecacheCutBodies();
                }
                finally
                {
                    // Debug checks are wrapped so an exception there is only written to debug
                    // output and never replaces the outcome of the update.
                    try
                    {
                        if (debugOutput)
                            DebugAssertOnSectionUpdateIfEnabled();
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Set to true by a debug flag to do internal section validity checks
        /// </summary>
        [Conditional("DEBUG")]
        public static void DebugAssertOnSectionUpdateIfEnabled()
        {
            // set only by debugger
            DebugKeys.TestKey(DebugKeys.DebugAssertOnSectionUpdate, true);
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Temporarily suppressing warning. Will take a look at cyclomatic complexity later.")]
        [Conditional("DEBUG")]
        private void AssertValid(INominalBodyDef oldBodyDef)
        {
            INominalBodyDef nominalBodyDef = NominalBodyDef;

            if (nominalBodyDef != null)
            {
                IEnumerable<INominalFaceDef> faces = nominalBodyDef.GetChildren<INominalFaceDef>();
            }
        }

        /// <summary>
        /// Removes the cuts of changed faces by compacting the list in place while keeping the
        /// order, then truncating it. For example, faces [A, A, B, C] with B changed become [A, A,
        /// C], with A at index 0 and C at index 2. Each face's cuts must be contiguous; a face
        /// split into two runs would end up indexed to the later run.
        /// </summary>
        private void UpdateCuts(ICollection<ObjectId<INominalFaceDef>> changed)
        {
            ObjectId<INominalFaceDef> lastFace = ObjectId<INominalFaceDef>.Empty;
            int filteredCount = 0;
            for (int i = 0; i < cuts.Count; i++)
            {
                var cut = cuts[i];
                ObjectId<INominalFaceDef> curFace = cut.FaceId;
                if (changed.Contains(curFace))
                {
                    // this cut is on a changed face, so we just blindly remove it.
                    faceToCutIndex.Remove(curFace);
                }
                else
                {
                    // we keep the cut.
                    if (curFace != lastFace)
                        faceToCutIndex[curFace] = filteredCount;
                    cuts[filteredCount++] = cut;
                }
                lastFace = curFace;
            }

            // Drops the stale tail left over after the kept cuts were moved forward.
            cuts.RemoveRange(filteredCount, cuts.Count - filteredCount);
        }

        /// <summary>
        /// Drops edge entries for changed ids; ids without an entry are ignored, and the edges are
        /// recomputed from the queue later.
        /// </summary>
        private void UpdateEdges(ICollection<ObjectId<INominalEdgeDef>> changed)
        {
            foreach (ObjectId<INominalEdgeDef> curEdge in changed)
            {
                edgeCuts.Remove(curEdge);
            }
        }

        /// <summary>
        /// Brings everything up to date, then returns the edgeCuts dictionary itself, so
        /// enumerating it after a later update sees the changed contents.
        /// </summary>
        public IEnumerable<KeyValuePair<ObjectId<INominalEdgeDef>, EdgeCut>> WalkEdgeCuts()
        {
            Update();
            SectionFaces(faceQueue.Queue, edgeQueue.Queue);

            return edgeCuts;
        }


        public EdgeCut GetEdgeCuts(INominalEdge edge)
        {
            return GetEdgeCuts(new ObjectId<INominalEdgeDef>(edge.Id));
        }
        /// <summary>
        /// Sections only this edge when it is still queued, leaving queued faces for later; returns
        /// null when the edge has no cut.
        /// </summary>
        public EdgeCut GetEdgeCuts(ObjectId<INominalEdgeDef> edgeId)
        {
            Update();
            if (edgeQueue.QueueContains(edgeId))
            {
                SectionFaces(EmptyCollection<ObjectId<INominalFaceDef>>.Default, CollectionHelper.Create(edgeId));
            }

            EdgeCut result;
            return edgeCuts.TryGetValue(edgeId, out result) ? result : null;
        }
        #endregion

        //
        // Owning Body
        #region Owning Body

        // the body this cut object is associated with.
        private readonly INominalBodyMaster nomBody;

        // the body change state, for tracking changes
        private ChangeState bodyChangeState;

        // the plane we are sectioning with
        private readonly IPlane sectionPlane;


        internal PlanarSection(INominalBodyMaster nomBody, IPlane plane)
        {
            this.nomBody = nomBody;
            sectionPlane = plane;
        }

        /// <summary>
        /// Returns true if the plane and nomBody are the same as requested.
        /// </summary>
        public bool Matches(INominalBodyMaster nomBody, IPlane plane, bool needExactMatch)
        {
            // The body comparison uses reference equality on the master; the exact flag picks
            // between equal plane forms and mere equivalence of the planes.
            INominalBodyDef nomBodyDef = nomBody.Definition;

            if (MasterBody == nomBody)
            {
                if (needExactMatch)
                    return Geometry.Plane.EqualForms(plane, sectionPlane);
                else
                    return Geometry.Plane.Equivalent(plane, sectionPlane);
            }

            return false;

        }

        public IDocument Document
        {
            // Each access follows the body's context, so it reflects the document the body belongs
            // to at the time of the call.
            get { return nomBody.Context.Document; }
        }

        public ObjectId<INominalBodyDef> BodyId
        {
            get { return new ObjectId<INominalBodyDef>(nomBody.Id); }
        }

        private INominalBodyDef NominalBodyDef
        {
            get { return nomBody.Definition; }
        }

        public INominalBodyMaster MasterBody
        {
            get { return nomBody; }
        }

        public IPlane SectionPlane
        {
            get { return sectionPlane; }
        }

        /// <summary>
        /// A linear search of the current list that does not call Update, so it can report cuts
        /// that a refresh would remove.
        /// </summary>
        public bool ContainsSection(SectionCut section)
        {
            return cuts.Contains(section);
        }

        #endregion

        //
        // Collection Access
        #region Collection Access

        public ICollection<SectionCut> Cuts
        {
            get
            {
                // Returns the live list after refreshing; later updates change it in place.
                Update();
                SectionFaces(faceQueue.Queue, edgeQueue.Queue);

                return cuts;
            }
        }

        /// <summary>
        /// Gets the recompute state of the section. This is only valid until the next section update.
        /// </summary>
        public PlanarSectionUpdateState UpdateState
        {
            get
            {
                Update();
                SectionFaces(faceQueue.Queue, edgeQueue.Queue);

                return updateState;
            }
        }

        /// <summary>
        /// Returns true if the section is null
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                Update();
                SectionFaces(faceQueue.Queue, edgeQueue.Queue);

                // Empty only when neither face cuts nor edge cuts exist after the refresh.
                if (cuts.Count == 0 && edgeCuts.Count == 0)
                    return true;

                return false;
            }
        }

        #endregion

        //
        // Generating Section Bodies
        #region Generating Section Bodies
        private WeakReference<ISolidBody> cachedCutBody = null;
        private GraphicalBooleanStatus? cachedCutBodyStatus = null;

        /// <summary>
        /// Clears both the status and the weak reference, so the next TryComputeCutBody runs the
        /// full computation.
        /// </summary>
        private void ForceDecacheCutBodies()
        {
            cachedCutBody = null;
            cachedCutBodyStatus = null;
        }

        /// <summary>
        /// Returns true on a cache hit. Inside and Failure give no body, Outside gives the input
        /// body itself, and Intersecting gives the stored body. A null status, or an Intersecting
        /// status whose weak target is gone, counts as a miss.
        /// </summary>
        private bool TryGetCachedCutBody(ISolidBody body, out ISolidBody cutBody, out GraphicalBooleanStatus cutBodyStatus)
        {
            if (cachedCutBodyStatus == null)
                return TryGetHelper.Failed(out cutBody, out cutBodyStatus);

            switch (cachedCutBodyStatus)
            {
                case GraphicalBooleanStatus.Inside:
                case GraphicalBooleanStatus.Failure:
                    cutBody = null;
                    cutBodyStatus = (GraphicalBooleanStatus)cachedCutBodyStatus;
                    return true;
                case GraphicalBooleanStatus.Outside:
                    cutBody = body;
                    cutBodyStatus = (GraphicalBooleanStatus)cachedCutBodyStatus;
                    return true;
                case GraphicalBooleanStatus.Intersecting:
                    cutBody = cachedCutBody == null ? null : cachedCutBody.Target;
                    if (cutBody == null)
                        return TryGetHelper.Failed(out cutBody, out cutBodyStatus);
                    cutBodyStatus = (GraphicalBooleanStatus)cachedCutBodyStatus;
                    return true;
                default:
                    break;
            }

            return TryGetHelper.Failed(out cutBody, out cutBodyStatus);
        }

        /// <summary>
        /// Caches the status of a successful cut and hands the body back. A Failure status is
        /// routed to ReturnFailure instead, so Failure is never stored together with a body.
        /// </summary>
        public bool ReturnSuccess(ISolidBody cutBody, GraphicalBooleanStatus cutBodyStatus, out ISolidBody returnedCutBody)
        {
            if (cutBodyStatus == GraphicalBooleanStatus.Failure)
                return ReturnFailure(out returnedCutBody);

            ForceDecacheCutBodies();
            cachedCutBodyStatus = cutBodyStatus;
            // Only an intersecting cut produces a new body worth holding; the other statuses are
            // answered from the status alone.
            if (cutBodyStatus == GraphicalBooleanStatus.Intersecting)
            {
                if (cachedCutBody == null)
                    cachedCutBody = new WeakReference<ISolidBody>(cutBody);
                else cachedCutBody.Target = cutBody;
            }
            returnedCutBody = cutBody;
            return true;
        }

        /// <summary>
        /// Caches Failure, so later TryComputeCutBody calls fail from the cache without retrying
        /// until the next section update clears it.
        /// </summary>
        public bool ReturnFailure(out ISolidBody returnedCutBody)
        {
            ForceDecacheCutBodies();
            cachedCutBodyStatus = GraphicalBooleanStatus.Failure;
            returnedCutBody = null;
            return false;
        }

        private enum QuickIntersectStatus
        {
            CompletelyInside,
            CompletelyRemoved,
            Intersecting,
        }

        /// <summary>
        /// True only when the box lies wholly on the removed, +DirZ side of the plane.
        /// </summary>
        public static bool QuickRejectVolume(Box box, IPlane plane)
        {
            QuickIntersectStatus status = GetQuickIntersectStatus(box, plane);
            return status == QuickIntersectStatus.CompletelyRemoved;
        }

        /// <summary>
        /// True whenever the box misses the plane on either side, since then there is no section
        /// area inside it.
        /// </summary>
        public static bool QuickRejectArea(Box box, IPlane plane)
        {
            QuickIntersectStatus status = GetQuickIntersectStatus(box, plane);
            return status != QuickIntersectStatus.Intersecting;
        }

        /// <summary>
        /// Classifies a box against the plane by the signed distance of its center along DirZ when
        /// the box does not cross the plane. For example, with the plane through the origin and
        /// DirZ = +Z, a box centered at z = 5 is CompletelyRemoved and one at z = -5 is
        /// CompletelyInside; a distance of zero also counts as inside.
        /// </summary>
        private static QuickIntersectStatus GetQuickIntersectStatus(Box box, IPlane sectionPlane)
        {
            if (!box.IntersectsPlane(sectionPlane))
            {
                double direction = Vector.Dot(box.Center - sectionPlane.Origin, sectionPlane.DirZ);

                if (Accuracy.EqualDoubles(direction, 0))
                    return QuickIntersectStatus.CompletelyInside;

                if (direction > 0)
                    return QuickIntersectStatus.CompletelyRemoved;

                return QuickIntersectStatus.CompletelyInside;
            }

            return QuickIntersectStatus.Intersecting;
        }


        /// <summary>
        /// A null body yields default options. An open body sets the open-body and open-closed
        /// intersection flags, and the non-regular flag is applied only to closed bodies.
        /// </summary>
        public static BooleanOptions GetSectionBooleanOptions(ISolidBody bodyToBeCut, bool nonRegular, BooleanOperation operation)
        {
            BooleanOptions options = new BooleanOptions();

            if (bodyToBeCut == null)
            {
                return options;
            }

            bool openBody = !bodyToBeCut.IsClosedBody;
            options.AcceptOpenBody = true;
            options.AllowDisjoint = NominalBody.GetAllowDisjoint(operation);
            options.DoBooleanOnlyIfIntersect = false;
            options.NeedsClosedBody = false;
            options.SplitBody = false;
            options.OpenBody = openBody;
            options.IntersectOpenClosed = openBody;
            if (!openBody & nonRegular)
            {
                options.NonRegularBoolean = nonRegular;
            }

            return options;
        }

        private bool DoCutBoolean(ISolidBody body, ITracker tracker)
        {
            return DoCutBoolean(body, sectionPlane, tracker);
        }

        /// <summary>
        /// Builds a solid slab on the +DirZ side of the plane, large enough to cover everything in
        /// the box; the caller owns the returned body. The temporary sheet is disposed when the
        /// block ends.
        /// </summary>
        public static ISolidBody CreateSectionClipBody(IPlane sectionPlane, Box box)
        {
            // get a new modeler
            var modeler = DefaultModeler.Modeler.CreateModel();

            // blow the plane up
            using (var wrapper = new TemporaryBodyWrapper(modeler.CreateSheet(sectionPlane, box)))
            {
                ISolidBody plane = wrapper.Body;
                if (plane == null)
                    return null;

                // this length is chosen so that the extrusion
                // will definitely reach past everything in the box.
                double pad = 2 * box.Diameter + 1 + Math.Abs(Vector.Dot(sectionPlane.Origin - box.Center, sectionPlane.DirZ));

                // The clip extrudes from the plane origin along +DirZ, the removed side, by the pad length.
                ITrimmedCurve extrude = new LineSegment(sectionPlane.Origin, sectionPlane.Origin + pad * sectionPlane.DirZ.UnitVector);

                ISolidBody slab = modeler.ExtrudeSketch(ListHelper.Create(extrude), plane, null, true, Accuracy.LengthAccuracy, true);

                // A missing or deleted extrusion returns null, which callers treat as a failed
                // cut.
                if (slab == null || slab.IsDeleted)
                    return null;
                else
                {
                    return slab;
                }
            }
        }

        /// <summary>
        /// Subtracts a slab sized to this body's box from the body, keeping the part on the -DirZ
        /// side; the slab is disposed when the block ends, and the return value is the Boolean's
        /// own result.
        /// </summary>
        private static bool DoCutBoolean(ISolidBody body, IPlane sectionPlane, ITracker tracker)
        {
            var bodyBox = body.GetBoundingBox(Matrix.Identity);

            var modeler = DefaultModeler.Modeler.CreateModel();
            using (var slabOfDeath = CreateSectionClipBody(sectionPlane, bodyBox))
            {
                if (slabOfDeath == null)
                    return false;

                // The body is the target and the slab the tool, so the slab's volume is removed
                // from the body.
                BooleanOperation operation = BooleanOperation.CutTargetWithTool;
                BooleanOptions options = GetSectionBooleanOptions(body, false, operation);
                //overwrite with local

                options.AllowDisjoint = NominalBody.GetAllowDisjoint(operation);

                return body.Boolean(slabOfDeath, operation, options, tracker, null);
            }
        }

        /// <summary>
        /// Computes or reuses the cut body for this section's plane, and every outcome passes
        /// through ReturnSuccess or ReturnFailure so it is cached. A missing modeler body fails at
        /// once.
        /// </summary>
        public bool TryComputeCutBody(out ISolidBody cutBody)
        {

            ISolidBody modelerBody = ModelerBody;
            if (modelerBody == null)
                return ReturnFailure(out cutBody);

            GraphicalBooleanStatus possibleCachedStatus;
            ISolidBody possibleCachedCutBody;
            if (!TryGetCachedCutBody(modelerBody, out possibleCachedCutBody, out possibleCachedStatus))
            {
                Box bodyBox = modelerBody.GetBoundingBox(Matrix.Identity);

                // The box test answers the simple cases without a Boolean: a body wholly on the
                // kept side is returned unchanged with status Outside, and one wholly on the
                // removed side gives no body with status Inside.
                QuickIntersectStatus status = GetQuickIntersectStatus(bodyBox, sectionPlane);
                switch (status)
                {
                    case QuickIntersectStatus.CompletelyInside:
                        return ReturnSuccess(modelerBody, GraphicalBooleanStatus.Outside, out cutBody);
                    case QuickIntersectStatus.CompletelyRemoved:
                        return ReturnSuccess(null, GraphicalBooleanStatus.Inside, out cutBody);
                    case QuickIntersectStatus.Intersecting:
                    default:
                        break;
                }

                // Only an intersecting body reaches the Boolean, which runs on a copy of the body
                // through the instance DoCutBoolean.
                possibleCachedStatus = GraphicalBooleanHelper.DoGraphicalBooleanWithCopy(modelerBody, this.DoCutBoolean, null, out possibleCachedCutBody);
            }

            if (possibleCachedStatus == GraphicalBooleanStatus.Failure)
                return ReturnFailure(out cutBody);

            // A cache hit also passes through here, so its status is stored again unchanged.
            return ReturnSuccess(possibleCachedCutBody, possibleCachedStatus, out cutBody);
        }

        private static bool ReturnResults(ISolidBody localCutBody, bool status, out ISolidBody cutBody)
        {
            cutBody = localCutBody;
            return status;
        }

        /// <summary>
        /// Same computation as the instance method but without any cache: a null body fails, the
        /// box test handles bodies wholly on one side, and a Failure from the Boolean returns false
        /// with no body.
        /// </summary>
        public static bool TryComputeCutBody(ISolidBody body, IPlane sectionPlane, out ISolidBody cutBody)
        {
            if (body == null)
                return ReturnResults(null, false, out cutBody);

            Box bodyBox = body.GetBoundingBox(Matrix.Identity);
            QuickIntersectStatus status = GetQuickIntersectStatus(bodyBox, sectionPlane);
            switch (status)
            {
                case QuickIntersectStatus.CompletelyInside:
                    return ReturnResults(body, true, out cutBody);
                case QuickIntersectStatus.CompletelyRemoved:
                    return ReturnResults(null, true, out cutBody);
                case QuickIntersectStatus.Intersecting:
                default:
                    break;
            }

            // The lambda binds the plane argument, so the Boolean helper can call the static cut
            // with the caller's plane.
            GraphicalBooleanHelper.BooleanTask task = (target, tracker) =>
            {
                return DoCutBoolean(target, sectionPlane, tracker);
            };

            ISolidBody localCutBody;
            if (GraphicalBooleanHelper.DoGraphicalBooleanWithCopy(body, task,
                null, out localCutBody) == GraphicalBooleanStatus.Failure)
            {
                return ReturnResults(null, false, out cutBody);
            }

            return ReturnResults(localCutBody, true, out cutBody);
        }
        #endregion

        //
        // Collection Access
        #region Collection Access

        /// <summary>
        /// Calls Update and returns all the cuts.
        /// </summary>
        public ICollection<SectionCut> GetCuts(out PlanarSectionUpdateState updateState)
        {
            // Refreshes everything, then returns the live cuts list together with the update state
            // of this refresh.
            Update();
            SectionFaces(faceQueue.Queue, edgeQueue.Queue);

            updateState = this.updateState;
            return cuts;
        }

        /// <summary>
        /// Sections only the queued faces whose box overlaps the query box, plus all queued edges,
        /// then filters every stored cut by its own box. Queued faces outside the box are not
        /// passed on, and an empty box returns at once without any update.
        /// </summary>
        public ICollection<SectionCut> GetCuts(Box box)
        {
            if (box.IsEmpty)
                return EmptyCollection<SectionCut>.Default;

            Update();
            IRawFormTemplate template = NominalBodyDef.RawFormTemplate;
            LazyList<ObjectId<INominalFaceDef>> facesToEval = new LazyList<ObjectId<INominalFaceDef>>();
            foreach (ObjectId<INominalFaceDef> faceId in faceQueue.Queue)
            {
                IFace face = template.GetModelerFace(faceId.Id);
                if (BoxContainsFace(box, face))
                    facesToEval.Add(faceId);
            }

            SectionFaces(facesToEval.List, edgeQueue.Queue);

            LazyList<SectionCut> cutOut = new LazyList<SectionCut>();
            foreach (SectionCut cut in cuts)
            {
                // The filter runs over all cuts, including those computed by earlier calls, so the
                // result is every known cut whose box overlaps the query box.
                if (BoxContainsTrimmedCurve(box, cut.Geometry))
                    cutOut.Add(cut);
            }

            return cutOut.List;
        }

        private static bool BoxContainsFace(Box box, IFace face)
        {
            return !Box.Intersect(face.GetBoundingBox(Matrix.Identity), box).IsEmpty;
        }

        private static bool BoxContainsTrimmedCurve(Box box, ITrimmedCurve tCurve)
        {
            return !Box.Intersect(tCurve.GetBoundingBox(Matrix.Identity), box).IsEmpty;
        }

        public IList<SectionCut> GetCuts(INominalFace nomFace)
        {
            return GetCuts(new ObjectId<INominalFaceDef>(nomFace.Id));
        }

        /// <summary>
        /// Calls Update and returns the sections on the given face.
        /// </summary>
        public IList<SectionCut> GetCuts(INominalFace nomFace, out PlanarSectionUpdateState updateState)
        {
            IList<SectionCut> cuts = GetCuts(nomFace);
            updateState = this.updateState;
            return cuts;
        }



        /// <summary>
        /// Sections this face alone when it is still queued, then copies its run of cuts from the
        /// list. The walk relies on a face's cuts being contiguous and starting at the index that
        /// faceToCutIndex stores.
        /// </summary>
        public IList<SectionCut> GetCuts(ObjectId<INominalFaceDef> faceId)
        {
            Update();

            if (faceQueue.QueueContains(faceId))
            {
                SectionFaces(CollectionHelper.Create(faceId), EmptyCollection<ObjectId<INominalEdgeDef>>.Default);
            }
            int cutIndex = GetCutIndex(faceId);

            // no cut found
            if (cutIndex < 0)
                return EmptyList<SectionCut>.Default;

            // Trim out all the same-face-id-cuts

            List<SectionCut> sameCuts = new List<SectionCut>();
            for (; cutIndex < cuts.Count && cuts[cutIndex].FaceId == faceId; cutIndex++)
            {
                sameCuts.Add(cuts[cutIndex]);
            }

            return sameCuts;
        }


        public IList<SectionCut> GetCuts(ObjectId<INominalFaceDef> faceId, out PlanarSectionUpdateState updateState)
        {
            IList<SectionCut> cuts = GetCuts(faceId);
            updateState = this.updateState;
            return cuts;
        }

        private int GetCutIndex(ObjectId<INominalFaceDef> faceId)
        {
            int index;
            // Returns -1 for a face with no stored cuts, which GetCuts maps to an empty list.
            return faceToCutIndex.TryGetValue(faceId, out index) ? index : -1;
        }
        #endregion

        //
        // Helpers
        #region Helpers

        internal IFace GetModelerFace(ObjectId<INominalFaceDef> faceId)
        {
            // Resolves through the current definition's template, so the result follows the body's
            // latest form.
            return NominalBodyDef.RawFormTemplate.GetModelerFace(faceId.Id);
        }

        internal IEdge GetModelerEdge(ObjectId<INominalEdgeDef> edgeId)
        {
            return NominalBodyDef.RawFormTemplate.GetModelerEdge(edgeId.Id);
        }

        internal ISolidBody ModelerBody
        {
            get
            {
                var nomBodyDef = NominalBodyDef;
                // Null when the body has no definition, which TryComputeCutBody treats as a
                // failure.
                return nomBodyDef == null ? null : nomBodyDef.RawFormTemplate.Body;
            }
        }

        #endregion


        #region String Helpers
        protected override StringFormat StringFormat
        {
            get
            {
                StringFormat retVal = base.StringFormat;
                // Any exception while describing the section is caught and its message added to
                // the output, so formatting never throws.
                try
                {
                    INominalBodyDef nomBodyDef = NominalBodyDef;
                    retVal.AddStatement(nomBodyDef == null ? "null def" : nomBodyDef.ToString());
                    retVal.AddProperty("cuts", cuts.Count);
                    retVal.AddProperty("queue", faceQueue.QueueCount);
                    retVal.AddProperty("states", faceQueue.StatesCount);
                }
                catch (Exception ex)
                {
                    retVal.AddStatement(ex.Message);
                }
                return retVal;
            }
        }
        #endregion

        //
        // Unordered class elements
        #region Unordered Class Elements

        private class EdgeEnumerator : IEdgeBoundBoxEnumerator, IEnumerator<IEdge>
        {
            /// <summary>
            /// Feeds the leftover edge ids to the modeler's bounding-box walk; Task computes each
            /// edge's cut and writes it into the parent's edgeCuts.
            /// </summary>
            private readonly PlanarSection parent;
            private readonly ObjectId<INominalEdgeDef>[] edgeIds;
            private readonly int nEdges;
            private int iEdge = 0;
            private readonly IRawFormTemplate template;

            public EdgeEnumerator(PlanarSection parent, ObjectId<INominalEdgeDef>[] edgeIds, IRawFormTemplate template)
            {
                this.parent = parent;
                this.edgeIds = edgeIds;
                nEdges = edgeIds.Length;
                this.template = template;
                Reset();
            }

            public bool Filter(IEdge edge)
            {
                // Every edge offered is accepted, so the work is decided in Task alone.
                return true;
            }

            /// <summary>
            /// Handles one edge of the walk, using the id at the enumerator's current position, so
            /// the walker must call it for the edge at that position.
            /// </summary>
            public bool Task(IEdge edge, Box box)
            {
                var currentEdgeId = CurrentEdgeId;

                // An edge whose box misses the plane gets no entry at all.
                if (!box.IntersectsPlane(parent.sectionPlane))
                    return true;

                // A notch is needed when any face on the edge does not lie in the section plane.
                bool adjacentFacesRequireNotches = false;
                foreach (IFace adjacentFace in edge.Faces)
                {
                    if (!parent.FaceIsCoincidentWithSectionPlane(adjacentFace))
                        adjacentFacesRequireNotches = true;
                }

                List<ITrimmedCurve> trims = new List<ITrimmedCurve>();
                // An edge lying entirely in the plane is recorded as a copy of the whole edge;
                // otherwise each crossing point becomes a point curve. An edge whose box meets the
                // plane but which has no crossings still gets an entry with an empty list.
                if (parent.sectionPlane.ContainsCurve(edge))
                    trims.Add(TrimmedCurve.Copy(edge));
                else
                {
                    foreach (ISurfaceCurveIntPoint pt in DefaultModeler.Modeler.Intersect(parent.sectionPlane, edge))
                        trims.Add(TrimmedCurve.Create(new PointGeometryCurve(pt.Point)));
                }

                // New pieces are added to an existing entry, so cuts from coincident faces or from
                // earlier results are kept.
                if (parent.edgeCuts.TryGetValue(currentEdgeId, out EdgeCut edgeCut))
                {
                    foreach (ITrimmedCurve trim in trims)
                        edgeCut.Add(trim, adjacentFacesRequireNotches);
                }
                else
                    parent.edgeCuts[currentEdgeId] = new EdgeCut(trims, adjacentFacesRequireNotches);
                return true;
            }

            private ObjectId<INominalEdgeDef> CurrentEdgeId
            {
                    get
                    {
                        // Reading outside the range of ids throws InvalidOperationException
                        // instead of returning a wrong id.
                        if (iEdge >= 0 && iEdge < nEdges && edgeIds != null)
                            return edgeIds[iEdge];
                        throw new InvalidOperationException();
                    }
            }

            public IEdge Current
            {
                get
                {
                    // Maps the current id to its modeler edge through the template given at
                    // construction.
                    return template.GetModelerEdge(CurrentEdgeId.Id);
                }
            }

            public void Dispose()
            {
                Reset();
            }

            object System.Collections.IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                // The position advances before the range check; past the last id it is reset to 0
                // and false is returned.
                iEdge++;
                if (iEdge >= 0 && iEdge < nEdges)
                    return true;

                Reset();
                return false;
            }

            public void Reset()
            {
                iEdge = 0;
            }
        }
        #endregion
    }
}
