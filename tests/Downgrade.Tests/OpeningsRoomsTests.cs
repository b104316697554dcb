/*
 * Round-trip tests for doors, windows, rooms and areas built from openings.json. The unchanged
 * file is built and exported once and shared by the first two tests; the others edit a copy of the
 * JSON before their own round trip and check a tally row or an exported value.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Cam.Downgrade.Ui;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cam.Downgrade.Tests
{
    public class OpeningsRoomsTests
    {
        /// <summary>
        /// Lazy runs the round trip on first use only, so both tests read the same build and export
        /// results.
        /// </summary>
        static readonly Lazy<Tuple<JobResult, JobResult, CamModel>> Trip = new Lazy<Tuple<JobResult, JobResult, CamModel>>(() => Revit.RoundTrip(Revit.Data("openings.json")));
        /// <summary>
        /// Deserialized again on every read, so no test sees another's changes.
        /// </summary>
        static CamModel Src { get { return JsonConvert.DeserializeObject<CamModel>(Revit.Data("openings.json")); } }

        [Fact]
        public void BuildMakesOpeningsRoomsAndAreas()
        {
            var r = Trip.Value.Item1;
            Assert.True(r.Ok, r.Error);
            // Checked row by row with a message naming the row and what it made, so a failure
            // shows which count is off.
            var want = new System.Collections.Generic.Dictionary<string, long> {
                { "Door/window families", 2 }, { "Doors", 1 }, { "Doors as real families", 1 }, { "Windows", 2 }, { "Windows as real families", 2 },
                { "Room lines", 9 }, { "Rooms", 4 }, { "Room outlines added (separation lines)", 1 },
                { "Area lines", 2 }, { "Area lines added from area outlines", 2 }, { "Areas", 1 } };
            foreach (var w in want) Assert.True(Revit.Made(r, w.Key) == w.Value, w.Key + " made " + Revit.Made(r, w.Key));
        }

        [Fact]
        public void ExportGivesOpeningsRoomsAndAreasBack()
        {
            Assert.True(Trip.Value.Item2.Ok, Trip.Value.Item2.Error);
            CamModel src = Src, m = Trip.Value.Item3;
            string Level(CamModel x, long id) => x.Levels.Single(l => l.Id == id).Name;
            // Host walls are compared by their curves, not by id.
            CurveDto Wall(CamModel x, long id) => x.Walls.Single(w => w.Id == id).Curve;

            Assert.Equal(3, m.Openings.Count);
            foreach (var o in src.Openings)
            {
                // Each source opening must match exactly one exported opening of the same category
                // and type.
                var b = m.Openings.Single(x => x.Category == o.Category && x.Type == o.Type);
                Assert.Equal(o.Family, b.Family);
                // The host wall is matched by its start point within Tol.
                Assert.True(ModelTests.Near(Wall(src, o.HostWallId).Start, Wall(m, b.HostWallId).Start));
                Assert.True(ModelTests.Near(o.Point, b.Point));
                Assert.Equal(Level(src, o.LevelId), Level(m, b.LevelId));
                // Sill, width and height are compared with no tolerance.
                Assert.Equal(new[] { o.Sill, o.Width, o.Height }, new[] { b.Sill, b.Width, b.Height });
                Assert.Equal(new[] { o.FacingFlipped, o.HandFlipped }, new[] { b.FacingFlipped, b.HandFlipped });
            }

            // Lab A and Lab B share a separation line that meets the outline in a T.
            Assert.Equal(4, m.Rooms.Count);
            foreach (var rd in src.Rooms)
            {
                // Office is bounded by walls in the source: it comes back through the outline drawn for it.
                var b = m.Rooms.Single(x => x.Number == rd.Number);
                Assert.Equal(new[] { rd.Name, rd.Department, Level(src, rd.LevelId) }, new[] { b.Name, b.Department, Level(m, b.LevelId) });
                Assert.True(ModelTests.Near(rd.Point, b.Point));
                Assert.Equal(rd.Area, b.Area, 6);
                // Each loop's point count is compared in loop order.
                Assert.Equal(rd.Loops.Select(l => l.Count), b.Loops.Select(l => l.Count));
                // A negative UpperLevelId means none, and maps to null on both sides.
                Assert.Equal(rd.UpperLevelId < 0 ? null : Level(src, rd.UpperLevelId), b.UpperLevelId < 0 ? null : Level(m, b.UpperLevelId));
                Assert.Equal(new[] { rd.UpperOffset, rd.BaseOffset }, new[] { b.UpperOffset, b.BaseOffset });
            }
            Assert.Equal(13, m.RoomLines.Count);

            var a = src.Docs.Areas.Single();
            var ab = m.Docs.Areas.Single();
            Assert.Equal(new[] { a.Scheme, a.Name, a.Number, Level(src, a.LevelId) }, new[] { ab.Scheme, ab.Name, ab.Number, Level(m, ab.LevelId) });
            Assert.True(ModelTests.Near(a.Point, ab.Point));
            Assert.Equal(a.Area, ab.Area, 6);
            Assert.Equal(a.AreaType, ab.AreaType);
            Assert.Equal(4, ab.Loops.Single().Count);
            Assert.Equal(4, m.Docs.AreaLines.Count);
        }

        // A window family named like a door family gets a file of its own, not the door's.
        [Fact]
        public void WindowFamilyNamedLikeDoorFamilyIsBuilt()
        {
            var j = JObject.Parse(Revit.Data("openings.json"));
            // Every opening, door or window, is given the same family name before the build.
            foreach (var o in j["Openings"]) o["Family"] = "Single Door";
            var r = Revit.RoundTrip(j.ToString());
            Assert.Equal(2, Revit.Made(r.Item1, "Door/window families"));
            Assert.Equal(2, Revit.Made(r.Item1, "Windows as real families"));
        }

        // A line through the area makes it too small, so its plan is redrawn from the outline and
        // the area placed again keeps its type.
        [Fact]
        public void AnAreaPlacedAgainOnItsOutlineKeepsItsType()
        {
            var j = JObject.Parse(Revit.Data("openings.json"));
            ((JArray)j["Docs"]["AreaLines"]).Add(JObject.Parse("{'Scheme':'Gross Building','LevelId':1,'Curve':{'Start':{'X':10,'Y':0,'Z':0},'End':{'X':10,'Y':20,'Z':0}}}"));
            var r = Revit.RoundTrip(j.ToString());
            Assert.Equal(1, Revit.Made(r.Item1, "Area plans redrawn from area outlines"));
            var a = r.Item3.Docs.Areas.Single();
            Assert.Equal(600.0, a.Area, 6);
            Assert.Equal(1, a.AreaType);
        }
    }
}
