// Plays the host program's part: builds an L-shaped block in a document, sections it with a
// plane through both arms, and prints what the section gives.
using System;
using System.Collections.Generic;
using System.Linq;
using SpaceClaim;
using SpaceClaim.Geometry;
using SpaceClaim.Modeler;
using SpaceClaim.Section;

internal static class Program
{
    private static void Main()
    {
        // The L's footprint: a 4 x 4 square less the 3 x 3 notch at (1, 1), 1 high.
        var footprint = new[] {
            new Point3D(0, 0, 0), new Point3D(4, 0, 0), new Point3D(4, 1, 0),
            new Point3D(1, 1, 0), new Point3D(1, 4, 0), new Point3D(0, 4, 0) };
        var document = new Document();
        var body = new NominalBody(document, PolyhedralBody.Prism(footprint, new Vector(0, 0, 1)));

        // The vertical plane x + y = 3 crosses both arms, and its normal points away from the corner.
        var plane = new Plane(new Point3D(1.5, 1.5, 0), new Vector(-1, 1, 0).Direction, new Vector(0, 0, 1).Direction);
        PlanarSection section = SectionManager.DemandPlanarSection(body, plane);
        IRawFormTemplate template = body.Definition.RawFormTemplate;

        Console.WriteLine($"Section of {body.Definition} by the plane x + y = 3: {section.Cuts.Count} cuts");
        foreach (SectionCut cut in section.Cuts)
        {
            INominalFace face = cut.GetFace(body.Context);
            Direction normal = template.GetModelerFace(face.Id).GetSurface<IPlane>().DirZ;
            string edge = cut.EdgeId.IsEmpty ? "none" : cut.GetEdge(body.Context).Id.ToString();
            Console.WriteLine($"  cut {cut.Geometry.StartPoint} - {cut.Geometry.EndPoint} on face {face.Id} " +
                $"(normal {new Point3D(normal.X, normal.Y, normal.Z)}), edge {edge}, solid side {cut.GetSolidSide(section)}");
        }

        Console.WriteLine("Edge cuts:");
        foreach (KeyValuePair<ObjectId<INominalEdgeDef>, EdgeCut> edgeCut in section.WalkEdgeCuts())
        {
            string curves = string.Join(", ", edgeCut.Value.TrimmedCurves.Select(c =>
                c.IsGeometry<IPointCurve>() ? "point " + c.StartPoint : "curve " + c.StartPoint + " - " + c.EndPoint));
            Console.WriteLine($"  edge {edgeCut.Key}: {curves}");
        }

        // Cross-hatch the section at 45 degrees, with a spacing chosen from its size.
        var hatching = new CrossHatching(section, CrossHatchingType.Drafting, 0, false, 0) { Angle = Math.PI / 4 };
        Console.WriteLine($"Hatching: {hatching.SolidHatchLines.Count} solid lines, spacing {hatching.Spacing:0.####}; the first few:");
        foreach (HatchLine line in hatching.SolidHatchLines.Take(4))
        {
            Console.WriteLine($"  {line.Start} - {line.End}");
        }

        // Clip the body at the plane: the side x + y > 3, where the plane's normal points, goes.
        bool clipped = section.TryComputeCutBody(out ISolidBody cutBody);
        Box cutBox = cutBody.GetBoundingBox(Matrix.Identity);
        Console.WriteLine($"Cut body: computed {clipped}, {((PolyhedralBody)cutBody).Faces.Count} faces, " +
            $"closed {cutBody.IsClosedBody}, from {cutBox.Min} to {cutBox.Max}");
    }
}
