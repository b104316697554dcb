// Stand-in for Revit's API (not Revit): parts. The parts made from an element are its layers; a
// division cuts its parts along the planes through its lines (across its sketch plane) and through
// its levels and grids, a gap apart; a merge joins parts into one. A part keeps its sources, its
// maker and the side of each cut it lies on, and its shape is worked out from those.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Part : Element
    {
        internal List<long> sources = new List<long>();
        internal long maker = -1;
        internal List<Solid> solids = new List<Solid>();   // a part of an element: its layer
        internal List<int> side = new List<int>();          // a part of a division: its side of each cut
        internal const BuiltInParameter ByOriginal = (BuiltInParameter)(-1001128), MaterialOf = (BuiltInParameter)(-1001127);

        public PartMaker PartMaker { get { return doc.Get(maker) as PartMaker; } }
        public ICollection<LinkElementId> GetSourceElementIds()
        {
            return sources.Select(s => new LinkElementId(new ElementId(s))).ToList();
        }
        internal bool HasParts { get { return PartUtils.HasAssociatedParts(doc, Id); } }
        internal List<Solid> Solids()
        {
            var m = PartMaker;
            if (m != null && m.merged) return sources.Select(doc.Get).OfType<Part>().SelectMany(p => p.Solids()).ToList();
            if (m?.divide == null) return solids;
            return PartUtils.Cut((doc.Get(sources[0]) as Part)?.Solids() ?? new List<Solid>(), m.divide.Cuts(doc), side, m.divide.DivisionGap);
        }
        // A part that is divided, merged or excluded shows nothing of its own.
        internal override IEnumerable<GeometryObject> Shape()
        {
            if (Excluded || HasParts) return null;
            var mat = E(MaterialOf).v;
            return Solids().Select(s => { var c = s.Transformed(Transform.Identity); foreach (var f in c.faces) f.material = mat; return (GeometryObject)c; }).ToList();
        }
        internal override IEnumerable<XYZ> Outline() { return Solids().SelectMany(s => s.Points()); }
        internal override bool Depends(long other) { return other == maker || sources.Contains(other); }
    }

    public partial class PartMaker : Element
    {
        internal List<long> sources = new List<long>();
        internal bool merged;
        internal PartMakerMethodToDivideVolumes divide;
        internal override bool Depends(long other) { return sources.Contains(other); }
    }

    public partial class PartMakerMethodToDivideVolumes
    {
        internal List<Curve> curves = new List<Curve>();
        internal Plane plane;
        internal Dictionary<long, double> refs = new Dictionary<long, double>();
        public Plane GetPlaneOfSketch() { return plane; }
        public IDictionary<ElementId, double> GetSplitRefsOffsets() { return refs.ToDictionary(r => new ElementId(r.Key), r => r.Value); }
        public void SetOffsetForIntersectingReference(ElementId id, double offset)
        {
            if (!refs.ContainsKey(id.v)) throw new ArgumentException("The reference does not divide these parts.");
            refs[id.v] = offset;
        }
        public void GetSketchCurves(ref IList<Curve> curves) { curves = this.curves.ToList(); }
        // Each cut as a point and the normal of its plane: a line across the sketch plane, a level's
        // plane, a grid's upright plane, each moved by its offset. Arcs cut nothing here.
        internal List<Tuple<XYZ, XYZ>> Cuts(Document doc)
        {
            var r = curves.OfType<Line>().Select(l => Tuple.Create(l.GetEndPoint(0), l.Direction.CrossProduct(plane.Normal).Normalize())).ToList();
            foreach (var kv in refs)
            {
                var e = doc.Get(kv.Key);
                var c = e is Level lv ? Tuple.Create(new XYZ(0, 0, lv.elevation), XYZ.BasisZ)
                    : e is Grid g && g.curve is Line gl ? Tuple.Create(gl.GetEndPoint(0), gl.Direction.CrossProduct(XYZ.BasisZ).Normalize()) : null;
                if (c != null) r.Add(Tuple.Create(c.Item1 + c.Item2 * kv.Value, c.Item2));
            }
            return r;
        }
    }

    public static partial class PartUtils
    {
        public static bool AreElementsValidForCreateParts(Document doc, ICollection<ElementId> ids)
        {
            return ids.Count > 0 && ids.All(i => Layers(doc.Get(i.v)) != null && !HasAssociatedParts(doc, i));
        }
        // One part per layer of each element.
        public static void CreateParts(Document doc, ICollection<ElementId> ids)
        {
            if (!AreElementsValidForCreateParts(doc, ids)) throw new ArgumentException("Parts cannot be made from these elements.");
            foreach (var i in ids)
            {
                var e = doc.Get(i.v);
                var mk = doc.Add(new PartMaker { sources = { e.id } });
                foreach (var l in Layers(e))
                {
                    var p = doc.Add(new Part { sources = { e.id }, maker = mk.id, levelId = e.levelId, solids = { l.Item1 } }, BuiltInCategory.OST_Parts);
                    p.Put(Part.ByOriginal, 1); p.Put(Part.MaterialOf, new ElementId(l.Item2));
                }
            }
        }
        // The parts of each part, one for each side of the cuts that holds some of it.
        public static PartMaker DivideParts(Document doc, ICollection<ElementId> ids, ICollection<ElementId> intersectingRefs, IList<Curve> curves, ElementId sketchPlaneId)
        {
            var parts = ids.Select(i => doc.Get(i.v) as Part).ToList();
            if (parts.Count == 0 || parts.Any(p => p == null || p.HasParts)) throw new ArgumentException("Only parts not divided yet can be divided.");
            if (!(doc.Get(sketchPlaneId.v) is SketchPlane sp)) throw new ArgumentException("The sketch plane does not exist.");
            var m = doc.Add(new PartMaker { sources = parts.Select(p => p.id).ToList(),
                divide = new PartMakerMethodToDivideVolumes { curves = curves.ToList(), plane = sp.plane, refs = intersectingRefs.ToDictionary(r => r.v, r => 0.0) } });
            var cuts = m.divide.Cuts(doc);
            foreach (var p in parts)
                for (int k = 0; k < 1 << cuts.Count; k++)
                {
                    var side = Enumerable.Range(0, cuts.Count).Select(b => (k >> b & 1) == 1 ? 1 : -1).ToList();
                    if (Cut(p.Solids(), cuts, side, 0).Count == 0) continue;
                    var c = doc.Add(new Part { sources = { p.id }, maker = m.id, side = side, levelId = p.levelId }, BuiltInCategory.OST_Parts);
                    c.Put(Part.ByOriginal, p.I(Part.ByOriginal)); c.Put(Part.MaterialOf, p.E(Part.MaterialOf));
                }
            return m;
        }
        public static bool ArePartsValidForMerge(Document doc, ICollection<ElementId> ids)
        {
            var ps = ids.Select(i => doc.Get(i.v) as Part).ToList();
            return ps.Count >= 2 && ps.All(p => p != null && !p.HasParts);
        }
        public static PartMaker CreateMergedPart(Document doc, ICollection<ElementId> ids)
        {
            if (!ArePartsValidForMerge(doc, ids)) throw new ArgumentException("These parts cannot be merged.");
            var first = (Part)doc.Get(ids.First().v);
            var m = doc.Add(new PartMaker { sources = ids.Select(i => i.v).ToList(), merged = true });
            var p = doc.Add(new Part { sources = m.sources.ToList(), maker = m.id, levelId = first.levelId }, BuiltInCategory.OST_Parts);
            p.Put(Part.ByOriginal, first.I(Part.ByOriginal)); p.Put(Part.MaterialOf, first.E(Part.MaterialOf));
            return m;
        }
        // The parts made from the element, or from those too; with or without the ones that have parts.
        public static ICollection<ElementId> GetAssociatedParts(Document doc, ElementId id, bool includePartsWithAssociatedParts, bool includeAllChildren)
        {
            var r = new List<Part>(); var at = new List<long> { id.v };
            while (at.Count > 0)
            {
                var kids = doc.All<Part>().Where(p => p.sources.Any(at.Contains) && !r.Contains(p)).ToList();
                r.AddRange(kids);
                at = includeAllChildren ? kids.Select(p => p.id).ToList() : new List<long>();
            }
            return r.Where(p => includePartsWithAssociatedParts || !p.HasParts).Select(p => p.Id).ToList();
        }
        public static bool HasAssociatedParts(Document doc, ElementId id) { return doc.All<Part>().Any(p => p.sources.Contains(id.v)); }
        public static int GetChainLengthToOriginal(Part p) { return 1 + p.sources.Select(p.doc.Get).OfType<Part>().Select(GetChainLengthToOriginal).DefaultIfEmpty(0).Max(); }
        public static PartMakerMethodToDivideVolumes GetPartMakerMethodToDivideVolumeFW(PartMaker m) { return m?.divide; }
        public static IList<Curve> GetSplittingCurves(Document doc, ElementId id, ref Plane plane)
        {
            var d = (doc.Get(id.v) as Part)?.PartMaker?.divide;
            if (d == null) return new List<Curve>();
            plane = d.plane;
            return d.curves.ToList();
        }
        public static bool IsMergedPart(Part p) { return p.PartMaker?.merged == true; }
        /// <summary>
        /// This stub always answers false, so no part here counts as coming from a linked model.
        /// Revit answers true for a part made from an element in a linked model. In line with that,
        /// GetSourceElementIds here gives only ids of elements in the same document.
        /// </summary>
        public static bool IsPartDerivedFromLink(Part p) { return false; }

        // One prism per layer of the element's type: across a wall from its left face, down a floor
        // from its top, up a ceiling or a roof from its base. Null for what has no layers.
        static List<Tuple<Solid, long>> Layers(Element e)
        {
            var layers = (e?.doc.Get(e.typeId) as HostObjAttributes)?.cs?.layers;
            if (layers == null || layers.Count == 0 || !(e is Wall || e is Floor || e is Ceiling || e is RoofBase)) return null;
            var r = new List<Tuple<Solid, long>>();
            double at = 0;
            if (e is Wall w)
            {
                var pts = w.Curve?.Tessellate(); if (pts == null) return null;
                XYZ N(int i) { var d = (pts[Math.Min(i + 1, pts.Count - 1)] - pts[Math.Max(i - 1, 0)]).Normalize(); return new XYZ(-d.y, d.x, 0); }
                foreach (var l in layers)
                {
                    double o1 = w.Width / 2 - at, o2 = o1 - l.width; at += l.width;
                    var ring = pts.Select((p, i) => p + N(i) * o1).Concat(pts.Select((p, i) => p + N(i) * o2).Reverse()).ToList();
                    r.Add(Tuple.Create(Prism(ring, w.Bottom, w.Top), l.material));
                }
                return r;
            }
            var loop = e is FootPrintRoof fr ? fr.edges.Select(e.doc.Get).OfType<ModelCurve>().Select(m => m.curve)
                : (e.doc.Get(((HostObject)e).sketch) as Sketch)?.profile.items.FirstOrDefault()?.items;
            if (loop == null) return null;
            var ring2 = loop.SelectMany(c => c.Tessellate().Skip(1)).ToList();
            double z = (e.Lvl?.elevation ?? 0) + (e is Floor ? e.D(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)
                : e is Ceiling ? e.D(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM) : e.D(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM));
            int dir = e is Floor ? -1 : 1;
            foreach (var l in layers)
            {
                double z1 = z + dir * at, z2 = z + dir * (at + l.width); at += l.width;
                r.Add(Tuple.Create(Prism(ring2, Math.Min(z1, z2), Math.Max(z1, z2)), l.material));
            }
            return r;
        }
        static Solid Prism(List<XYZ> ring, double z0, double z1)
        {
            double a = 0;
            for (int i = 0; i < ring.Count; i++) a += ring[i].x * ring[(i + 1) % ring.Count].y - ring[(i + 1) % ring.Count].x * ring[i].y;
            if (a < 0) ring = Enumerable.Reverse(ring).ToList();
            XYZ At(XYZ p, double z) { return new XYZ(p.x, p.y, z); }
            var s = new Solid();
            s.faces.Add(new PlanarFace { pts = ring.Select(p => At(p, z1)).ToList() });
            s.faces.Add(new PlanarFace { pts = Enumerable.Reverse(ring).Select(p => At(p, z0)).ToList() });
            for (int i = 0; i < ring.Count; i++)
            {
                XYZ p = ring[i], q = ring[(i + 1) % ring.Count];
                s.faces.Add(new PlanarFace { pts = new List<XYZ> { At(p, z0), At(q, z0), At(q, z1), At(p, z1) } });
            }
            return s;
        }
        // The solids cut down to one side of each cut, the gap split between both sides.
        internal static List<Solid> Cut(List<Solid> src, List<Tuple<XYZ, XYZ>> cuts, List<int> side, double gap)
        {
            for (int i = 0; i < cuts.Count && i < side.Count; i++)
            {
                var n = cuts[i].Item2 * side[i]; var o = cuts[i].Item1 + n * (gap / 2);
                src = src.Select(s => Keep(s, o, n)).Where(s => s != null).ToList();
            }
            return src;
        }
        // The piece of a convex solid on the side of the plane its normal points to, or null.
        static Solid Keep(Solid s, XYZ o, XYZ n)
        {
            const double eps = 1e-9;
            double D(XYZ p) { return (p - o).DotProduct(n); }
            var all = s.Points().ToList();
            if (all.All(p => D(p) > -eps)) return s;
            if (all.All(p => D(p) < eps)) return null;
            var r = new Solid(); var cap = new List<XYZ>();
            foreach (var f in s.faces.OfType<PlanarFace>())
            {
                var kept = new List<XYZ>();
                for (int i = 0; i < f.pts.Count; i++)
                {
                    XYZ a = f.pts[i], b = f.pts[(i + 1) % f.pts.Count]; double da = D(a), db = D(b);
                    if (da >= -eps) kept.Add(a);
                    if (Math.Abs(da) <= eps) cap.Add(a);
                    if (da < -eps && db > eps || da > eps && db < -eps) { var c = a + (b - a) * (da / (da - db)); kept.Add(c); cap.Add(c); }
                }
                if (kept.Count >= 3) r.faces.Add(new PlanarFace { pts = kept, material = f.material });
            }
            // The cut face, its points in turn about its outward normal -n.
            cap = cap.Where((p, i) => cap.Take(i).All(q => q.DistanceTo(p) > 1e-7)).ToList();
            var ctr = cap.Aggregate(XYZ.Zero, (x, y) => x + y) / cap.Count;
            var u = (cap[0] - ctr).Normalize(); var v = (-n).CrossProduct(u);
            r.faces.Add(new PlanarFace { pts = cap.OrderBy(p => Math.Atan2((p - ctr).DotProduct(v), (p - ctr).DotProduct(u))).ToList() });
            return r;
        }
    }
}
