// Stand-in for Revit's API (not Revit): slab edges on floor edges. A floor's shape is its sketch's
// loops from its top down its type's thickness, and each edge of its faces has a reference of its
// own; a slab edge keeps the references and curves of the edges it runs along, and its box is its
// profile (x out from the floor, y up) at the ends of those edges.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Floor
    {
        internal override IEnumerable<GeometryObject> Shape()
        {
            var sk = doc.Get(sketch) as Sketch; if (sk == null) return null;
            var z = Top;
            var b = z - (FloorType?.cs?.GetWidth() ?? 0);
            var s = new Solid();
            void F(List<XYZ> pts) { s.faces.Add(new EdgedFace { pts = pts, reference = Reference.Face(this, s.faces.Count) }); }
            foreach (var loop in sk.profile.items)
            {
                var pts = loop.items.SelectMany(c => c.Tessellate().Take(c.Tessellate().Count - 1)).ToList();
                F(pts.Select(p => new XYZ(p.x, p.y, z)).ToList());
                F(pts.Select(p => new XYZ(p.x, p.y, b)).Reverse().ToList());
                for (int i = 0; i < pts.Count; i++)
                {
                    XYZ p = pts[i], q = pts[(i + 1) % pts.Count];
                    F(new List<XYZ> { new XYZ(p.x, p.y, b), new XYZ(q.x, q.y, b), new XYZ(q.x, q.y, z), new XYZ(p.x, p.y, z) });
                }
            }
            return new GeometryObject[] { s };
        }
    }

    // A face whose edges have references of their own.
    internal class EdgedFace : PlanarFace
    {
        internal override List<Edge> Loop()
        {
            return pts.Select((p, i) => new Edge { a = p, b = pts[(i + 1) % pts.Count],
                reference = new Reference { elem = reference.elem, kind = ElementReferenceType.REFERENCE_TYPE_LINEAR, stable = reference.stable.Replace("SURFACE", i + ":LINEAR") } }).ToList();
        }
    }

    public partial class SlabEdge : HostObject
    {
        // The edges' references (their stable part on the floor) and curves.
        internal List<string> refs = new List<string>();
        internal List<Curve> edges = new List<Curve>();
        internal bool hflip, vflip;
        public bool HorizontalFlipped { get { return hflip; } }
        public bool VerticalFlipped { get { return vflip; } }
        public void HorizontalFlip() { hflip = !hflip; }
        public void VerticalFlip() { vflip = !vflip; }
        public double GetEndPointParameter(Reference r, int end)
        {
            if (r.elem != hostId || !refs.Contains(r.stable)) throw new ArgumentException("The reference is not an edge of this slab edge.");
            return end;
        }
        internal override IEnumerable<XYZ> Outline()
        {
            var prof = (doc.Get(doc.Get(typeId)?.E(BuiltInParameter.PROFILE_PARAM).v ?? -1) as FamilySymbol)?.ProfilePoints().ToList();
            var floor = doc.Get(hostId) as Floor;
            if (prof == null || floor == null) return Enumerable.Empty<XYZ>();
            var all = floor.SketchPoints().ToList();
            var mid = new XYZ(all.Average(p => p.x), all.Average(p => p.y), 0);
            var pts = new List<XYZ>();
            foreach (var c in edges)
            {
                XYZ a = c.GetEndPoint(0), b = c.GetEndPoint(1);
                var d = (b - a).Normalize(); var n = new XYZ(d.y, -d.x, 0);
                if (n.DotProduct((a + b) / 2 - mid) < 0) n = -n;
                foreach (var q in new[] { a, b })
                    foreach (var p in prof)
                        pts.Add(q + n * (HorizontalOffset + (hflip ? -p.x : p.x)) + XYZ.BasisZ * (VerticalOffset + (vflip ? -p.y : p.y)));
            }
            return pts;
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        // A slab edge along floor edges, given by their references.
        public SlabEdge NewSlabEdge(SlabEdgeType type, ReferenceArray refs)
        {
            var host = doc.Get(refs[0].elem);
            var all = (host?.Shape() ?? Enumerable.Empty<GeometryObject>()).OfType<Solid>().SelectMany(s => s.Edges.Cast<Edge>()).ToList();
            var edges = refs.items.Select(r => all.FirstOrDefault(e => e.reference?.elem == r.elem && e.reference.stable == r.stable)).ToList();
            if (edges.Count == 0 || edges.Any(e => e == null)) throw new ArgumentException("A reference is not an edge of a floor.");
            return doc.Add(new SlabEdge { typeId = type.id, hostId = host.id, levelId = host.levelId, refs = refs.items.Select(r => r.stable).ToList(), edges = edges.Select(e => e.AsCurve()).ToList() }, BuiltInCategory.OST_EdgeSlab);
        }
    }
}
