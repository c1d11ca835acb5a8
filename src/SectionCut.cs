/*
 * Records one piece of a planar section: its source face and edge ids, track and fragment indices,
 * and trimmed curve. It also works out, on demand, which side of that curve holds material.
 * GetSurfaceSide uses planar faces at the edge that are parallel to the section plane.
 * GetSolidSide compares the angular positions of the faces meeting at the edge, or uses the face
 * normal when there is no edge. Each result is cached on its first call, so later calls ignore the
 * parent passed in. Left means the side given by the section plane normal crossed with a tangent.
 */
namespace SpaceClaim.Section {
    using System;
    using System.Diagnostics;
    using Geometry;
    using Modeler;

    public class SectionCut {
        private readonly ObjectId<INominalFaceDef> faceId;
        private readonly ObjectId<INominalEdgeDef> edgeId;
        private readonly int track;
        private readonly int fragment;
        private readonly ITrimmedCurve geometry;

        /// <summary>
        /// Null until first computed and never cleared afterwards.
        /// </summary>
        private SectionCutMaterialSide? surfaceSide;
        private SectionCutMaterialSide? solidSide;

        public SectionCut(ObjectId<INominalFaceDef> faceId, ObjectId<INominalEdgeDef> edgeId, int track, int fragment,
                          ITrimmedCurve geometry) {
            this.faceId = faceId;
            this.edgeId = edgeId;

            this.track = track;
            this.fragment = fragment;
            this.geometry = geometry;
        }

        public ObjectId<INominalFaceDef> FaceId => this.faceId;

        /// <summary>
        /// The evaluation is cast directly, so a context returning another type throws.
        /// </summary>
        public INominalFace GetFace(IEvalContext context) {
            return (INominalFace)context.GetEvaluation(this.faceId.Id);
        }

        public ObjectId<INominalEdgeDef> EdgeId => this.edgeId;

        public INominalEdge GetEdge(IEvalContext context) {
            return (INominalEdge)context.GetEvaluation(this.edgeId.Id);
        }

        public int Track => this.track;

        public int Fragment => this.fragment;

        public ITrimmedCurve Geometry => this.geometry;

        public SectionCutMaterialSide GetSurfaceSide(PlanarSection parent)
        {
            if (this.surfaceSide == null)
            {
                // Returns Neither without caching, so an empty edge id is rechecked on every call.
                if (this.edgeId.IsEmpty)
                {
                    return SectionCutMaterialSide.Neither;
                }

                IEdge modelerEdge = parent.GetModelerEdge(this.edgeId);
                // The side reference comes from the cut curve's midpoint tangent, while fin
                // directions follow the modeler edge's tangent at that same point, flipped for a
                // reversed edge.
                ICurveEvaluation eval = this.geometry.EvalProportion(0.5);
                IPlane plane = parent.SectionPlane;
                Direction sideDir = Direction.Cross(plane.DirZ, eval.Tangent);
                Direction curveDirAtPoint = modelerEdge.ProjectPoint(eval.Point).Tangent;
                if (modelerEdge.IsReversed) {
                    curveDirAtPoint = -curveDirAtPoint;
                }
                bool materialIsOnLeft = false;
                bool materialIsOnRight = false;
                foreach (IFin fin in modelerEdge.Fins) {
                    IFace face = fin.Face;
                    IPlane facePlane = face.GetSurface<IPlane>();
                    // Faces that are not planes, or whose normal is not parallel to the section
                    // plane, set neither flag, which can leave the result Neither.
                    if (facePlane != null &&
                        facePlane.DirZ.IsParallelTo(plane.DirZ)) {
                        Direction finDir = GetFinDirection(fin, curveDirAtPoint);
                        // The reversed-face check flips the plane normal before the cross product.
                        // The sign of this direction against sideDir then picks left or right, and
                        // a zero dot product sets no flag.
                        Direction radialDir = Direction.Cross(face.IsReversed ? -facePlane.DirZ : facePlane.DirZ, finDir);
                        double sidedness = Vector.Dot(radialDir, sideDir);
                        if (sidedness > 0) {
                            materialIsOnLeft = true;
                        }
                        else if (sidedness < 0) {
                            materialIsOnRight = true;
                        }
                    }
                }
                // Planar faces on both sides, for example, give Both.
                this.surfaceSide = GetMaterialSide(materialIsOnLeft, materialIsOnRight);
            }
            return this.surfaceSide.Value;
        }

        public SectionCutMaterialSide GetSolidSide(PlanarSection parent) {
            if (this.solidSide == null) {
                if (!this.edgeId.IsEmpty) {
                    IEdge edge = parent.GetModelerEdge(this.edgeId);
                    ICurveEvaluation eval = edge.EvalProportion(0.5);
                    Point3D pt = eval.Point;
                    // Unlike the surface case, this evaluates the modeler edge itself, not the cut
                    // geometry.
                    Direction dir = edge.IsReversed ? -eval.Tangent : eval.Tangent;

                    bool materialIsOnLeft;
                    bool materialIsOnRight;
                    Direction planeDir = parent.SectionPlane.DirZ;
                    // Reference for the left side; the angles below are measured from it in the
                    // plane it spans with planeDir.
                    Direction testDir = Direction.Cross(planeDir, dir);
                    IFin leftFin;
                    IFin rightFin;
                    // Picks the last non-reversed fin as left and the last reversed fin as right;
                    // either can stay null.
                    GetLeftAndRightFins(edge, out leftFin, out rightFin);
                    // With a single fin, the side follows the sign of that face's normal along
                    // testDir. A negative value means left, a positive one means right, and a
                    // value within length tolerance means neither.
                    if (leftFin == null ||
                        rightFin == null) {
                        double material = Vector.Dot(FaceGeometry.Normal((leftFin ?? rightFin).Face, pt), testDir);
                        materialIsOnLeft = Accuracy.LengthIsNegative(material);
                        materialIsOnRight = Accuracy.LengthIsPositive(material);
                    }
                    else {
                        Direction leftFinDir = GetFinDirection(leftFin, dir);
                        Direction rightFinDir = GetFinDirection(rightFin, dir);
                        Direction leftDir = GetRadialDirection(leftFin, leftFinDir, pt);
                        Direction rightDir = GetRadialDirection(rightFin, rightFinDir, pt);
                        // if the directions are aligned we need to use a point slightly off the line to calc angle
                        if (leftDir.IsParallelTo(rightDir)) {
                            // Each point is nudged ten length tolerances along its own radial
                            // direction, so the face normal is sampled off the edge.
                            leftDir = GetRadialDirection(leftFin, leftFinDir, pt + (10  * Accuracy.LengthAccuracy * leftDir));
                            rightDir = GetRadialDirection(rightFin, rightFinDir, pt + (10 * Accuracy.LengthAccuracy * rightDir));
                        }
                        // Atan2 of the components along planeDir and testDir gives the angle from
                        // testDir toward planeDir, passed through AngleHelper.ClampMin with a
                        // minimum of 0.
                        double leftAngle = GetAngleToDirection(testDir, planeDir, leftDir);
                        double rightAngle = GetAngleToDirection(testDir, planeDir, rightDir);

                        // Left material needs the left face to come before the right face, with
                        // neither angle at zero or at 2π within tolerance. For example, leftAngle
                        // π/2 and rightAngle 3π/2 pass, since 2π − 3π/2 = π/2 is positive.
                        materialIsOnLeft = rightAngle > leftAngle && Accuracy.AngleIsPositive(leftAngle) && Accuracy.AngleIsPositive((2 * Math.PI) - rightAngle);
                        // Adding π measures from the opposite direction to testDir, so the same
                        // test on the shifted angles decides the right flag.
                        leftAngle = AngleHelper.ClampMin(leftAngle + Math.PI, 0);
                        rightAngle = AngleHelper.ClampMin(rightAngle + Math.PI, 0);
                        materialIsOnRight = rightAngle > leftAngle && Accuracy.AngleIsPositive(leftAngle) && Accuracy.AngleIsPositive((2 * Math.PI) - rightAngle);
                    }
                    // The cut curve's tangent at the edge midpoint is compared with the edge
                    // direction; when they oppose, left and right are swapped to match the cut
                    // geometry's own direction.
                    if (Vector.Dot(this.geometry.ProjectPointToCurve(pt).Tangent, dir) < 0) { // this must mean that the base normal is reversed relative to the tangent
                       // for open edge cases, the mid-point tangent will often be parallel or antiparallel to the plane dir
                       // that makes the isParallel check sometimes fail and therefore the sides are incorrect, we need to switch..
                        Variables.Swap<bool>(ref materialIsOnLeft, ref materialIsOnRight);
                    }
                    this.solidSide = GetMaterialSide(materialIsOnLeft, materialIsOnRight);
                }
                else { // profile face cut case
                    // With no edge, the face normal at the cut midpoint crossed with the tangent
                    // is tested against the plane normal. A positive result gives Left; anything
                    // else, including zero, gives Right. This branch never yields Both or Neither.
                    IFace modelerFace = parent.GetModelerFace(this.faceId);
                    ICurveEvaluation eval = this.geometry.EvalProportion(0.5);
                    Direction dir = eval.Tangent;
                    Direction n = Direction.Cross(FaceGeometry.Normal(modelerFace, eval.Point), dir);

                    bool positiveSide = Vector.Dot(n, parent.SectionPlane.DirZ) > 0.0;
                    this.solidSide = positiveSide ? SectionCutMaterialSide.Left : SectionCutMaterialSide.Right;
                }
            }
            return this.solidSide.Value;
        }

        [Conditional("DEBUG")]
        private static void AssertCoincidentForms(IHasCurve curveA, IHasCurve curveB) {
            if (curveA.IsGeometry<ISpline>() ||
                curveB.IsGeometry<ISpline>()) {
                return;
            }

            if (DefaultModeler.IsAcis) {
            }
        }

        /// <summary>
        /// A reversed fin runs against the edge, so it takes the negated edge direction.
        /// </summary>
        private static Direction GetFinDirection(IFin fin, Direction edgeDir) {
            if (!fin.IsReversed) {
                return edgeDir;
            }
            return -edgeDir;
        }

        /// <summary>
        /// The face normal at the point crossed with the fin direction gives a direction lying
        /// across the edge.
        /// </summary>
        private static Direction GetRadialDirection(IFin fin, Direction finDir, Point3D edgePoint) {
            return Direction.Cross(FaceGeometry.Normal(fin.Face, edgePoint), finDir);
        }

        private static double GetAngleToDirection(Direction dirX, Direction dirY, Direction testDir) {
            // Removing the component along dirX × dirY flattens testDir into the dirX–dirY plane
            // before its angle is taken.
            testDir = testDir.RemoveComponent(Direction.Cross(dirX, dirY));
            return AngleHelper.ClampMin(Math.Atan2(Vector.Dot(testDir, dirY), Vector.Dot(testDir, dirX)), 0.0);
        }

        private static SectionCutMaterialSide GetMaterialSide(bool materialIsOnLeft, bool materialIsOnRight) {
            if (materialIsOnLeft) {
                if (materialIsOnRight) {
                    return SectionCutMaterialSide.Both;
                }
                return SectionCutMaterialSide.Left;
            }
            else if (materialIsOnRight) {
                return SectionCutMaterialSide.Right;
            }
            else {
                return SectionCutMaterialSide.Neither;
            }
        }

        /// <summary>
        /// Both outputs start as null so that callers can detect a missing side; later fins of the
        /// same sense overwrite earlier ones.
        /// </summary>
        private static void GetLeftAndRightFins(IEdge edge, out IFin leftFin, out IFin rightFin) {
            leftFin = null;
            rightFin = null;
            foreach (IFin fin in edge.Fins) {
                if (fin.IsReversed) {
                    rightFin = fin;
                }
                else {
                    leftFin = fin;
                }
            }
        }
    }
}
