/*
 * Collects the trimmed curves where a section meets one edge, along with a flag for whether
 * out-of-plane faces were involved. The flag is merged by OR, so once raised it stays raised. Add
 * grows the array by one slot only for a curve that is neither a point lying on a stored curve nor
 * coincident with one.
 */
namespace SpaceClaim.Section {
    using System;
    using System.Collections.Generic;
    using SpaceClaim.Collections;
    using SpaceClaim.Geometry;

    public class EdgeCut {
        private ITrimmedCurve[] trimmedCurves;
        private bool hasOutOfPlaneFaces;

        public EdgeCut(ITrimmedCurve trimmedCurve, bool hasOutOfPlaneFaces) {
            this.trimmedCurves = ArrayHelper.Array(TrimmedCurve.Copy(trimmedCurve));
            this.hasOutOfPlaneFaces = hasOutOfPlaneFaces;
        }

        /// <summary>
        /// The collection's elements are stored as given, without the TrimmedCurve.Copy that the
        /// single-curve constructor and Add apply.
        /// </summary>
        public EdgeCut(ICollection<ITrimmedCurve> trimmedCurves, bool hasOutOfPlaneFaces) {
            this.trimmedCurves = new ITrimmedCurve[trimmedCurves.Count];
            trimmedCurves.CopyTo(this.trimmedCurves, 0);
            this.hasOutOfPlaneFaces = hasOutOfPlaneFaces;
        }

        public void Add(ITrimmedCurve trimmedCurve, bool hasOutOfPlaneFaces) {
            // The flag is merged before the duplicate checks, so it is raised even when the curve
            // itself is then rejected.
            this.hasOutOfPlaneFaces |= hasOutOfPlaneFaces;
            IPointCurve pt = trimmedCurve.GetGeometry<IPointCurve>();
            foreach (ITrimmedCurve cut in this.trimmedCurves) {
                if (pt != null &&
                    cut.ContainsPoint(pt.Origin)) {
                    return;
                }

                if (TrimmedCurve.AreCoincident(cut, trimmedCurve)) {
                    return;
                }
            }

            // Growing by exactly one keeps TrimmedCurves free of empty slots; the property hands
            // out this live array.
            Array.Resize(ref this.trimmedCurves, this.trimmedCurves.Length + 1);
            this.trimmedCurves[this.trimmedCurves.Length - 1] = TrimmedCurve.Copy(trimmedCurve);
        }

        public ITrimmedCurve[] TrimmedCurves => this.trimmedCurves;

        public bool HasOutOfPlaneFaces => this.hasOutOfPlaneFaces;
    }
}
