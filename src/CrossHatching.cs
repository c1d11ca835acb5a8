/*
 * Builds hatch lines for a planar section. Each section cut is tessellated, moved into a 2D frame
 * rotated by Angle, and swept by horizontal scanlines spaced by Spacing and shifted by Phase. On
 * each scanline the crossings are sorted by x and paired into enter/exit spans, which become 3D
 * HatchLine segments for the solid list and, for Graphics type only, the surface list. The getters
 * calculate lazily, and any setter that changes angle, spacing, phase or the ignore flag discards
 * both lists. A zero spacing is replaced by one chosen from the section's extent.
 */
using System;
using System.Collections.Generic;
using SpaceClaim.Geometry;
using SpaceClaim.Collections;

namespace SpaceClaim.Section
{
    public class CrossHatching : IBounded
    {
        private event EventHandler hatchingCalculated;
        public event EventHandler HatchingCalculated
        {
            add { this.hatchingCalculated += value; }
            remove { this.hatchingCalculated -= value; }
        }

        private readonly PlanarSection section;
        private readonly CrossHatchingType type;
        private readonly int tessellationQuality;

        private double angle;
        private double spacing;
        private double phase;
        private bool ignoreSolidHatchLines;

        /// <summary>
        /// Null means not calculated. Decache resets both lists, and the public getters recompute
        /// on the next access.
        /// </summary>
        private List<HatchLine> solidHatchLines;
        private List<HatchLine> surfaceHatchLines;

        private double scale = 1;
        private int hatchAlgorithmVersion = 2;
        private double minimumHatchSpacing = 0.0007; // 0.7 mm apart
        private double maximumHatchSpacing = 0.02;   // 2 cm apart

        /// <summary>
        /// Cap on scanlines per pass: a finer spacing is doubled until the section's height fits in
        /// this many lines.
        /// </summary>
        private const int MaxHatchLines = 10000;

        public double MinimumHatchSpacing
        {
            get { return this.minimumHatchSpacing; }
            set { this.minimumHatchSpacing = value; }
        }

        public double MaximumHatchSpacing
        {
            get { return this.maximumHatchSpacing; }
            set { this.maximumHatchSpacing = value; }
        }

        public int HatchAlgorithmVersion
        {
            get { return this.hatchAlgorithmVersion; }
            set { this.hatchAlgorithmVersion = value; }
        }

        public double Scale
        {
            get { return scale; }
            set { scale = value; }
        }

        public CrossHatching(PlanarSection section, CrossHatchingType type,
            int tessellationQuality, bool ignoreSolidHatchLines, double spacing)
        {
            this.section = section;
            this.type = type;
            this.tessellationQuality = tessellationQuality;
            this.ignoreSolidHatchLines = ignoreSolidHatchLines;
            this.spacing = spacing;
        }

        public PlanarSection Section { get { return section; } }
        public CrossHatchingType Type { get { return type; } }
        public int TessellationQuality { get { return tessellationQuality; } }

        public double Angle
        {
            get { return angle; }
            set
            {
                // An angle equal within tolerance keeps the cached lines.
                if (value.EqualAngles(angle))
                    return;
                angle = value;
                Decache();
            }
        }

        public double Spacing
        {
            get { return spacing; }
            set
            {
                if (value.EqualLengths(spacing))
                    return;
                spacing = value;
                Decache();
            }
        }

        public double Phase
        {
            get { return phase; }
            set
            {
                if (value.EqualLengths(phase))
                    return;
                phase = value;
                Decache();
            }
        }

        public bool IgnoreSolidHatchLines
        {
            get { return ignoreSolidHatchLines; }
            set
            {
                if (ignoreSolidHatchLines == value)
                    return;
                ignoreSolidHatchLines = value;
                Decache();
            }
        }

        private void Decache()
        {
            solidHatchLines = null;
            surfaceHatchLines = null;
        }

        #region Access to the hatch lines

        /// <summary>
        /// Reading this may trigger a full calculation through either getter.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return SolidHatchLines.Count == 0 &&
                    SurfaceHatchLines.Count == 0;
            }
        }

        public ICollection<HatchLine> SolidHatchLines
        {
            get
            {
                // When IgnoreSolidHatchLines is set, the shared empty collection is returned
                // instead of the cache.
                if (!TypeRequiresSolidHatching || IgnoreSolidHatchLines)
                    return EmptyCollection<HatchLine>.Default;

                // One calculation fills both caches, so reading the surface lines afterwards does
                // not recalculate.
                if (solidHatchLines == null)
                    CalculateHatchLines();

                return solidHatchLines;
            }
        }

        private static bool TypeRequiresSolidHatching { get { return true; } }

        public ICollection<HatchLine> SurfaceHatchLines
        {
            get
            {
                if (!TypeRequiresSurfaceHatching)
                    return EmptyCollection<HatchLine>.Default;

                if (surfaceHatchLines == null)
                    CalculateHatchLines();

                return surfaceHatchLines;
            }
        }

        private bool TypeRequiresSurfaceHatching
        {
            get
            {
                // Only Graphics hatching records surface lines; Drafting and any other value get
                // none.
                switch (type)
                {
                    case CrossHatchingType.Drafting:
                        return false;
                    case CrossHatchingType.Graphics:
                        return true;
                    default:
                        return false;
                }
            }
        }

        #endregion

        private bool? GetSolidIsOnLeft(SectionCut cut)
        {
            return GetMaterialIsOnLeft(cut.GetSolidSide(section));
        }

        private bool? GetSurfaceIsOnLeft(SectionCut cut)
        {
            return GetMaterialIsOnLeft(cut.GetSurfaceSide(section));
        }

        /// <summary>
        /// Maps a material side to whether material lies left of the cut's direction. Any side
        /// other than Left or Right yields null, which drops that cut from that kind of hatching.
        /// </summary>
        private static bool? GetMaterialIsOnLeft(SectionCutMaterialSide side)
        {
            switch (side)
            {
                case SectionCutMaterialSide.Left:
                    return true;
                case SectionCutMaterialSide.Right:
                    return false;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Side lookups for a kind that is not wanted are skipped and left null, and a cut with
        /// both sides null is then ignored in the main loop.
        /// </summary>
        private IEnumerable<CutPackage> WalkCutPackages(ICollection<SectionCut> cuts, bool wantSolidHatching, bool wantSurfaceHatching)
        {
            foreach (SectionCut cut in cuts)
            {
                yield return new CutPackage(cut,
                    wantSolidHatching ? GetSolidIsOnLeft(cut) : null,
                    wantSurfaceHatching ? GetSurfaceIsOnLeft(cut) : null);
            }
        }

        public bool CalculateHatchLines()
        {
            return this.CalculateHatchLines(false);
        }

        public bool CalculateHatchLines(bool skipIgnoreCheck)
        {
            // Uses the section plane's origin as the hatch frame origin, so the scanline grid is
            // anchored there.
            return CalculateHatchLines(section.SectionPlane.Origin, false, skipIgnoreCheck, out _, out _);
        }

        public bool CalculateHatchLines(Point3D origin, bool wantHatchDirection, bool skipIgnoreCheck, out double lastGapSize, out Direction hatchingDirection)
        {
            lastGapSize = 0;
            hatchingDirection = Direction.Zero;

            // A probe (skipIgnoreCheck) records no lines, so it leaves the cached lists alone.
            bool solidHatching = TypeRequiresSolidHatching && (skipIgnoreCheck || !IgnoreSolidHatchLines);
            if (solidHatching && !skipIgnoreCheck)
                solidHatchLines = new List<HatchLine>();

            bool surfaceHatching = TypeRequiresSurfaceHatching;
            if (surfaceHatching && !skipIgnoreCheck)
                surfaceHatchLines = new List<HatchLine>();

            ICollection<SectionCut> cuts = section.Cuts;
            // With no cuts, the freshly allocated lists stay empty, so the getters return empty
            // lists rather than recalculating. The direction is still reported for callers that
            // asked for it.
            if (cuts.Count == 0)
            {
                if (wantHatchDirection)
                    hatchingDirection = (section.SectionPlane.DirX * Math.Cos(angle) + section.SectionPlane.DirY * Math.Sin(angle)).Direction;
                return false;
            }

            IPlane plane = section.SectionPlane;
            double sinAngle = Math.Sin(angle);
            double cosAngle = Math.Cos(angle);

            // Compute the transform for the hatch
            Direction hatchX = (plane.DirX * cosAngle + plane.DirY * sinAngle).Direction;
            Direction hatchY = (plane.DirY * cosAngle - plane.DirX * sinAngle).Direction;
            Matrix transform = Matrix.CreateTransformToFrame(origin, hatchX, hatchY);
            hatchingDirection = hatchX;

            // Compute and transform the boundaries
            Matrix transformTo2D = transform.Inverse;
            // Collects the hatch-frame y extent of all polylines while they are converted.
            var range = Interval.Empty;
            LazyList<BoundaryElement> elements = new LazyList<BoundaryElement>();

            foreach (CutPackage package in WalkCutPackages(cuts, solidHatching, surfaceHatching).Pipeline(10))
            {
                if (!package.SolidIsOnLeft.HasValue && !package.SurfaceIsOnLeft.HasValue)
                    continue;

                Point2D[] polyline = Array.ConvertAll(
                    package.Cut.Geometry.GetPolyline((PolylineAccuracy)tessellationQuality),
                    delegate(Point3D point3D)
                    {
                        // Converting to Point2D keeps x and y and drops z, the offset from the
                        // frame's plane.
                        var item = (Point2D)(transformTo2D * point3D);
                        range = Interval.Unite(range, new Interval(item.Y));
                        return item;
                    });
                elements.Add(new BoundaryElement(polyline, package.SolidIsOnLeft, package.SurfaceIsOnLeft));
            }

            if (elements.Count == 0)
                return false;

            double bottom = range.Low;
            double top = range.High;
            // A section with no height in the hatch direction has nothing to sweep.
            if (bottom.EqualDoubles(top))
                return false;

            // If the spacing is zero we will calculate the very appropriate
            // spacing for the modelboundary below
            bool appropriateSpacing = false;
            // The chosen spacing is written into the field, so later calculations reuse it instead
            // of choosing again until Spacing is set back to zero.
            if (spacing == 0)
            {
                spacing = GetSpacing(top - bottom);
                appropriateSpacing = true;
            }

            // i cant believe we need this, but apparently we do
            if (spacing == 0)
            {
                spacing = Accuracy.DoubleAccuracy;
            }


            // Calculate the actual hatch lines
            bottom = Math.Ceiling(bottom / spacing) * spacing;

            // Reduces phase to [0, spacing): 0.007 gives 0.002, and −0.002 gives −0.002 + 0.005 =
            // 0.003.
            double newPhase = phase % spacing;
            if (newPhase < 0)
                newPhase += spacing;

            double passSpacing = spacing;
            // Keeps each pass at no more than MaxHatchLines scanlines. For example, height 50 with
            // spacing 0.001 would be 50000 lines; doubling through 0.002 and 0.004 to 0.008 gives
            // 6250.
            if ((top - bottom) / passSpacing > MaxHatchLines)
            {
                do
                {
                    passSpacing *= 2;
                } while ((top - bottom) / passSpacing > MaxHatchLines);
            }

            // Shifting down by the phase can put the first scanline below the geometry; such a
            // line simply finds no crossings.
            bottom -= newPhase;

            List<HatchPoint> hatchPoints = new List<HatchPoint>();

            int solidHatchCounter = 0;
            int outerLoopCounter = 0;

            // if we are doing appropriate spacing loop allow minimum a few tries 
            double gapSize = top;
            // Runs once for an explicit spacing. With a chosen spacing it may run a second pass at
            // half the spacing, starting again from the same bottom and appending to the same
            // lists. That happens when fewer than ten scanlines hit solid and the spacing stays
            // within the configured limits.
            do
            {
                // store off the spacing we are about to use for this do loop; only a spacing
                // chosen here is written back, so the caller's spacing is kept
                if (appropriateSpacing)
                    spacing = passSpacing;
                double y = bottom;
                while (y < top)
                {
                    hatchPoints.Clear();

                    foreach (BoundaryElement element in elements)
                    {
                        Point2D[] polyline = element.Polyline;
                        for (int i = 1; i < polyline.Length; ++i)
                        {
                            double yLow = polyline[i - 1].Y;
                            double yHigh = polyline[i].Y;
                            // Horizontal segments are skipped: they cannot cross a horizontal
                            // scanline at a single point and would divide by zero below.
                            if (yLow.EqualLengths(yHigh))
                                continue;

                            // yLow and yHigh are the segment's start and end, not its min and max,
                            // so both orderings are tested. Each range is widened by
                            // LengthAccuracy so that a scanline through a vertex is caught.
                            if (yLow - Accuracy.LengthAccuracy < y && y < yHigh + Accuracy.LengthAccuracy ||
                                yHigh - Accuracy.LengthAccuracy < y && y < yLow + Accuracy.LengthAccuracy)
                            {
                                double xLow = polyline[i - 1].X;
                                double xHigh = polyline[i].X;
                                // Linear interpolation along the segment: from (0,0) to (4,2),
                                // scanline y = 1 gives x = 1·4/2 + 0 = 2.
                                double x = (y - yLow) * (xHigh - xLow) / (yHigh - yLow) + xLow;

                                bool? enteringSolid = null;
                                if (element.SolidIsOnLeft.HasValue)
                                    enteringSolid = (yHigh > yLow) ? !element.SolidIsOnLeft : element.SolidIsOnLeft;

                                bool? enteringSurface = null;
                                if (element.SurfaceIsOnLeft.HasValue)
                                    enteringSurface = (yHigh > yLow) ? !element.SurfaceIsOnLeft : element.SurfaceIsOnLeft;

                                hatchPoints.Add(new HatchPoint(x, enteringSolid, enteringSurface));
                            }
                        }
                    }

                    if (hatchPoints.Count > 0)
                    {
                        // Sorting by x lets the recorders pair enters and exits from left to
                        // right.
                        hatchPoints.Sort(delegate(HatchPoint hatchPointA, HatchPoint hatchPointB)
                                {
                                    return hatchPointA.X.CompareTo(hatchPointB.X);
                                });

                        if (solidHatching)
                        {
                            if (!skipIgnoreCheck)
                                this.RecordSolidHatchLines(hatchPoints, y, transform);

                            // Counts scanlines with crossings even in a probe, because the test
                            // for repeating the pass uses this count.
                            ++solidHatchCounter;
                        }

                        if (surfaceHatching && !skipIgnoreCheck)
                            this.RecordSurfaceHatchLines(hatchPoints, y, transform);
                    }

                    // the last gap size is useful when trying to figure out how close to
                    // the end of the plane geometry we got
                    lastGapSize = y;

                    y += passSpacing;
                }

                ++outerLoopCounter;
                passSpacing = passSpacing / 2;


            } while (appropriateSpacing && solidHatchCounter < 10 && outerLoopCounter < 2 && passSpacing > MinimumHatchSpacing && Spacing < 100 * MaximumHatchSpacing);

            if (hatchingCalculated != null)
                hatchingCalculated(this, EventArgs.Empty);

            // The distance from the last scanline to the top of the extent.
            lastGapSize = gapSize - lastGapSize;
            return true;
        }

        /// <summary>
        /// Picks a spacing from the section's height, starting at π/100. Version 1 only halves
        /// until at least 16 lines fit: height 0.1 goes 0.0314, 0.0157, 0.0079, 0.0039. Otherwise
        /// it doubles while the doubled spacing would still give more than 12 lines, stopping
        /// before reaching MaximumHatchSpacing. It then halves while fewer than 6 lines fit and
        /// half still exceeds MinimumHatchSpacing. For example, height 0.05 halves twice to about
        /// 0.0079.
        /// </summary>
        private double GetSpacing(double size)
        {
            size = Math.Max(size, Accuracy.LengthAccuracy * 100);
            double cutDefaultSpacing = Math.PI / 100;

            if ((this.HatchAlgorithmVersion == 1))
            {
                // all this is to try to guess how much we should increase the hatching spacing

                // if i have very few lines to hatch, lets space them out a little farther apart
                while (size / cutDefaultSpacing < 16)
                    cutDefaultSpacing /= 2;
                return cutDefaultSpacing;
            }
            else
            {   // lets assume i want more than 12 cuts *LIMITED
                while ((size / (2 * cutDefaultSpacing)) > 12)
                {
                    if (2 * cutDefaultSpacing < MaximumHatchSpacing)
                        cutDefaultSpacing *= 2;
                    else
                        break; //dont over do it, lets just quit when we hit our max
                }
            }


            // what if i want to much detail.. i know right?!
            while ((((2 * size) / cutDefaultSpacing) < 12) && ((cutDefaultSpacing / 2) > MinimumHatchSpacing))
                cutDefaultSpacing /= 2;

            // make sure we are back within the minimum and maximum spacing
            if (cutDefaultSpacing < MinimumHatchSpacing)
                cutDefaultSpacing *= 2;
            else
                if (cutDefaultSpacing > MaximumHatchSpacing)
                    cutDefaultSpacing /= 2;

            return cutDefaultSpacing;
        }

        /// <summary>
        /// Pairs a cut with its resolved material sides, so the sides are looked up once per cut
        /// before the main loop reads them.
        /// </summary>
        private struct CutPackage
        {
            private readonly SectionCut cut;
            private readonly bool? solidIsOnLeft;
            private readonly bool? surfaceIsOnLeft;

            public CutPackage(SectionCut cut, bool? solidIsOnLeft, bool? surfaceIsOnLeft)
            {
                this.cut = cut;
                this.solidIsOnLeft = solidIsOnLeft;
                this.surfaceIsOnLeft = surfaceIsOnLeft;
            }

            public SectionCut Cut { get { return cut; } }
            public bool? SolidIsOnLeft { get { return solidIsOnLeft; } }
            public bool? SurfaceIsOnLeft { get { return surfaceIsOnLeft; } }
        }

        /// <summary>
        /// Walks the crossings left to right. An enter starts a span at x1 unless one is open
        /// without an exit yet. An exit moves x2 to its x, and an enter after an exit first emits
        /// x1..x2. For example, enter 1, exit 3, enter 5, exit 6 gives [1,3] and [5,6]; enters 1
        /// and 2 then exit 4 give [1,4]. Spans failing LengthIsPositive are dropped, and endpoints
        /// return to 3D at z = 0.
        /// </summary>
        private void RecordSolidHatchLines(List<HatchPoint> hatchPoints, double y, Matrix transformTo3D)
        {
            double? x1 = null;
            double? x2 = null;
            foreach (HatchPoint hatchPoint in hatchPoints)
            {
                // Crossings of cuts with no solid side carry null and do not affect solid spans.
                if (!hatchPoint.EnteringSolid.HasValue)
                    continue;

                if (hatchPoint.EnteringSolid.Value)
                {
                    if (!x1.HasValue || x2.HasValue)
                    {
                        if (x2.HasValue && (x2 - x1).Value.LengthIsPositive())
                            solidHatchLines.Add(new HatchLine(transformTo3D *
                                new Point3D(x1.Value, y, 0), transformTo3D *
                                    new Point3D(x2.Value, y, 0)));
                        x1 = hatchPoint.X;
                        x2 = null;
                    }
                }
                else if (x1.HasValue)
                    x2 = hatchPoint.X;
            }

            // Emits the span still open after the last crossing, if it has an exit.
            if (x2.HasValue && (x2 - x1).Value.LengthIsPositive())
                solidHatchLines.Add(new HatchLine(transformTo3D *
                    new Point3D(x1.Value, y, 0), transformTo3D *
                        new Point3D(x2.Value, y, 0)));
        }

        /// <summary>
        /// Uses the same pairing as RecordSolidHatchLines, driven by the surface entering flags and
        /// filling surfaceHatchLines.
        /// </summary>
        private void RecordSurfaceHatchLines(List<HatchPoint> hatchPoints, double y, Matrix transformTo3D)
        {
            double? x1 = null;
            double? x2 = null;
            foreach (HatchPoint hatchPoint in hatchPoints)
            {
                if (!hatchPoint.EnteringSurface.HasValue)
                    continue;

                if (hatchPoint.EnteringSurface.Value)
                {
                    if (!x1.HasValue || x2.HasValue)
                    {
                        if (x2.HasValue && (x2 - x1).Value.LengthIsPositive())
                            surfaceHatchLines.Add(new HatchLine(transformTo3D *
                                new Point3D(x1.Value, y, 0), transformTo3D *
                                    new Point3D(x2.Value, y, 0)));
                        x1 = hatchPoint.X;
                        x2 = null;
                    }
                }
                else if (x1.HasValue)
                    x2 = hatchPoint.X;
            }

            if (x2.HasValue && (x2 - x1).Value.LengthIsPositive())
                surfaceHatchLines.Add(new HatchLine(transformTo3D *
                    new Point3D(x1.Value, y, 0), transformTo3D *
                        new Point3D(x2.Value, y, 0)));
        }

        /// <summary>
        /// Bounds only the surface lines, so for Drafting hatching, which records none, the box is
        /// empty. Reading them may trigger a calculation.
        /// </summary>
        Box IBounded.GetBoundingBox(Matrix trans)
        {
            var ret = Box.Empty;
            foreach (var l in this.SurfaceHatchLines)
            {
                var b = l.GetBoundingBox(trans);
                ret = Box.Unite(ret, b);
            }
            return ret;
        }
    }
}
