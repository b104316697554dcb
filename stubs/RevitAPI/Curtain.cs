// Stand-in for Revit's API (not Revit): curtain grids. A curtain wall's grid has U lines (across the
// wall at a height) and V lines (up the wall at a place along it), each keeping the spans where its
// segments exist; its panels are the cells between the lines, joined where a segment is missing, each
// keeping its type; its mullions lie on the wall's borders (from its type) and on line segments.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Wall
    {
        public CurtainGrid CurtainGrid { get { if (grid != null) grid.on = this; return grid; } }
    }

    public partial class CurtainGrid
    {
        internal bool borders;
        [Newtonsoft.Json.JsonIgnore] internal Wall on;
        Document doc { get { return on.doc; } }

        internal IEnumerable<CurtainGridLine> Lines(bool u) { return doc.All<CurtainGridLine>().Where(g => g.hostId == wall && g.u == u); }
        public ICollection<ElementId> GetUGridLineIds() { return Lines(true).Select(g => g.Id).ToList(); }
        public ICollection<ElementId> GetVGridLineIds() { return Lines(false).Select(g => g.Id).ToList(); }
        public ICollection<ElementId> GetPanelIds() { Cells(); return doc.All<Panel>().Where(p => p.hostId == wall).Select(p => p.Id).ToList(); }
        public ICollection<ElementId> GetMullionIds() { Cells(); return doc.All<Mullion>().Where(p => p.hostId == wall).Select(p => p.Id).ToList(); }
        public CurtainGridLine AddGridLine(bool isUGridLine, XYZ position, bool oneSegmentOnly)
        {
            var g = doc.Add(new CurtainGridLine { u = isUGridLine, hostId = wall, at = isUGridLine ? position.z : T(position) });
            var x = isUGridLine ? T(position) : position.z;
            g.spans.Add(oneSegmentOnly ? g.Segments().First(s => x <= s[1] + 1e-9) : new[] { -1e9, 1e9 });
            return g;
        }

        // Places along the wall (normalized on its curve) and heights where lines cut, ends included.
        internal double T(XYZ p) { var c = on.Curve; return c.ComputeNormalizedParameter(c.Project(new XYZ(p.x, p.y, c.GetEndPoint(0).z)).Parameter); }
        internal List<double> Stations() { return new[] { 0.0, 1.0 }.Concat(Lines(false).Select(g => g.at).Where(t => t > 1e-9 && t < 1 - 1e-9)).Distinct().OrderBy(t => t).ToList(); }
        internal List<double> Heights() { double b = on.Bottom, t = on.Top; return new[] { b, t }.Concat(Lines(true).Select(g => g.at).Where(z => z > b + 1e-9 && z < t - 1e-9)).Distinct().OrderBy(z => z).ToList(); }
        internal XYZ At(double t, double z) { var q = on.Curve.Evaluate(t, true); return new XYZ(q.x, q.y, z); }
        // A piece of the wall's curve at a height, and a vertical piece at a place along the wall.
        internal Curve Along(double t0, double t1, double z) { return on.Curve is Line ? (Curve)Line.CreateBound(At(t0, z), At(t1, z)) : Arc.Create(At(t0, z), At(t1, z), At((t0 + t1) / 2, z)); }
        internal Curve Up(double t, double z0, double z1) { return Line.CreateBound(At(t, z0), At(t, z1)); }

        // The panels as the cells between the lines: a cell whose side has no segment joins its
        // neighbour. A cell kept from before keeps its panel; a new one takes the type of the panel
        // it was cut from, or the wall type's panel.
        void Cells()
        {
            if (!borders) Borders();
            var ts = Stations(); var zs = Heights();
            var vs = Lines(false).ToList(); var us = Lines(true).ToList();
            int n = ts.Count - 1, k = zs.Count - 1;
            var root = Enumerable.Range(0, n * k).ToArray();
            int Find(int i) { while (root[i] != i) i = root[i]; return i; }
            for (int i = 0; i < n; i++)
                for (int j = 0; j < k; j++)
                {
                    double tm = (ts[i] + ts[i + 1]) / 2, zm = (zs[j] + zs[j + 1]) / 2;
                    if (i + 1 < n && !vs.Any(g => Math.Abs(g.at - ts[i + 1]) < 1e-9 && g.Has(zm))) root[Find((i + 1) * k + j)] = Find(i * k + j);
                    if (j + 1 < k && !us.Any(g => Math.Abs(g.at - zs[j + 1]) < 1e-9 && g.Has(tm))) root[Find(i * k + j + 1)] = Find(i * k + j);
                }
            var old = doc.All<Panel>().Where(p => p.hostId == wall).ToList();
            var keep = new HashSet<long>();
            foreach (var c in Enumerable.Range(0, n * k).GroupBy(Find))
            {
                double t0 = c.Min(x => ts[x / k]), t1 = c.Max(x => ts[x / k + 1]), z0 = c.Min(x => zs[x % k]), z1 = c.Max(x => zs[x % k + 1]);
                var same = old.FirstOrDefault(p => Math.Abs(p.t0 - t0) + Math.Abs(p.t1 - t1) + Math.Abs(p.z0 - z0) + Math.Abs(p.z1 - z1) < 1e-9);
                if (same != null) { keep.Add(same.id); continue; }
                double tm = (t0 + t1) / 2, zm = (z0 + z1) / 2;
                var from = old.FirstOrDefault(p => p.t0 <= tm && tm <= p.t1 && p.z0 <= zm && zm <= p.z1);
                var type = from?.typeId ?? on.WallType.E(BuiltInParameter.AUTO_PANEL_WALL).v;
                keep.Add(doc.Add(new Panel { hostId = wall, levelId = on.levelId, typeId = type, t0 = t0, t1 = t1, z0 = z0, z1 = z1 }, BuiltInCategory.OST_CurtainWallPanels).id);
            }
            foreach (var p in old.Where(p => !keep.Contains(p.id))) doc.Delete(p.Id);
        }

        // The border mullions of the wall's type, once: bottom and top (border 1 and 2 of grid 2),
        // start and end (of grid 1).
        void Borders()
        {
            borders = true;
            var wt = on.WallType;
            void B(BuiltInParameter p, Curve c)
            {
                if (doc.Get(wt.E(p).v) is MullionType mt) doc.Add(new Mullion { hostId = wall, levelId = on.levelId, typeId = mt.id, curve = c }, BuiltInCategory.OST_CurtainWallMullions);
            }
            B(BuiltInParameter.AUTO_MULLION_BORDER1_GRID2, Along(0, 1, on.Bottom));
            B(BuiltInParameter.AUTO_MULLION_BORDER2_GRID2, Along(0, 1, on.Top));
            B(BuiltInParameter.AUTO_MULLION_BORDER1_GRID1, Up(0, on.Bottom, on.Top));
            B(BuiltInParameter.AUTO_MULLION_BORDER2_GRID1, Up(1, on.Bottom, on.Top));
        }
    }

    public partial class CurtainGridLine : Element
    {
        internal bool u;
        // A U line's height, a V line's place along the wall; the spans (along, or up) where it has segments.
        internal double at;
        internal List<double[]> spans = new List<double[]>();
        CurtainGrid Grid { get { return (doc.Get(hostId) as Wall).CurtainGrid; } }
        internal bool Has(double x) { return spans.Any(s => x >= s[0] - 1e-9 && x <= s[1] + 1e-9); }
        // Its segments: from cut to cut by the lines across it.
        internal List<double[]> Segments()
        {
            var c = u ? Grid.Stations() : Grid.Heights();
            return Enumerable.Range(0, c.Count - 1).Select(i => new[] { c[i], c[i + 1] }).ToList();
        }
        Curve Piece(double[] s) { return u ? Grid.Along(s[0], s[1], at) : Grid.Up(at, s[0], s[1]); }
        IEnumerable<double[]> Existing() { return Segments().Where(s => Has((s[0] + s[1]) / 2)); }
        static CurveArray Arr(IEnumerable<Curve> cs) { var a = new CurveArray(); foreach (var c in cs) a.Append(c); return a; }

        public Curve FullCurve { get { var s = Segments(); return Piece(new[] { s.First()[0], s.Last()[1] }); } }
        public CurveArray ExistingSegmentCurves { get { return Arr(Existing().Select(Piece)); } }
        public CurveArray AllSegmentCurves { get { return Arr(Segments().Select(Piece)); } }
        public void AddSegment(Curve c)
        {
            double a = u ? Grid.T(c.GetEndPoint(0)) : c.GetEndPoint(0).z, b = u ? Grid.T(c.GetEndPoint(1)) : c.GetEndPoint(1).z;
            spans.Add(new[] { Math.Min(a, b), Math.Max(a, b) });
        }
        // A mullion on each existing segment that has none, or only on the segment of c.
        public ElementSet AddMullions(Curve c, MullionType t, bool oneSegmentOnly)
        {
            var made = new ElementSet();
            var x = u ? Grid.T(c.Evaluate(0.5, true)) : c.Evaluate(0.5, true).z;
            foreach (var s in Existing().Where(s => !oneSegmentOnly || x >= s[0] - 1e-9 && x <= s[1] + 1e-9))
            {
                var pc = Piece(s);
                if (doc.All<Mullion>().Any(m => m.line == id && m.curve.Evaluate(0.5, true).DistanceTo(pc.Evaluate(0.5, true)) < 1e-6)) continue;
                made.items.Add(doc.Add(new Mullion { hostId = hostId, levelId = levelId, typeId = t.id, line = id, curve = pc }, BuiltInCategory.OST_CurtainWallMullions));
            }
            return made;
        }
    }

    public partial class FamilyInstance
    {
    }

    // A cell of a curtain grid: from t0 to t1 along the wall, z0 to z1 up.
    public partial class Panel : FamilyInstance
    {
        internal double t0, t1, z0, z1;
        // A flat slab between the cell's corners, its type's thickness through, of its type's material.
        internal override IEnumerable<GeometryObject> Shape()
        {
            var g = (doc.Get(hostId) as Wall)?.CurtainGrid; if (g == null) return null;
            var sym = Symbol;
            var w = sym?.D(BuiltInParameter.CURTAIN_WALL_SYSPANEL_THICKNESS) ?? 0;
            var mat = sym?.E(BuiltInParameter.MATERIAL_ID_PARAM).v ?? -1;
            XYZ a = g.At(t0, 0), b = g.At(t1, 0);
            var d = (b - a).Normalize();
            return new GeometryObject[] { Geometry.Slab(this, a, b, new XYZ(-d.y, d.x, 0) * (w / 2), z0, z1, mat) };
        }
    }

    public partial class Mullion : FamilyInstance
    {
        internal long line = -1;
        internal Curve curve;
        public MullionType MullionType { get { return doc.Get(typeId) as MullionType; } }
        public Curve LocationCurve { get { return curve; } }
        internal override IEnumerable<XYZ> Outline() { return curve.Tessellate(); }
        // A mullion on a grid line goes with the line.
        internal override bool Depends(long other) { return other == line; }
    }

    public partial class ElementSet : IEnumerable
    {
        internal List<Element> items = new List<Element>();
        public int Size { get { return items.Count; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;

    public partial class Application
    {
        // The empty project's system panels (glazed and solid), mullion types, wall sweep, reveal and
        // slab edge types.
        static void CurtainStock(Document d)
        {
            var glass = (Material)d.GetElement(Material.Create(d, "Glass")); glass.Transparency = 90;
            var plain = d.All<Material>().First();
            var sys = d.Add(new Family { name = "System Panel" });
            foreach (var m in new[] { glass, plain })
            {
                var s = d.Add(new FamilySymbol { name = m == glass ? "Glazed" : "Solid", familyName = sys.name, family = sys.id }, BuiltInCategory.OST_CurtainWallPanels);
                s.Put(BuiltInParameter.CURTAIN_WALL_SYSPANEL_THICKNESS, 25 / 304.8); s.Put(BuiltInParameter.MATERIAL_ID_PARAM, m.Id);
            }
            var rect = d.Add(new MullionType { name = "50 x 150mm", familyName = "Rectangular Mullion" }, BuiltInCategory.OST_CurtainWallMullions);
            rect.Put(BuiltInParameter.RECT_MULLION_WIDTH1, 25 / 304.8); rect.Put(BuiltInParameter.RECT_MULLION_WIDTH2, 25 / 304.8); rect.Put(BuiltInParameter.RECT_MULLION_THICK, 150 / 304.8);
            d.Add(new MullionType { name = "50mm Radius", familyName = "Circular Mullion" }, BuiltInCategory.OST_CurtainWallMullions).Put(BuiltInParameter.CIRC_MULLION_RADIUS, 25 / 304.8);
            d.Add(new SweepType { name = "Wall Sweep", familyName = "Wall Sweep" }, BuiltInCategory.OST_Cornices);
            d.Add(new SweepType { name = "Reveal", familyName = "Reveal" }, BuiltInCategory.OST_Reveals);
            d.Add(new SlabEdgeType { name = "Slab Edge", familyName = "Slab Edge" }, BuiltInCategory.OST_EdgeSlab);
        }
    }
}
