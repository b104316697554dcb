// Stand-in for Revit's API (not Revit): rooms, room separation lines, area schemes, area plans,
// area boundary lines and areas. A room or area keeps its level, point and parameters; its boundary
// is the smallest closed loop of its boundary lines around its point (room separation lines on its
// level, or the boundary lines of its area plan), and its area is that loop's.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    public partial class SpatialElement : Element
    {
        internal string number = "";
        public string Number { get { return number; } set { number = value; } }
        public override string Name { get { return get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? ""; } set { Put(BuiltInParameter.ROOM_NAME, value); } }
        public double Area { get { return Loop()?.Item2 ?? 0; } }
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions o)
        {
            var l = Loop();
            var r = new List<IList<BoundarySegment>>();
            if (l != null) r.Add(l.Item1.Select(c => new BoundarySegment { curve = c }).ToList());
            return r;
        }
        // The lines that may bound this element.
        internal virtual IEnumerable<CurveElement> Bounds()
        {
            return doc.All<CurveElement>().Where(c => c.cat == BuiltInCategory.OST_RoomSeparationLines && c.levelId == levelId);
        }
        Tuple<List<Curve>, double> Loop() { return loc is LocationPoint lp ? Boundary.Around(Bounds().Select(c => c.curve), lp.point) : null; }
    }

    public partial class BoundarySegment
    {
        internal Curve curve;
        public Curve GetCurve() { return curve; }
    }

    public partial class Area : SpatialElement
    {
        public AreaScheme AreaScheme { get { return (doc.Get(ownerViewId) as ViewPlan)?.AreaScheme; } }
        // An area is bounded by the boundary lines of its own area plan.
        internal override IEnumerable<CurveElement> Bounds()
        {
            return doc.All<CurveElement>().Where(c => c.cat == BuiltInCategory.OST_AreaSchemeLines && c.ownerViewId == ownerViewId);
        }
    }

    public partial class ViewPlan : View
    {
        internal long scheme = -1;
        public AreaScheme AreaScheme { get { return doc.Get(scheme) as AreaScheme; } }
        public static ViewPlan CreateAreaPlan(Document doc, ElementId areaSchemeId, ElementId levelId)
        {
            var s = doc.Get(areaSchemeId.v) as AreaScheme;
            var l = doc.Get(levelId.v) as Level;
            if (s == null || l == null) throw new ArgumentException("The area scheme or the level does not exist.");
            return doc.Add(new ViewPlan { name = l.name, scheme = s.id, levelId = l.id, type = ViewType.AreaPlan });
        }
    }

    public partial class AreaVolumeSettings
    {
        internal Document doc;
        public static AreaVolumeSettings GetAreaVolumeSettings(Document doc) { return new AreaVolumeSettings { doc = doc }; }
        public SpatialElementBoundaryLocation GetSpatialElementBoundaryLocation(SpatialElementType t) { return (SpatialElementBoundaryLocation)doc.roomBoundary; }
        public void SetSpatialElementBoundaryLocation(SpatialElementBoundaryLocation l, SpatialElementType t) { doc.roomBoundary = (int)l; }
    }

    public partial class Document
    {
        // Where room boundaries are measured (AreaVolumeSettings).
        internal int roomBoundary;
    }

    // The smallest closed loop of lines around a point. Lines meet at their ends; walking from line
    // to line and turning as far left as possible at each end goes round the faces the lines
    // enclose, anticlockwise.
    internal static class Boundary
    {
        class Half { internal int from, to; internal Curve c; internal double angle; internal bool seen; internal Half back; }

        internal static Tuple<List<Curve>, double> Around(IEnumerable<Curve> lines, XYZ at)
        {
            var ends = new List<XYZ>();
            int End(XYZ p)
            {
                var i = ends.FindIndex(q => Math.Abs(q.x - p.x) < 1e-4 && Math.Abs(q.y - p.y) < 1e-4);
                if (i < 0) { ends.Add(p); i = ends.Count - 1; }
                return i;
            }
            var half = new List<Half>();
            var all = lines.Where(c => c != null && c.IsBound).ToList();
            var tips = all.SelectMany(c => new[] { c.GetEndPoint(0), c.GetEndPoint(1) }).ToList();
            foreach (var c in all.SelectMany(c => Split(c, tips)))
            {
                int a = End(c.GetEndPoint(0)), b = End(c.GetEndPoint(1));
                var mid = c.Evaluate(0.5, true);
                // A point, or a line lying on one already met, adds nothing.
                if (a == b || half.Any(h => h.from == a && h.to == b && h.c.Evaluate(0.5, true).DistanceTo(mid) < 1e-4)) continue;
                Half e = Edge(a, b, c), r = Edge(b, a, Reversed(c));
                e.back = r; r.back = e;
                half.Add(e); half.Add(r);
            }
            List<Curve> best = null; double area = double.MaxValue;
            foreach (var start in half)
            {
                if (start.seen) continue;
                var face = new List<Half>();
                for (var h = start; h != null && !h.seen && face.Count <= half.Count; h = Next(half, h)) { h.seen = true; face.Add(h); }
                var pts = face.SelectMany(h => h.c.Tessellate().Take(h.c.Tessellate().Count - 1)).ToList();
                var a = 0.0;
                for (int i = 0; i < pts.Count; i++) { var p = pts[i]; var q = pts[(i + 1) % pts.Count]; a += p.x * q.y - q.x * p.y; }
                a /= 2;
                if (a > 1e-9 && a < area && Inside(pts, at)) { best = face.Select(h => h.c).ToList(); area = a; }
            }
            return best == null ? null : Tuple.Create(best, area);
        }

        // A line split at each end of another line that lies partway along it.
        static IEnumerable<Curve> Split(Curve c, List<XYZ> tips)
        {
            // A point on the line lies no farther from its two ends, together, than its length: others
            // are passed by before the slow projection.
            var ts = tips.Where(p => p.DistanceTo(c.GetEndPoint(0)) + p.DistanceTo(c.GetEndPoint(1)) < c.Length + 1e-4)
                .Select(c.Project).Where(r => r.d < 1e-4).Select(r => c.ComputeNormalizedParameter(r.p))
                .Where(t => t > 1e-6 && t < 1 - 1e-6).Concat(new[] { 0.0, 1.0 }).OrderBy(t => t).ToList();
            for (int i = 1; i < ts.Count; i++)
            {
                XYZ a = c.Evaluate(ts[i - 1], true), b = c.Evaluate(ts[i], true);
                if (a.DistanceTo(b) < 1e-4) continue;
                yield return c is Arc ? (Curve)Arc.Create(a, b, c.Evaluate((ts[i - 1] + ts[i]) / 2, true)) : Line.CreateBound(a, b);
            }
        }

        static Half Edge(int a, int b, Curve c)
        {
            var t = c.Tessellate();
            return new Half { from = a, to = b, c = c, angle = Math.Atan2(t[1].y - t[0].y, t[1].x - t[0].x) };
        }

        static Curve Reversed(Curve c)
        {
            return c is Arc ? (Curve)Arc.Create(c.GetEndPoint(1), c.GetEndPoint(0), c.Evaluate(0.5, true)) : Line.CreateBound(c.GetEndPoint(1), c.GetEndPoint(0));
        }

        // The line leaving h's end that comes first turning clockwise from the way back.
        static Half Next(List<Half> half, Half h)
        {
            Half next = null; double turn = double.MaxValue;
            foreach (var x in half.Where(x => x.from == h.to && x != h.back))
            {
                var d = h.back.angle - x.angle;
                while (d <= 0) d += 2 * Math.PI;
                while (d > 2 * Math.PI) d -= 2 * Math.PI;
                if (d < turn) { turn = d; next = x; }
            }
            return next ?? h.back;
        }

        static bool Inside(List<XYZ> poly, XYZ p)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].y > p.y) != (poly[j].y > p.y) && p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x) inside = !inside;
            return inside;
        }
    }
}

namespace Autodesk.Revit.Creation
{
    public partial class Document
    {
        public Room NewRoom(Level level, UV point)
        {
            var n = doc.All<Room>().Count() + 1;
            return doc.Add(new Room { levelId = level.id, number = n.ToString(), loc = new LocationPoint { point = new XYZ(point.u, point.v, level.elevation) } }, BuiltInCategory.OST_Rooms);
        }
        public ModelCurveArray NewRoomBoundaryLines(SketchPlane sp, CurveArray curves, View view)
        {
            var made = new ModelCurveArray();
            foreach (Curve c in curves) made.Append(doc.Add(new ModelCurve { curve = c, levelId = sp.levelId }, BuiltInCategory.OST_RoomSeparationLines));
            return made;
        }
        public Area NewArea(ViewPlan plan, UV point)
        {
            var l = plan.GenLevel;
            return doc.Add(new Area { levelId = l.id, ownerViewId = plan.id, loc = new LocationPoint { point = new XYZ(point.u, point.v, l.elevation) } }, BuiltInCategory.OST_Areas);
        }
        public ModelCurve NewAreaBoundaryLine(SketchPlane sp, Curve c, ViewPlan plan)
        {
            return doc.Add(new ModelCurve { curve = c, levelId = plan.GenLevel?.id ?? sp.levelId, ownerViewId = plan.id }, BuiltInCategory.OST_AreaSchemeLines);
        }
    }
}
