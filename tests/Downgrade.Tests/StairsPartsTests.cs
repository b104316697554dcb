/*
 * Round-trips stairs-structure-parts.json and checks the build tallies, then that stairs,
 * railings, parts, the division and structural members come back unchanged. Ids change on the way,
 * so elements are paired by content: stairs by their runs as JSON, railings by path, parts by box
 * and members by type. The stairs and to dictionaries then translate source ids for hosts,
 * sources, roots and parents. The last test edits the JSON before the trip to put one railing on
 * another level.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cam.Downgrade.Tests
{
    public class StairsPartsTests
    {
        const string File = "stairs-structure-parts.json";

        [Fact]
        public void BuildMakesStairsRailingsAndParts()
        {
            var r = Revit.RoundTrip(Revit.Data(File));
            Assert.True(r.Item1.Ok, r.Item1.Error);
            // Both stairs and the railings of the template's type stand where their looks were; the
            // other railing type is this Revit's, so that railing is changed.
            Assert.Equal(new long[] { 2, 0, 2, 1 }, new[] { "Stairs (real)", "Changed: Stairs", "Railings (real)", "Changed: Railings" }.Select(x => Revit.Made(r.Item1, x)));
            // Three divided or merged parents and three visible parts where their looks were.
            Assert.Equal(6, Revit.Made(r.Item1, "Real: Parts"));
            Assert.Equal(3, Revit.Made(r.Item1, "Part shapes replaced by real parts"));
        }

        [Fact]
        public void ExportGivesBackStairsRailingsAndParts()
        {
            var src = JsonConvert.DeserializeObject<CamModel>(Revit.Data(File));
            var r = Revit.RoundTrip(Revit.Data(File));
            Assert.True(r.Item2.Ok, r.Item2.Error);
            var m = r.Item3;
            // Levels are compared by name because their ids differ after export; an id with no
            // level gives null.
            string Level(CamModel x, long id) => x.Levels.SingleOrDefault(l => l.Id == id)?.Name;
            // Curves pair in order; a curve without Mid must come back without one, and a Mid
            // present on both must be near.
            bool Same(List<CurveDto> a, List<CurveDto> b) => a.Count == b.Count && a.Zip(b, (x, y) => ModelTests.Near(x.Start, y.Start)
                && ModelTests.Near(x.End, y.End) && (x.Mid == null ? y.Mid == null : y.Mid != null && ModelTests.Near(x.Mid, y.Mid))).All(x => x);

            Assert.Equal(2, m.Stairs.Count);
            var stairs = new Dictionary<long, long>();
            foreach (var s0 in src.Stairs)
            {
                // Runs must serialize to the same JSON text, so any change in a run's values fails
                // the match.
                var s1 = m.Stairs.Single(x => JsonConvert.SerializeObject(x.Runs) == JsonConvert.SerializeObject(s0.Runs));
                stairs[s0.Id] = s1.Id;
                Assert.Equal(s0.Type, s1.Type);
                Assert.Equal(Level(src, s0.BaseLevelId) + Level(src, s0.TopLevelId), Level(m, s1.BaseLevelId) + Level(m, s1.TopLevelId));
                Assert.Equal(new[] { s0.BaseOffset, s0.TopOffset, s0.BaseZ, s0.TopZ }, new[] { s1.BaseOffset, s1.TopOffset, s1.BaseZ, s1.TopZ });
                Assert.Equal(s0.Risers, s1.Risers);
                Assert.Equal(s0.RiserHeight, s1.RiserHeight, 6);
                Assert.Equal(s0.TreadDepth, s1.TreadDepth, 6);
                Assert.Equal(JsonConvert.SerializeObject(s0.Landings), JsonConvert.SerializeObject(s1.Landings));
            }

            Assert.Equal(3, m.Railings.Count);
            foreach (var a in src.Railings)
            {
                var b = m.Railings.Single(x => Same(x.Path, a.Path));
                Assert.Equal(a.Type + Level(src, a.LevelId) + a.Flipped, b.Type + Level(m, b.LevelId) + b.Flipped);
                Assert.Equal(a.Offset, b.Offset, 6);
                Assert.Equal(a.TopRailHeight, b.TopRailHeight, 6);
                // A railing with a host must point at that stair's new id; one without expects -1.
                Assert.Equal(a.HostId > 0 ? stairs[a.HostId] : -1, b.HostId);
            }

            // Each part by its box, then its sources, maker and state the same.
            Assert.Equal(src.Parts.Parts.Count, m.Parts.Parts.Count);
            // Seeded with the single wall and floor so that part sources and roots naming them
            // translate too; Single fails if the data holds more than one of either.
            var to = new Dictionary<long, long> { { src.Walls.Single().Id, m.Walls.Single().Id }, { src.Floors.Single().Id, m.Floors.Single().Id } };
            foreach (var a in src.Parts.Parts)
                to[a.Id] = m.Parts.Parts.Single(x => ModelTests.Near(x.Min, a.Min) && ModelTests.Near(x.Max, a.Max)).Id;
            foreach (var a in src.Parts.Parts)
            {
                var b = m.Parts.Parts.Single(x => x.Id == to[a.Id]);
                Assert.Equal(a.Sources.Select(x => to[x]), b.Sources);
                Assert.Equal(to[a.Root], b.Root);
                // Appending "" turns each value into a string so one assert compares all six
                // fields.
                Assert.Equal(new[] { a.Depth + "", a.Excluded + "", a.Merged + "", a.Divided + "", a.Material, a.OwnMaterial + "" },
                             new[] { b.Depth + "", b.Excluded + "", b.Merged + "", b.Divided + "", b.Material, b.OwnMaterial + "" });
            }
            var d0 = src.Parts.Divides.Single(); var d1 = m.Parts.Divides.Single();
            Assert.Equal(d0.Parents.Select(x => to[x]), d1.Parents);
            Assert.Equal(d0.Gap, d1.Gap, 6);
            Assert.True(Same(d0.Curves, d1.Curves));
            Assert.True(ModelTests.Near(d0.Origin, d1.Origin) && ModelTests.Near(d0.XVec, d1.XVec) && ModelTests.Near(d0.YVec, d1.YVec));
            // The division's parts are the ones of its maker.
            Assert.Equal(src.Parts.Parts.Where(x => x.Maker == d0.Maker).Select(x => to[x.Id]).OrderBy(x => x),
                         m.Parts.Parts.Where(x => x.Maker == d1.Maker).Select(x => x.Id).OrderBy(x => x));
        }

        // Needs issue 5's FamilyInstance placement and FamilyManager types (and issue 8's SpecTypeId.Length).
        [Fact]
        public void StructuralColumnsAndBeamsAreBuiltAndComeBack()
        {
            var src = JsonConvert.DeserializeObject<CamModel>(Revit.Data(File));
            var r = Revit.RoundTrip(Revit.Data(File));
            Assert.True(r.Item1.Ok && r.Item2.Ok);
            // Their families are made here from the structural templates, so they count as changed.
            Assert.Equal(2, Revit.Made(r.Item1, "Structural families made (look kept as shape)"));
            Assert.Equal(2, Revit.Made(r.Item1, "Changed: Structural Columns"));
            Assert.Equal(1, Revit.Made(r.Item1, "Changed: Structural Framing"));
            var m = r.Item3;
            string Level(CamModel x, long id) => x.Levels.SingleOrDefault(l => l.Id == id)?.Name;
            Assert.Equal(src.Members.Count, m.Members.Count);
            foreach (var a in src.Members)
            {
                // Members are paired by type name, so each member in the data needs a type of its
                // own.
                var b = m.Members.Single(x => x.Type == a.Type);
                Assert.Equal(a.Family + a.Column + Level(src, a.LevelId) + Level(src, a.TopLevelId), b.Family + b.Column + Level(m, b.LevelId) + Level(m, b.TopLevelId));
                // Columns are compared by their point, beams by both ends of their line.
                Assert.True(a.Column ? ModelTests.Near(a.Point, b.Point) : ModelTests.Near(a.Line.Start, b.Line.Start) && ModelTests.Near(a.Line.End, b.Line.End));
                Assert.Equal(new[] { a.BaseOffset, a.TopOffset, a.Rotation }, new[] { b.BaseOffset, b.TopOffset, b.Rotation });
                // Drops a two-character prefix and reprints the number with R, so values written
                // as 0.50 and 0.5 both give 0.5 after the parameter name.
                System.Func<FamParamDto, string> size = x => x.Name + double.Parse(x.Value.Substring(2), System.Globalization.CultureInfo.InvariantCulture).ToString("R");
                Assert.Equal(a.Sizes.Select(size), b.Sizes.Select(size));
            }
        }

        // A railing whose level was not built stands on the level below its path, raised by the
        // difference, so it keeps its height.
        [Fact]
        public void ARailingOnALevelNotBuiltKeepsItsHeight()
        {
            var j = JObject.Parse(Revit.Data(File));
            // The railing with id 41 is moved to level id 9, a level the build does not make, so
            // it must fall back to a level below its path.
            var g = j["Railings"].Single(x => (long)x["Id"] == 41);
            g["LevelId"] = 9;
            // Every path point is set to Z 12; a point lacking one of the three keys is skipped by
            // the pattern test.
            foreach (var c in g["Path"]) foreach (var k in new[] { "Start", "End", "Mid" }) if (c[k] is JObject p) p["Z"] = 12;
            var r = Revit.RoundTrip(j.ToString());
            var b = r.Item3.Railings.Single(x => x.Type == "Guard 1100");
            Assert.Equal("First", r.Item3.Levels.Single(x => x.Id == b.LevelId).Name);
            // The offset is the difference between the path height of 12 and the level the railing
            // landed on, so it keeps its height.
            Assert.Equal(2.5, b.Offset, 6);
        }
    }
}
