// Stand-in for Revit's API (not Revit): wall sweeps and reveals, and profile families. A sweep keeps
// its info and its wall; its box is its profile's curves carried along the wall (or up it, when
// vertical). A profile family's document keeps its types (FamilyManager) and its curves.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    // The class of wall sweep and reveal types.
    internal partial class SweepType : ElementType { }

    public partial class WallSweepInfo
    {
        public WallSweepInfo(WallSweepType t, bool vertical)
        {
            WallSweepType = t; IsVertical = vertical;
            ProfileId = ElementId.InvalidElementId; MaterialId = ElementId.InvalidElementId;
        }
        internal WallSweepInfo Copy() { return (WallSweepInfo)MemberwiseClone(); }
    }

    public partial class WallSweep : Element
    {
        // The sweep's distance (from the wall's base, or its top) is its parameter -1012802.
        internal const BuiltInParameter Distance = (BuiltInParameter)(-1012802);
        internal WallSweepInfo info;
        public IList<ElementId> GetHostIds() { return new List<ElementId> { new ElementId(hostId) }; }
        public WallSweepInfo GetWallSweepInfo() { var i = info.Copy(); i.Distance = D(Distance); return i; }
        public static WallSweep Create(Wall wall, ElementId typeId, WallSweepInfo info)
        {
            var t = wall.doc.Get(typeId.v) as ElementType;
            if (t == null) throw new ArgumentException("The type is not a wall sweep type.");
            var s = wall.doc.Add(new WallSweep { hostId = wall.id, levelId = wall.levelId, typeId = t.id, info = info.Copy() }, t.cat);
            s.Put(Distance, info.Distance);
            return s;
        }
        // Each point of the profile (x out from the wall's face on its side, y up) at the ends of
        // the wall's pieces; a vertical sweep stands at its distance along the wall (y along it).
        internal override IEnumerable<XYZ> Outline()
        {
            var w = doc.Get(hostId) as Wall; var c = w?.Curve;
            var prof = (doc.Get(info.ProfileId.v) as FamilySymbol)?.ProfilePoints().ToList();
            if (c == null || prof == null) return Enumerable.Empty<XYZ>();
            double d = D(Distance), face = w.Width / 2 + info.WallOffset;
            bool far = (int)info.DistanceMeasuredFrom == 1;
            double side = (w.flipped ? -1 : 1) * ((int)info.WallSide == 1 ? -1 : 1);
            var at = info.IsVertical ? new[] { far ? 1 - d / c.Length : d / c.Length } : Enumerable.Range(0, c is Line ? 2 : 25).Select(i => c is Line ? i : i / 24.0).ToArray();
            var pts = new List<XYZ>();
            foreach (var t in at)
            {
                var q = c.Evaluate(t, true); var dir = c.ComputeDerivatives(t, true).BasisX.Normalize();
                var n = new XYZ(-dir.y, dir.x, 0) * side;
                foreach (var p in prof)
                {
                    var x = face + (info.IsProfileFlipped ? -p.x : p.x);
                    if (info.IsVertical) foreach (var z in new[] { w.Bottom, w.Top }) pts.Add(new XYZ(q.x, q.y, z) + n * x + dir * p.y);
                    else pts.Add(new XYZ(q.x, q.y, (far ? w.Top - d : w.Bottom + d) + p.y) + n * x);
                }
            }
            return pts;
        }
    }

    public partial class FamilySymbol
    {
        // The points of its family's curves, in the family's plane.
        internal IEnumerable<XYZ> ProfilePoints() { return Family?.def?.All<CurveElement>().SelectMany(c => c.curve.Tessellate()) ?? Enumerable.Empty<XYZ>(); }
    }

    public partial class Family
    {
        // A family loaded from a family document can be edited; a system family cannot.
        public bool IsEditable { get { return def != null; } }
    }

    public partial class Document
    {
        // The family's document, opened as a copy.
        public Document EditFamily(Family f)
        {
            if (f?.def == null) throw new ArgumentException("The family cannot be edited.");
            var d = Store.Copy(f.def);
            return app != null ? app.Opened(d) : d;
        }
    }
}
