using System.Globalization;
using Autodesk.Revit.DB;

namespace EvveDex;

/// <summary>
/// Imports an RaldaFen OBJ straight into Revit as DirectShapes — no extra tools, no
/// gbXML. Faces are triangulated (Revit's tessellated-shape API takes triangles only)
/// and grouped per material, each group (and each named object) getting its own category
/// guess from its name, so windows/doors/roof can still be picked individually.
/// </summary>
internal static class ObjToDirectShapes
{
    /// <summary>
    /// Revit's internal length unit is the foot, so metre coordinates are multiplied by this before
    /// any geometry is built.
    /// </summary>
    private const double FeetPerMetre = 3.280839895013123;

    // Name → category: first match wins, Generic Model otherwise. The glass/roof words
    // come before the wall one so "GlassBlock" isn't taken for a bare wall.
    private static readonly (System.Text.RegularExpressions.Regex Name, BuiltInCategory Cat)[] Parts =
    {
        (new("window|glass|glaz|pane|mullion|sash"), BuiltInCategory.OST_Windows),
        (new("door"), BuiltInCategory.OST_Doors),
        (new("roof|ridge|eave|gutter|chimney"), BuiltInCategory.OST_Roofs),
        (new("slab|floor|ground|terrace|balcony|stair"), BuiltInCategory.OST_Floors),
        (new("wall|facade|parapet|column|pillar"), BuiltInCategory.OST_Walls),
    };

    // Builds the model. realHeightM, when given, scales the OBJ by its own (Z-up) height.
    public static (int Parts, double HeightM) Build(Document doc, string obj, string name, double? realHeightM)
    {
        var inv = CultureInfo.InvariantCulture;
        var verts = new List<XYZ>();                    // Revit's axes: X, -sourceZ, sourceY
        var groups = new List<(string Item, string Mat, List<int[]> Faces)>();
        string item = "Model", mat = "";
        List<int[]>? cur = null;

        foreach (var raw in obj.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.StartsWith("v "))
            {
                var p = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                double x = double.Parse(p[1], inv), y = double.Parse(p[2], inv), z = double.Parse(p[3], inv);
                // Source Y-up becomes Revit Z-up: (1, 2, 3) is stored as (1, -3, 2).
                verts.Add(new XYZ(x, -z, y));
            }
            else if (line.StartsWith("o ") || line.StartsWith("g "))
            {
                item = line[2..].Trim();
                cur = null;
            }
            else if (line.StartsWith("usemtl"))
            {
                mat = line.Length > 7 ? line[7..].Trim() : "";
                cur = null;
            }
            else if (line.StartsWith("f "))
            {
                // A new group starts on the first face after each o/g/usemtl line, so repeated
                // names give separate groups and separate elements.
                if (cur == null)
                {
                    cur = new List<int[]>();
                    groups.Add((item, mat, cur));
                }
                var idx = line[2..].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                    .Select(t =>
                    {
                        int i = int.Parse(t.Split('/')[0], inv);
                        // OBJ indices are 1-based; negative ones count back from the vertices read
                        // so far, so -1 is the last vertex seen.
                        return i < 0 ? verts.Count + i : i - 1;
                    })
                    .ToArray();
                // Faces naming a vertex not yet read, or with fewer than three corners, are
                // dropped without an error.
                if (idx.Length >= 3 && idx.All(i => i >= 0 && i < verts.Count)) cur.Add(idx);
            }
        }

        if (verts.Count == 0 || groups.All(g => g.Faces.Count == 0))
            throw new Exception("the file has no faces");

        // Revit is Z-up: keep the ground at Z≈0 and scale to the real height if we know it.
        double minX = verts.Min(v => v.X), minY = verts.Min(v => v.Y), minZ = verts.Min(v => v.Z);
        double rawHeight = verts.Max(v => v.Z) - minZ;
        // Scale only when both heights are positive; a flat model or no target keeps source units,
        // e.g. target 9 m over raw 3 gives s = 3.
        double s = realHeightM is > 0 && rawHeight > 0 ? realHeightM.Value / rawHeight : 1.0;
        var scaled = verts.Select(v => new XYZ(
            (v.X - minX) * s * FeetPerMetre, (v.Y - minY) * s * FeetPerMetre, (v.Z - minZ) * s * FeetPerMetre)).ToList();

        int n = 0;
        using var t = new Transaction(doc, "Import RaldaFen model");
        t.Start();
        foreach (var (gi, gm, faces) in groups)
        {
            if (faces.Count == 0) continue;
            string key = (gi + " " + gm).ToLowerInvariant();
            // With no match FirstOrDefault yields a default tuple, whose Cat equals default and
            // falls back to Generic Model.
            var cat = Parts.FirstOrDefault(p => p.Name.IsMatch(key)).Cat;
            var catId = new ElementId(cat == default ? BuiltInCategory.OST_GenericModel : cat);
            // Some categories cannot hold a DirectShape in every document, so the shape drops to
            // Generic Model rather than failing.
            if (!DirectShape.IsValidCategoryId(catId, doc))
                catId = new ElementId(BuiltInCategory.OST_GenericModel);

            var tsb = new TessellatedShapeBuilder
            {
                Target = TessellatedShapeBuilderTarget.Solid,
                Fallback = TessellatedShapeBuilderFallback.Salvage,
            };
            tsb.OpenConnectedFaceSet(false);
            foreach (var f in faces)
                for (int k = 1; k + 1 < f.Length; k++)       // fan-triangulate the n-gon
                {
                    var pts = new List<XYZ> { scaled[f[0]], scaled[f[k]], scaled[f[k + 1]] };
                    // Triangles with an edge under 1e-4 ft are skipped, since degenerate faces
                    // disturb the solid build.
                    if (pts[0].DistanceTo(pts[1]) < 1e-4 || pts[1].DistanceTo(pts[2]) < 1e-4 ||
                        pts[0].DistanceTo(pts[2]) < 1e-4) continue;     // collapsed sliver
                    tsb.AddFace(new TessellatedFace(pts, ElementId.InvalidElementId));
                }
            tsb.CloseConnectedFaceSet();
            tsb.Build();
            var geometry = tsb.GetBuildResult().GetGeometricalObjects();
            // A group that Salvage still cannot turn into geometry creates no element and is not
            // counted.
            if (geometry.Count == 0) continue;

            DirectShape ds = DirectShape.CreateElement(doc, catId);
            ds.ApplicationId = "RaldaFen";
            ds.ApplicationDataId = name + " / " + gi;
            ds.SetShape(geometry);
            ds.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set("RaldaFen: " + gi);
            n++;
        }
        t.Commit();
        // The height returned is in metres of the scaled model, not feet.
        return (n, rawHeight * s);
    }
}
