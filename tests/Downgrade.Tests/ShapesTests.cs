/*
 * Round-trips shapes.json through a build and an export and checks both the build tallies and the
 * shapes that come back. Exported ids differ from the source, so each source shape is found again
 * by its category and its triangles in the model frame. World applies any definition transform,
 * puts each triangle's corners in a fixed rotation and sorts the triangles. Same then compares the
 * two sorted lists within 1e-6, so vertex order and triangle order in the file do not matter.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Cam.Downgrade.Tests
{
    public class ShapesTests
    {
        [Fact]
        public void BuildMakesShapesDefinitionsAndFamilyLooks()
        {
            // Item1 is the build tally, Item2 the export tally and Item3 the model read back.
            var r = Revit.RoundTrip(Revit.Data("shapes.json"));
            Assert.True(r.Item1.Ok, r.Item1.Error);
            // The box and the two placements of one definition are shapes; both looks of the
            // table are types of one family, each placed once; the lamp, with no definition of
            // its own, is a family of its own look.
            Assert.Equal(3, Revit.Made(r.Item1, "Kept as shapes"));
            Assert.Equal(3, Revit.Made(r.Item1, "Kept as shapes: Generic Model"));
            Assert.Equal(5, Revit.Made(r.Item1, "Real families (frozen shape)"));
            Assert.Equal(4, Revit.Made(r.Item1, "Placed as families"));
            Assert.Equal(2, Revit.Made(r.Item1, "Placed as families: Furniture"));
            Assert.Equal(1, Revit.Made(r.Item1, "Placed as families: Planting"));
            Assert.Equal(1, Revit.Made(r.Item1, "Placed as families: Lighting Fixtures"));
            Assert.Equal(1, Revit.Made(r.Item1, "Changed: Furniture"));
        }

        [Fact]
        public void ExportGivesBackEachShapesTrianglesOwnerAndLevel()
        {
            var src = Newtonsoft.Json.JsonConvert.DeserializeObject<CamModel>(Revit.Data("shapes.json"));
            var r = Revit.RoundTrip(Revit.Data("shapes.json"));
            Assert.True(r.Item2.Ok, r.Item2.Error);
            var m = r.Item3;
            Assert.Equal(8, m.Shapes.Count);
            var back = new Dictionary<long, ShapeDto>();
            foreach (var s in src.Shapes)
            {
                var want = World(src, s);
                // Single fails on zero or several matches, so each source shape must map to
                // exactly one exported shape; back keeps that pairing by source id.
                var b = m.Shapes.Single(x => x.Category == s.Category && Same(World(m, x), want));
                back[s.Id] = b;
                Assert.Equal(s.Owner, b.Owner);
                // A shape without a material of its own must come back with its definition's
                // material.
                Assert.Equal(s.Material ?? (s.Def != null ? src.Defs[s.Def].Material : null), b.Material);
                if (s.Family != null)
                {
                    // Shapes with a definition keep the family name; one without gets the name
                    // plus " (as cut)".
                    Assert.Equal(s.Def != null ? s.Family : s.Family + " (as cut)", b.Family);
                    Assert.Equal(s.Def != null ? src.Defs[s.Def].Name : s.Name, m.Defs[b.Def].Name);
                    Assert.Equal(src.Levels.Single(l => l.Id == s.LevelId).Name, m.Levels.Single(l => l.Id == b.LevelId).Name);
                }
            }
            // Two placements of one definition share it; each other look is a definition of its own.
            Assert.Equal(back[20].Def, back[21].Def);
            Assert.NotNull(back[20].Def);
            Assert.Null(back[10].Def);
            Assert.Equal(4, new[] { back[20].Def, back[30].Def, back[31].Def, back[40].Def }.Distinct().Count());
            var species = m.Defs[back[50].Def].FamParams.Single(x => x.Name == "Species");
            Assert.Equal("s:Ficus benjamina spec:string-1.0.0 False", species.Value + " " + species.Spec + " " + species.Instance);
            Assert.Equal(new[] { 1, 1 }, new[] { m.Found["Planting"].Shape, m.Found["Lighting Fixtures"].Shape });
            Assert.Equal(3, m.Found["Generic Model"].Shape);
            Assert.Equal(3, m.Found["Furniture"].Shape);
        }

        // A shape's triangles in the model's frame: its own, or its definition's under its transform.
        static List<double[]> World(CamModel m, ShapeDto s)
        {
            var d = s.Def != null ? m.Defs[s.Def] : s;
            // The transform holds twelve numbers: the origin in 0-2, then the images of the x, y
            // and z axes in 3-5, 6-8 and 9-11. A shape with no definition uses the identity. For
            // example, origin (10,0,0) with identity axes moves vertex (1,2,3) to (11,2,3).
            var t = s.Def != null ? s.Tf : new List<double> { 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1 };
            double[] P(int k)
            {
                double x = d.V[3 * k], y = d.V[3 * k + 1], z = d.V[3 * k + 2];
                return new[] { t[0] + t[3] * x + t[6] * y + t[9] * z, t[1] + t[4] * x + t[7] * y + t[10] * z, t[2] + t[5] * x + t[8] * y + t[11] * z };
            }
            var tris = new List<double[]>();
            for (int i = 0; i + 2 < d.T.Count; i += 3)
            {
                var c = new[] { P(d.T[i]), P(d.T[i + 1]), P(d.T[i + 2]) };
                // The same triangle, wound the same way, starts at its least corner.
                int k0 = Enumerable.Range(0, 3).OrderBy(k => Key(c[k])).First();
                tris.Add(Enumerable.Range(0, 3).SelectMany(k => c[(k0 + k) % 3]).ToArray());
            }
            return tris.OrderBy(x => Key(x)).ToList();
        }

        /// <summary>
        /// Adding 0.0 turns a rounded -0 into +0, so a value like -0.00001 keys as 0.0000 on both
        /// sides; the invariant culture keeps the decimal point fixed.
        /// </summary>
        static string Key(double[] p) { return string.Join(",", p.Select(v => (System.Math.Round(v, 4) + 0.0).ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture))); }

        static bool Same(List<double[]> a, List<double[]> b)
        {
            return a.Count == b.Count && a.Zip(b, (x, y) => x.Zip(y, (u, v) => System.Math.Abs(u - v)).Max()).All(e => e < 1e-6);
        }
    }
}
