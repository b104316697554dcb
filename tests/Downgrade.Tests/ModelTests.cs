/*
 * Round-trip tests of the main model: each builds a JSON model into a document, exports it back
 * and compares the exported CamModel with the source deserialized from the same text. Items are
 * matched by geometry or by level names rather than by ids, and points by Near's per-axis
 * tolerance.
 */
using System.Linq;
using Xunit;

namespace Cam.Downgrade.Tests
{
    public class ModelTests
    {
        const double Tol = 1e-6;

        [Fact]
        public void LevelsTypesWallsFloorsRoofsAndSiteComeBack()
        {
            var src = Newtonsoft.Json.JsonConvert.DeserializeObject<CamModel>(Revit.Example("model.json"));
            var r = Revit.RoundTrip(Revit.Example("model.json"));
            Assert.True(r.Item1.Ok, r.Item1.Error);
            Assert.True(r.Item2.Ok, r.Item2.Error);
            foreach (var row in new[] { "Levels", "Grids", "Wall types", "Floor types", "Ceiling types", "Roof types", "Walls", "Floors", "Ceilings", "Roofs" })
                Assert.True(Revit.Made(r.Item1, row) > 0, row);
            Assert.Equal(2, Revit.Made(r.Item1, "Topography"));
            var m = r.Item3;
            // Level ids are compared through the names they point to, so the check does not depend
            // on which ids the export gives.
            string Level(CamModel x, long id) => x.Levels.Single(l => l.Id == id).Name;

            // The source list is taken in its own order against the export sorted by elevation, so
            // the source's levels must be listed lowest first.
            Assert.Equal(src.Levels.Select(l => l.Name + l.Elevation), m.Levels.OrderBy(l => l.Elevation).Select(l => l.Name + l.Elevation));
            // Only whether each grid's curve has a Mid point is compared, in list order.
            Assert.Equal(src.Grids.Select(g => g.Name + (g.Curve.Mid != null)), m.Grids.Select(g => g.Name + (g.Curve.Mid != null)));
            // Each exported material, keyed by name, red channel and transparency, must be one of
            // the source's; the source may hold materials that the export does not give.
            Assert.Subset(m.Materials.Select(x => x.Name + x.R + x.Transparency).ToHashSet(), src.Materials.Select(x => x.Name + x.R + x.Transparency).ToHashSet());
            // The four layered type lists are public fields read by name through reflection; names
            // and each layer's material and width must match in order.
            foreach (var types in new[] { "WallTypes", "FloorTypes", "CeilingTypes", "RoofTypes" })
            {
                var a = (System.Collections.Generic.List<LayeredTypeDto>)typeof(CamModel).GetField(types).GetValue(src);
                var b = (System.Collections.Generic.List<LayeredTypeDto>)typeof(CamModel).GetField(types).GetValue(m);
                Assert.Equal(a.Select(t => t.Name + string.Join(",", t.Layers.Select(l => l.Material + l.Width))),
                             b.Select(t => t.Name + string.Join(",", t.Layers.Select(l => l.Material + l.Width))));
            }
            Assert.Equal(4, m.Walls.Count);
            foreach (var w in src.Walls)
            {
                // Walls are matched by both ends within Tol; Single fails when no exported wall,
                // or more than one, matches.
                var b = m.Walls.Single(x => Near(x.Curve.Start, w.Curve.Start) && Near(x.Curve.End, w.Curve.End));
                Assert.Equal(w.Curve.Mid != null, b.Curve.Mid != null);
                Assert.Equal(Level(src, w.LevelId), Level(m, b.LevelId));
                Assert.Equal(w.BaseOffset, b.BaseOffset, 6);
                // A negative TopLevelId means no top level; both sides map it to null, and only
                // such walls have their height compared below.
                Assert.Equal(w.TopLevelId < 0 ? null : Level(src, w.TopLevelId), b.TopLevelId < 0 ? null : Level(m, b.TopLevelId));
                Assert.Equal(w.TopOffset, b.TopOffset, 6);
                if (w.TopLevelId < 0) Assert.Equal(w.Height, b.Height, 6);
            }
            var fl = m.Floors.Single();
            Assert.Equal(4, fl.Loops.Single().Count);
            Assert.True(Near(fl.ShapePoints.Single(), src.Floors[0].ShapePoints[0]));
            Assert.Equal(9.0, m.Ceilings.Single().Offset, 6);
            var roof = m.Roofs.Single();
            Assert.Equal(src.Roofs[0].Slopes, roof.Slopes);
            Assert.Equal(src.Roofs[0].SlopeValues, roof.SlopeValues);
            // The two topographies are told apart by the sign of HostId: the one below zero keeps
            // four points, the other one loop of four.
            Assert.Equal(4, m.Topographies.Single(t => t.HostId < 0).Points.Count);
            Assert.Equal(4, m.Topographies.Single(t => t.HostId > 0).Loops.Single().Count);
            Assert.True(m.HasPosition);
            Assert.Equal(src.EastWest, m.EastWest, 6);
            Assert.True(Near(m.BasePoint, src.BasePoint) && Near(m.SurveyPoint, src.SurveyPoint));
        }

        [Fact]
        public void SlantedWallsLayerFunctionsShapePointsSiteAndRollBackComeBack()
        {
            var src = Newtonsoft.Json.JsonConvert.DeserializeObject<CamModel>(Revit.Data("walls-layers-site.json"));
            var r = Revit.RoundTrip(Revit.Data("walls-layers-site.json"));
            Assert.True(r.Item1.Ok && r.Item2.Ok, r.Item1.Error ?? r.Item2.Error);
            // Built as given: no loss and no wall ends joined differently; the sweep is not carried.
            Assert.Empty(r.Item1.Made.Properties().Where(p => (long)p.Value["Loss"] > 0 || p.Name == "Wall ends joined differently").Select(p => p.Name + ": " + p.Value["Why"]));
            Assert.Equal(1, Revit.Made(r.Item1, "Slanted walls"));
            Assert.Equal(1, Revit.Made(r.Item1, "Tapered walls"));
            var m = r.Item3;
            // Shape keys are sorted so the string does not depend on dictionary order; a wall
            // without a Shape gives an empty string.
            string Shape(WallDto w) => w.Shape == null ? "" : string.Join(",", w.Shape.OrderBy(k => k.Key).Select(k => k.Key + "=" + k.Value));
            Assert.Equal(src.Walls.Select(Shape), src.Walls.Select(w => Shape(m.Walls.Single(x => Near(x.Curve.Start, w.Curve.Start)))));
            string Functions(LayeredTypeDto t) => string.Join(",", t.Layers.Select(l => l.Function));
            Assert.Equal(Functions(src.WallTypes[0]), Functions(m.WallTypes.Single(t => t.Name == src.WallTypes[0].Name)));
            Assert.Equal(Functions(src.FloorTypes[0]), Functions(m.FloorTypes.Single()));
            // The third point lies within 0.01 ft of the second in plan and takes its height.
            Assert.Equal(new[] { 0.5, 0.25, 0.25 }, m.Floors.Single().ShapePoints.Select(p => p.Z));
            Assert.Equal(2, m.Found["Topography"].Native);
            Assert.Equal(0, m.Found["Roofs"].Skipped);
            Assert.Empty(m.Sweeps);
            Assert.False(m.Found.ContainsKey("Cornices"));
        }

        /// <summary>
        /// Each axis must differ by less than Tol on its own, a box test and not a distance: points
        /// 0.9e-6 apart on all three axes still count as near.
        /// </summary>
        internal static bool Near(P a, P b) { return System.Math.Abs(a.X - b.X) < Tol && System.Math.Abs(a.Y - b.Y) < Tol && System.Math.Abs(a.Z - b.Z) < Tol; }
    }
}
