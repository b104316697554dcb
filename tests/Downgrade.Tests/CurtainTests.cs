using System;
using System.Linq;
using Cam.Downgrade.Ui;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cam.Downgrade.Tests
{
    // A curtain wall (two U and two V grid lines, one with a segment removed; glazed and solid panels,
    // a door and a window look in two cells; rectangular border and circular mullions), a wall sweep and a reveal, and a slab edge.
    public class CurtainTests
    {
        static readonly Lazy<Tuple<JobResult, JobResult, CamModel>> Trip = new Lazy<Tuple<JobResult, JobResult, CamModel>>(() => Revit.RoundTrip(Revit.Data("curtain.json")));

        [Fact]
        public void BuildMakesTheCurtainWallTheSweepsAndTheSlabEdge()
        {
            var r = Trip.Value.Item1;
            Assert.True(r.Ok, r.Error);
            Assert.Equal(1, Revit.Made(r, "Curtain walls"));
            Assert.Equal(8, Revit.Made(r, "Curtain panels"));
            // The door and the window look stand once, as their cells' panels.
            Assert.Equal(new long[] { 2, 2, 0 }, new[] { "Curtain panel families (frozen shape)", "Panel shapes replaced by real panels", "Kept as shapes" }.Select(x => Revit.Made(r, x)));
            // Four border mullions and five on the V lines' segments.
            Assert.Equal(9, Revit.Made(r, "Curtain mullions (real)"));
            // The basic wall and its sweep.
            Assert.Equal(2, Revit.Made(r, "Walls"));
            Assert.Equal(1, Revit.Made(r, "Reveals"));
            Assert.Equal(1, Revit.Made(r, "Real: Edge Slab"));
        }

        [Fact]
        public void ExportGivesBackGridLinesPanelsMullionsSweepsAndTheSlabEdge()
        {
            var m = Trip.Value.Item3;
            var c = Assert.Single(m.CurtainWalls);
            Assert.Equal("Storefront", c.Type);
            Assert.Equal(4, c.Lines.Count);
            Assert.All(c.Lines, l => Assert.Equal(3, l.AllSegments));
            // The U line at 8 has lost its middle segment, so the two cells there are one panel.
            Assert.Equal(new[] { 2, 3, 3, 3 }, c.Lines.Select(l => l.SegmentMids.Count).OrderBy(n => n));
            Assert.Equal(8, c.Panels.Count);
            Assert.Contains(c.Panels, p => Math.Abs(p.Min.X - 5) + Math.Abs(p.Max.X - 12) + Math.Abs(p.Min.Z - 4) + Math.Abs(p.Max.Z - 12) < 1e-6);
            Assert.Equal(new[] { "CW Door 5 0", "CW Window 12 4" }, c.Panels.Where(p => p.Kind == "other")
                .Select(p => $"{m.Shapes.Single(s => s.Id == p.Id).Family} {p.Min.X:0} {p.Min.Z:0}").OrderBy(x => x));
            Assert.Equal(2, m.Shapes.Count);
            Assert.All(c.Panels.Where(p => p.Kind != "other"), p => Assert.Equal(p.Max.Z <= 4 ? "solid Spandrel Panel Spandrel" : "glazed Vision Glass Glazing", p.Kind + " " + p.Type + " " + p.Material));
            Assert.Equal(new[] { "Rect 50x150 False", "Round 50 True" }, m.MullionTypes.Select(t => t.Name + " " + t.Circular).OrderBy(x => x));
            Assert.Equal(new[] { "Rect 50x150" }, new[] { c.Border1H, c.Border2H, c.Border1V, c.Border2V }.Distinct());
            Assert.Equal(4, c.Mullions.Count(x => x.Border && x.Type == "Rect 50x150"));
            Assert.Equal(5, c.Mullions.Count(x => !x.Border && x.Type == "Round 50"));

            var wall = Assert.Single(m.Walls).Id;
            var sweep = Assert.Single(m.Sweeps, s => !s.Reveal);
            Assert.Equal("Crown Crown Profile Crown 300x250 Concrete", sweep.Type + " " + sweep.ProfileFamily + " " + sweep.ProfileType + " " + sweep.Material);
            Assert.Equal(new[] { wall }, sweep.Hosts);
            Assert.Equal(10.0, sweep.Distance, 6);
            Assert.Equal(0.3, sweep.Profile.Single().Max(x => x.End.X), 6);
            var reveal = Assert.Single(m.Sweeps, s => s.Reveal);
            Assert.Equal("Groove Profile Groove 100", reveal.ProfileFamily + " " + reveal.ProfileType);
            Assert.Equal(4.0, reveal.Distance, 6);
            Assert.Equal(1, reveal.Side);
            Assert.Equal(4, reveal.Profile.Single().Count);

            var edge = Assert.Single(m.SlabEdges);
            Assert.Equal(Assert.Single(m.Floors).Id, edge.Floor);
            Assert.Equal("Edge Profile Edge 500x1000", edge.ProfileFamily + " " + edge.ProfileType);
            Assert.Equal(-1.0, edge.Profile.Single().Min(x => x.Start.Y), 6);
            Assert.Equal(new[] { "0,0-20,0", "20,0-20,15" }, edge.Edges.Select(e => Math.Min(e.Start.X, e.End.X) + "," + Math.Min(e.Start.Y, e.End.Y) + "-" + Math.Max(e.Start.X, e.End.X) + "," + Math.Max(e.Start.Y, e.End.Y)).OrderBy(x => x));
        }

        [Fact]
        public void ASweepThatAMoveBringsNoCloserIsPutBack()
        {
            // Measured from the wall's top, raising its distance lowers it: the move away from the
            // source box 0.3 ft above is undone, and the sweep stays at its distance.
            var j = JObject.Parse(Revit.Data("curtain.json"));
            var s = (JObject)j["Sweeps"][0];
            s["MeasuredFrom"] = 1; s["Distance"] = 3.0; s["Min"]["Z"] = 9.3; s["Max"]["Z"] = 9.55;
            var r = Revit.RoundTrip(j.ToString());
            Assert.Equal(1, (long)r.Item1.Made["Walls"]["Loss"]);
            Assert.Equal(3.0, Assert.Single(r.Item3.Sweeps, x => !x.Reveal).Distance, 6);
        }

        // An open cell takes an empty panel made for it, not the template's solid one.
        [Fact]
        public void AnOpenCellGetsAnEmptyPanel()
        {
            var j = JObject.Parse(Revit.Data("curtain.json"));
            var p = (JObject)j["CurtainWalls"][0]["Panels"].Single(x => (long)x["Id"] == 304);
            p["Kind"] = "empty"; p["Type"] = null; p["Material"] = null;
            var r = Revit.RoundTrip(j.ToString());
            var b = r.Item3.CurtainWalls.Single().Panels.Single(x => Math.Abs(x.Center.X - 2.5) + Math.Abs(x.Center.Z - 10) < 1e-6);
            Assert.Equal("Empty (converted) CAM Empty Panel", b.Type + " " + b.Material);
        }
    }
}
