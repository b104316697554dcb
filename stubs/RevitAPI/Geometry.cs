// Stand-in for Revit's API (not Revit): points, curves, transforms and the plain geometry that the
// stand-in gives back from what an element keeps (faces it was given, a box from a curve or a point).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        internal double x, y, z;
        public XYZ() { }
        public XYZ(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public double X { get { return x; } }
        public double Y { get { return y; } }
        public double Z { get { return z; } }
        public static XYZ Zero { get { return new XYZ(0, 0, 0); } }
        public static XYZ BasisX { get { return new XYZ(1, 0, 0); } }
        public static XYZ BasisY { get { return new XYZ(0, 1, 0); } }
        public static XYZ BasisZ { get { return new XYZ(0, 0, 1); } }
        public double DistanceTo(XYZ o) { return (this - o).GetLength(); }
        public double DotProduct(XYZ o) { return x * o.x + y * o.y + z * o.z; }
        public XYZ CrossProduct(XYZ o) { return new XYZ(y * o.z - z * o.y, z * o.x - x * o.z, x * o.y - y * o.x); }
        public XYZ Normalize() { var l = GetLength(); return l < 1e-12 ? Zero : this / l; }
        public double GetLength() { return Math.Sqrt(DotProduct(this)); }
        public static XYZ operator +(XYZ a, XYZ b) { return new XYZ(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static XYZ operator -(XYZ a, XYZ b) { return new XYZ(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static XYZ operator -(XYZ a) { return new XYZ(-a.x, -a.y, -a.z); }
        public static XYZ operator *(XYZ a, double d) { return new XYZ(a.x * d, a.y * d, a.z * d); }
        public static XYZ operator *(double d, XYZ a) { return a * d; }
        public static XYZ operator /(XYZ a, double d) { return new XYZ(a.x / d, a.y / d, a.z / d); }
        public override string ToString() { return string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.######}, {1:0.######}, {2:0.######})", x, y, z); }
    }

    public partial class UV
    {
        internal double u, v;
        public UV(double u, double v) { this.u = u; this.v = v; }
        public double U { get { return u; } }
        public double V { get { return v; } }
    }

    public class Transform
    {
        internal XYZ o = XYZ.Zero, bx = XYZ.BasisX, by = XYZ.BasisY, bz = XYZ.BasisZ;
        public static Transform Identity { get { return new Transform(); } }
        public static Transform CreateTranslation(XYZ v) { return new Transform { o = v }; }
        /// <summary>
        /// Internal here, so outside code cannot call it, while Transform.CreateRotationAtPoint is
        /// public in Revit.
        /// </summary>
        internal static Transform CreateRotationAtPoint(XYZ axis, double a, XYZ p)
        {
            var t = new Transform();
            t.bx = Rot(XYZ.BasisX, axis, a); t.by = Rot(XYZ.BasisY, axis, a); t.bz = Rot(XYZ.BasisZ, axis, a);
            t.o = p - t.OfVector(p);
            return t;
        }
        static XYZ Rot(XYZ v, XYZ k, double a)
        {
            k = k.Normalize();
            return v * Math.Cos(a) + k.CrossProduct(v) * Math.Sin(a) + k * (k.DotProduct(v) * (1 - Math.Cos(a)));
        }
        public XYZ Origin { get { return o; } set { o = value; } }
        public XYZ BasisX { get { return bx; } set { bx = value; } }
        public XYZ BasisY { get { return by; } set { by = value; } }
        public XYZ BasisZ { get { return bz; } set { bz = value; } }
        public XYZ OfPoint(XYZ p) { return o + OfVector(p); }
        public XYZ OfVector(XYZ v) { return bx * v.x + by * v.y + bz * v.z; }
        public Transform Multiply(Transform t)
        {
            return new Transform { o = OfPoint(t.o), bx = OfVector(t.bx), by = OfVector(t.by), bz = OfVector(t.bz) };
        }
        /// <summary>
        /// No invertibility check is made here: a singular basis gives det 0, and the division
        /// yields infinite or NaN entries, where Revit throws.
        /// </summary>
        public Transform Inverse
        {
            get
            {
                // The rows of the inverse of the 3x3 part, by cofactors.
                var c0 = by.CrossProduct(bz); var c1 = bz.CrossProduct(bx); var c2 = bx.CrossProduct(by);
                var det = bx.DotProduct(c0);
                var t = new Transform
                {
                    bx = new XYZ(c0.x, c1.x, c2.x) / det,
                    by = new XYZ(c0.y, c1.y, c2.y) / det,
                    bz = new XYZ(c0.z, c1.z, c2.z) / det,
                };
                t.o = -t.OfVector(o);
                return t;
            }
        }
    }

    public partial class BoundingBoxXYZ
    {
        internal XYZ min, max; internal Transform tf = Transform.Identity;
        public BoundingBoxXYZ() { }
        public XYZ Min { get { return min; } set { min = value; } }
        public XYZ Max { get { return max; } set { max = value; } }
        public Transform Transform { get { return tf; } set { tf = value; } }
        internal static BoundingBoxXYZ Of(IEnumerable<XYZ> pts)
        {
            var l = pts.ToList();
            if (l.Count == 0) return null;
            return new BoundingBoxXYZ
            {
                min = new XYZ(l.Min(p => p.x), l.Min(p => p.y), l.Min(p => p.z)),
                max = new XYZ(l.Max(p => p.x), l.Max(p => p.y), l.Max(p => p.z)),
            };
        }
    }

    public partial class GeometryObject { }

    public partial class IntersectionResult
    {
        internal double p, d; internal XYZ pt;
        public double Parameter { get { return p; } }
        public double Distance { get { return d; } }
    }

    public abstract partial class Curve : GeometryObject
    {
        internal bool bound = true;
        internal double p0, p1;
        internal Reference reference;
        internal abstract XYZ At(double raw);
        internal abstract XYZ Tangent(double raw);
        internal abstract Curve With(Func<XYZ, XYZ> map);
        public Reference Reference { get { return reference; } }
        public bool IsBound { get { return bound; } }
        public virtual double Length { get { return At(p0).DistanceTo(At(p1)); } }
        /// <summary>
        /// Any index other than 0 gives the second end here, and an unbound curve still yields
        /// points, while Revit throws for an index other than 0 or 1 and for unbound curves.
        /// </summary>
        public XYZ GetEndPoint(int i) { return At(i == 0 ? p0 : p1); }
        public Reference GetEndPointReference(int index) { return reference == null ? null : new Reference { elem = reference.elem, kind = ElementReferenceType.REFERENCE_TYPE_NONE, stable = reference.stable + ":end" + index }; }
        public XYZ Evaluate(double p, bool normalized) { return At(normalized ? p0 + p * (p1 - p0) : p); }
        public double ComputeNormalizedParameter(double raw) { return (raw - p0) / (p1 - p0); }
        /// <summary>
        /// BasisY and BasisZ stay zero here, while Revit fills BasisY with the second derivative;
        /// for an arc this stub's BasisX is also the raw-parameter tangent.
        /// </summary>
        public Transform ComputeDerivatives(double p, bool normalized)
        {
            var raw = normalized ? p0 + p * (p1 - p0) : p;
            var t = Tangent(raw);
            return new Transform { o = At(raw), bx = t, by = XYZ.Zero, bz = XYZ.Zero };
        }
        public Curve CreateTransformed(Transform t) { return With(t.OfPoint); }
        public Curve Clone() { return With(p => p); }
        public void MakeBound(double a, double b) { p0 = a; p1 = b; bound = true; }
        /// <summary>
        /// The result is approximate: the best of 201 samples refined by 80 golden-section steps.
        /// An unbound curve is searched only 1e4 beyond its parameter range, where Revit projects
        /// exactly over the whole curve.
        /// </summary>
        public IntersectionResult Project(XYZ p)
        {
            // A fine search along the curve, then a golden-section refinement.
            double best = p0, bd = double.MaxValue;
            double lo = bound ? p0 : p0 - 1e4, hi = bound ? p1 : p1 + 1e4;
            for (int i = 0; i <= 200; i++) { var t = lo + (hi - lo) * i / 200; var d = At(t).DistanceTo(p); if (d < bd) { bd = d; best = t; } }
            double a = Math.Max(lo, best - (hi - lo) / 200), b = Math.Min(hi, best + (hi - lo) / 200);
            for (int i = 0; i < 80; i++)
            {
                double m1 = a + (b - a) * 0.382, m2 = a + (b - a) * 0.618;
                if (At(m1).DistanceTo(p) < At(m2).DistanceTo(p)) b = m2; else a = m1;
            }
            var r = (a + b) / 2;
            return new IntersectionResult { p = r, pt = At(r), d = At(r).DistanceTo(p) };
        }
        /// <summary>
        /// A line always gives its two ends and any other curve 25 points over 24 equal steps,
        /// while Revit spaces points by its tolerance.
        /// </summary>
        public IList<XYZ> Tessellate()
        {
            int n = this is Line ? 1 : 24;
            return Enumerable.Range(0, n + 1).Select(i => At(p0 + (p1 - p0) * i / n)).ToList();
        }
    }

    public partial class Line : Curve
    {
        internal XYZ origin, dir;
        public XYZ Direction { get { return dir; } }
        public XYZ Origin { get { return origin; } }
        internal override XYZ At(double raw) { return origin + dir * raw; }
        internal override XYZ Tangent(double raw) { return dir; }
        internal override Curve With(Func<XYZ, XYZ> map)
        {
            var a = map(At(p0)); var b = map(At(p1));
            return new Line { origin = a, dir = (b - a).Normalize(), p0 = 0, p1 = a.DistanceTo(b), bound = bound, reference = reference };
        }
        /// <summary>
        /// Only lengths under 1e-6 are rejected here, so segments shorter than Revit's short-curve
        /// tolerance, which Revit rejects, are accepted.
        /// </summary>
        public static Line CreateBound(XYZ a, XYZ b)
        {
            if (a.DistanceTo(b) < 1e-6) throw new ArgumentException("Curve length is too small for Revit's tolerance.");
            return new Line { origin = a, dir = (b - a).Normalize(), p0 = 0, p1 = a.DistanceTo(b) };
        }
        /// <summary>
        /// Internal here, while Line.CreateUnbound is public in Revit.
        /// </summary>
        internal static Line CreateUnbound(XYZ origin, XYZ dir) { return new Line { origin = origin, dir = dir.Normalize(), bound = false, p0 = 0, p1 = 1 }; }
    }

    public partial class Arc : Curve
    {
        internal XYZ center, xAxis, yAxis; internal double radius;
        public XYZ Center { get { return center; } }
        public double Radius { get { return radius; } }
        public XYZ Normal { get { return xAxis.CrossProduct(yAxis); } }
        public override double Length { get { return radius * Math.Abs(p1 - p0); } }
        internal override XYZ At(double a) { return center + xAxis * (radius * Math.Cos(a)) + yAxis * (radius * Math.Sin(a)); }
        internal override XYZ Tangent(double a) { return (yAxis * Math.Cos(a) - xAxis * Math.Sin(a)) * radius; }
        internal override Curve With(Func<XYZ, XYZ> map)
        {
            return Create(map(At(p0)), map(At(p1)), map(At((p0 + p1) / 2)));
        }
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            // The circle through three points: centre in their plane.
            var a = end0; var b = pointOnArc; var c = end1;
            var ab = b - a; var ac = c - a; var n = ab.CrossProduct(ac);
            if (n.GetLength() < 1e-9) throw new ArgumentException("The points are collinear.");
            var ctr = a + (n.CrossProduct(ab) * ac.DotProduct(ac) + ac.CrossProduct(n) * ab.DotProduct(ab)) / (2 * n.DotProduct(n));
            var x = (a - ctr).Normalize(); var nz = n.Normalize(); var y = nz.CrossProduct(x);
            double Ang(XYZ p) { var v = p - ctr; var t = Math.Atan2(v.DotProduct(y), v.DotProduct(x)); return t < 0 ? t + 2 * Math.PI : t; }
            return new Arc { center = ctr, radius = (a - ctr).GetLength(), xAxis = x, yAxis = y, p0 = 0, p1 = Ang(c) };
        }
        /// <summary>
        /// The axes are only normalized here, with no check that they are orthogonal, that the
        /// radius is positive or that end exceeds start; Revit throws on each of these.
        /// </summary>
        public static Arc Create(XYZ center, double radius, double start, double end, XYZ xAxis, XYZ yAxis)
        {
            return new Arc { center = center, radius = radius, xAxis = xAxis.Normalize(), yAxis = yAxis.Normalize(), p0 = start, p1 = end };
        }
    }

    public partial class CurveLoop : IEnumerable<Curve>, IEnumerable
    {
        internal List<Curve> curves = new List<Curve>();
        public CurveLoop() { }
        /// <summary>
        /// Neither Create nor Append checks that each curve starts where the previous one ends,
        /// unlike Revit, which throws for curves that are not contiguous.
        /// </summary>
        public static CurveLoop Create(IList<Curve> curves) { return new CurveLoop { curves = curves.ToList() }; }
        public void Append(Curve c) { curves.Add(c); }
        internal int NumberOfCurves() { return curves.Count; }
        public bool IsOpen() { return curves.Count == 0 || curves[0].GetEndPoint(0).DistanceTo(curves[curves.Count - 1].GetEndPoint(1)) > 1e-6; }
        public IEnumerator<Curve> GetEnumerator() { return curves.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        internal IEnumerable<XYZ> Points() { return curves.SelectMany(c => c.Tessellate()); }
    }

    public partial class CurveArray : IEnumerable
    {
        internal List<Curve> items = new List<Curve>();
        public CurveArray() { }
        public int Size { get { return items.Count; } }
        public bool IsEmpty { get { return items.Count == 0; } }
        public void Append(Curve c) { items.Add(c); }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public partial class CurveArrArray : IEnumerable
    {
        internal List<CurveArray> items = new List<CurveArray>();
        public CurveArray this[int key] { get { return items[key]; } }
        public int Size { get { return items.Count; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public partial class Plane : GeometryObject
    {
        internal XYZ origin, xv, yv;
        public XYZ Origin { get { return origin; } }
        public XYZ XVec { get { return xv; } }
        public XYZ YVec { get { return yv; } }
        public XYZ Normal { get { return xv.CrossProduct(yv).Normalize(); } }
        /// <summary>
        /// The basis is only normalized here, with no check that the two vectors are orthogonal,
        /// which Revit requires.
        /// </summary>
        public static Plane CreateByOriginAndBasis(XYZ origin, XYZ basisX, XYZ basisY) { return new Plane { origin = origin, xv = basisX.Normalize(), yv = basisY.Normalize() }; }
    }

    public partial class GeometryElement : GeometryObject, IEnumerable<GeometryObject>, IEnumerable
    {
        internal List<GeometryObject> items = new List<GeometryObject>();
        public IEnumerator<GeometryObject> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        internal GeometryElement Transformed(Transform t)
        {
            return new GeometryElement { items = items.Select(g => g is Solid s ? s.Transformed(t) : g is GeometryInstance gi ? gi.Under(t) : g).ToList() };
        }
    }

    public partial class GeometryInstance : GeometryObject
    {
        internal Transform tf = Transform.Identity;
        internal GeometryElement symbol = new GeometryElement();
        public Transform Transform { get { return tf; } }
        public GeometryElement GetSymbolGeometry() { return symbol; }
        public GeometryElement GetInstanceGeometry() { return symbol.Transformed(tf); }
        internal GeometryInstance Under(Transform t) { return new GeometryInstance { tf = t.Multiply(tf), symbol = symbol }; }
    }

    public partial class Options
    {
        public Options() { }
        /// <summary>
        /// These getters are internal and Geometry.Of ignores its options, so detail level,
        /// references, view and hidden objects change nothing here, unlike Revit.
        /// </summary>
        public bool ComputeReferences { internal get; set; }
        public ViewDetailLevel DetailLevel { internal get; set; }
        public bool IncludeNonVisibleObjects { internal get; set; }
        public View View { get; set; }
    }

    // A solid kept as its planar faces; each face an outer loop of points.
    public partial class Solid : GeometryObject
    {
        internal List<Face> faces = new List<Face>();
        public double Volume
        {
            get
            {
                // Divergence theorem over the fan triangles of each face.
                double v = 0;
                foreach (var f in faces.OfType<PlanarFace>())
                    for (int i = 1; i + 1 < f.pts.Count; i++) v += f.pts[0].DotProduct(f.pts[i].CrossProduct(f.pts[i + 1])) / 6;
                return Math.Abs(v);
            }
        }
        public FaceArray Faces { get { return new FaceArray { items = faces.ToList() }; } }
        /// <summary>
        /// Edges are listed face by face, so an edge shared by two faces appears twice, while Revit
        /// lists each edge of a solid once.
        /// </summary>
        public EdgeArray Edges { get { return new EdgeArray { items = faces.SelectMany(f => f.Loop()).ToList() }; } }
        internal Solid Transformed(Transform t) { return new Solid { faces = faces.Select(f => f.Transformed(t)).ToList() }; }
        internal IEnumerable<XYZ> Points() { return faces.OfType<PlanarFace>().SelectMany(f => f.pts); }
    }

    public abstract partial class Face : GeometryObject
    {
        internal long material = -1;
        internal Reference reference;
        internal abstract List<Edge> Loop();
        internal abstract Face Transformed(Transform t);
        public ElementId MaterialElementId { get { return new ElementId(material); } }
        public Reference Reference { get { return reference; } }
        public EdgeArrayArray EdgeLoops { get { return new EdgeArrayArray { items = new List<EdgeArray> { new EdgeArray { items = Loop() } } }; } }
        public Mesh Triangulate() { return Triangulate(1); }
        public abstract Mesh Triangulate(double levelOfDetail);
        public abstract double Area { get; }
        public abstract IntersectionResult Project(XYZ p);
    }

    public partial class PlanarFace : Face
    {
        internal List<XYZ> pts = new List<XYZ>();
        public XYZ FaceNormal
        {
            get
            {
                var n = XYZ.Zero;
                for (int i = 0; i < pts.Count; i++) n = n + pts[i].CrossProduct(pts[(i + 1) % pts.Count]);
                return n.Normalize();
            }
        }
        public XYZ Origin { get { return pts[0]; } }
        public override double Area
        {
            get
            {
                var n = XYZ.Zero;
                for (int i = 0; i < pts.Count; i++) n = n + pts[i].CrossProduct(pts[(i + 1) % pts.Count]);
                return n.GetLength() / 2;
            }
        }
        internal override List<Edge> Loop()
        {
            return pts.Select((p, i) => new Edge { a = p, b = pts[(i + 1) % pts.Count], reference = reference }).ToList();
        }
        internal override Face Transformed(Transform t) { return new PlanarFace { pts = pts.Select(t.OfPoint).ToList(), material = material, reference = reference }; }
        /// <summary>
        /// levelOfDetail is ignored here; the face is always fanned from its first point into Count
        /// − 2 triangles, e.g. a quad gives 2.
        /// </summary>
        public override Mesh Triangulate(double levelOfDetail)
        {
            var m = new Mesh { vertices = pts.ToList() };
            for (int i = 1; i + 1 < pts.Count; i++) m.tris.Add(new MeshTriangle { idx = new uint[] { 0, (uint)i, (uint)(i + 1) } });
            return m;
        }
        /// <summary>
        /// The point is projected onto the face's infinite plane, so a result comes back even
        /// outside the face and Parameter stays 0, while Revit returns null when the projection
        /// misses the face.
        /// </summary>
        public override IntersectionResult Project(XYZ p)
        {
            var n = FaceNormal; var d = (p - pts[0]).DotProduct(n);
            return new IntersectionResult { d = Math.Abs(d), pt = p - n * d };
        }
    }

    public partial class FaceArray : IEnumerable
    {
        internal List<Face> items = new List<Face>();
        public int Size { get { return items.Count; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public partial class Edge : GeometryObject
    {
        internal XYZ a, b; internal Reference reference;
        public Reference Reference { get { return reference; } }
        public Curve AsCurve() { return Line.CreateBound(a, b); }
        public IList<XYZ> Tessellate() { return new List<XYZ> { a, b }; }
    }

    public partial class EdgeArray : IEnumerable
    {
        internal List<Edge> items = new List<Edge>();
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public partial class EdgeArrayArray : IEnumerable
    {
        internal List<EdgeArray> items = new List<EdgeArray>();
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public partial class Mesh : GeometryObject
    {
        internal List<XYZ> vertices = new List<XYZ>();
        internal List<MeshTriangle> tris = new List<MeshTriangle>();
        public IList<XYZ> Vertices { get { return vertices; } }
        public int NumTriangles { get { return tris.Count; } }
        public MeshTriangle get_Triangle(int i) { return tris[i]; }
    }

    public partial class MeshTriangle
    {
        internal uint[] idx;
        public uint get_Index(int i) { return idx[i]; }
    }

    // The plainest geometry an element's kept data yields.
    internal static class Geometry
    {
        internal static GeometryElement Of(Element e, Options o)
        {
            var g = e.Shape();
            return g == null ? null : new GeometryElement { items = g.ToList() };
        }
        internal static BoundingBoxXYZ Box(Element e)
        {
            var pts = new List<XYZ>();
            foreach (var g in e.Shape() ?? Enumerable.Empty<GeometryObject>()) pts.AddRange(Points(g, Transform.Identity));
            if (pts.Count == 0) pts.AddRange(e.Outline());
            return BoundingBoxXYZ.Of(pts);
        }
        // A slab along a to b, n across to either side, from z0 up to z1 (its top moved by lean); each face referenced by its place.
        internal static Solid Slab(Element owner, XYZ a, XYZ b, XYZ n, double z0, double z1, long material, XYZ lean = null)
        {
            var q = new[] { a + n, b + n, b - n, a - n };
            XYZ P(int i, double z) { return new XYZ(q[i].x, q[i].y, z) + (z == z1 && lean != null ? lean : XYZ.Zero); }
            var faces = new List<List<XYZ>> {
                new List<XYZ>{ P(0,z0), P(3,z0), P(2,z0), P(1,z0) }, new List<XYZ>{ P(0,z1), P(1,z1), P(2,z1), P(3,z1) },
                new List<XYZ>{ P(0,z0), P(1,z0), P(1,z1), P(0,z1) }, new List<XYZ>{ P(2,z0), P(3,z0), P(3,z1), P(2,z1) },
                new List<XYZ>{ P(3,z0), P(0,z0), P(0,z1), P(3,z1) }, new List<XYZ>{ P(1,z0), P(2,z0), P(2,z1), P(1,z1) } };
            var s = new Solid();
            for (int k = 0; k < faces.Count; k++) s.faces.Add(new PlanarFace { pts = faces[k], material = material, reference = Reference.Face(owner, k) });
            return s;
        }
        static IEnumerable<XYZ> Points(GeometryObject g, Transform t)
        {
            if (g is Solid s) return s.Points().Select(t.OfPoint);
            if (g is Mesh m) return m.vertices.Select(t.OfPoint);
            if (g is Curve c) return c.Tessellate().Select(t.OfPoint);
            if (g is GeometryInstance gi) return gi.symbol.SelectMany(x => Points(x, t.Multiply(gi.tf)));
            return Enumerable.Empty<XYZ>();
        }
    }
}
