// Stand-in for Revit's API (not Revit): levels, grids, materials, host types and their layers,
// walls, floors, ceilings, roofs, site, project position, sketches and model curves. Each element
// keeps what it was created with; nothing that Revit computes (joins, cuts) is computed here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        // What get_Geometry gives: null where the element keeps no shape.
        internal virtual IEnumerable<GeometryObject> Shape() { return null; }
        // Points for a bounding box when there is no shape.
        internal virtual IEnumerable<XYZ> Outline()
        {
            if (loc is LocationCurve lc) return lc.curve.Tessellate();
            if (loc is LocationPoint lp) return new[] { lp.point };
            return Enumerable.Empty<XYZ>();
        }
        // True when this element goes with the element of that id (deleted with it).
        internal virtual bool Depends(long other) { return false; }
        internal Level Lvl { get { return doc.Get(levelId) as Level; } }
    }

    public partial class Location { }
    public partial class LocationCurve : Location
    {
        internal Curve curve;
        public Curve Curve { get { return curve; } set { curve = value; } }
    }
    public partial class LocationPoint : Location
    {
        internal XYZ point; internal double rotation;
        public XYZ Point { get { return point; } set { point = value; } }
        public double Rotation { get { return rotation; } }
    }

    public partial class Reference
    {
        internal long elem = -1;
        internal ElementReferenceType kind = ElementReferenceType.REFERENCE_TYPE_NONE;
        internal string stable = "";
        [Newtonsoft.Json.JsonIgnore] internal GeometryObject geom;
        public Reference(Element e) { elem = e.id; }
        internal Reference() { }
        internal static Reference Face(Element e, int k) { return new Reference { elem = e.id, kind = ElementReferenceType.REFERENCE_TYPE_SURFACE, stable = ":" + k + ":SURFACE" }; }
        public ElementId ElementId { get { return new ElementId(elem); } }
        public ElementReferenceType ElementReferenceType { get { return kind; } }
        public string ConvertToStableRepresentation(Document doc) { return (doc.Get(elem)?.UniqueId ?? "") + stable; }
        public static Reference ParseFromStableRepresentation(Document doc, string s)
        {
            var e = doc.elements.Values.OrderByDescending(x => x.UniqueId.Length).FirstOrDefault(x => s.StartsWith(x.UniqueId));
            if (e == null) throw new ArgumentException("The stable representation names no element.");
            var r = new Reference { elem = e.id, stable = s.Substring(e.UniqueId.Length) };
            if (r.stable.EndsWith(":SURFACE")) r.kind = ElementReferenceType.REFERENCE_TYPE_SURFACE;
            else if (r.stable.Length > 0) r.kind = ElementReferenceType.REFERENCE_TYPE_LINEAR;
            return r;
        }
    }

    public partial class ReferenceArray : IEnumerable
    {
        internal List<Reference> items = new List<Reference>();
        public ReferenceArray() { }
        public Reference this[int key] { get { return items[key]; } }
        public int Size { get { return items.Count; } }
        public void Append(Reference r) { items.Add(r); }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public partial class Level : Element
    {
        internal double elevation;
        public double ProjectElevation { get { return elevation; } }
        public double Elevation { get { return elevation; } set { elevation = value; } }
        public Reference GetPlaneReference() { return new Reference { elem = id, kind = ElementReferenceType.REFERENCE_TYPE_SURFACE, stable = ":0:SURFACE" }; }
        public static Level Create(Document doc, double elevation)
        {
            var l = doc.Add(new Level { elevation = elevation }, BuiltInCategory.OST_Levels);
            l.name = "Level " + (doc.All<Level>().Count());
            return l;
        }
        internal override IEnumerable<XYZ> Outline() { return new[] { new XYZ(0, 0, elevation) }; }
    }

    public partial class Grid : Element
    {
        internal Curve curve;
        public Curve Curve { get { return curve; } }
        public static Grid Create(Document doc, Line line) { return Make(doc, line); }
        public static Grid Create(Document doc, Arc arc) { return Make(doc, arc); }
        static Grid Make(Document doc, Curve c)
        {
            var g = doc.Add(new Grid { curve = c }, BuiltInCategory.OST_Grids);
            g.name = (doc.All<Grid>().Count()).ToString();
            return g;
        }
        internal override IEnumerable<XYZ> Outline() { return curve.Tessellate(); }
    }

    public partial class Color
    {
        internal byte r, g, b; internal bool valid = true;
        public Color(byte r, byte g, byte b) { this.r = r; this.g = g; this.b = b; }
        internal static Color InvalidColorValue { get { return new Color(0, 0, 0) { valid = false }; } }
        public bool IsValid { get { return valid; } }
        public byte Red { get { return r; } }
        public byte Green { get { return g; } }
        public byte Blue { get { return b; } }
    }

    public partial class Material : Element
    {
        internal Color color = Color.InvalidColorValue;
        internal int transparency;
        public Color Color { get { return color; } set { color = value; } }
        public int Transparency { get { return transparency; } set { transparency = value; } }
        public static ElementId Create(Document doc, string name)
        {
            if (doc.All<Material>().Any(m => m.name == name)) throw new ArgumentException("The name is already in use.");
            return doc.Add(new Material { name = name }).Id;
        }
    }

    public partial class ElementType : Element
    {
        internal string familyName = "";
        public string FamilyName { get { return familyName; } }
        public virtual ElementType Duplicate(string name)
        {
            if (doc.All<ElementType>().Any(t => t.GetType() == GetType() && t.name == name)) throw new ArgumentException("The name " + name + " is already in use.");
            var copy = Store.Copy(this);
            copy.pars = new Dictionary<string, Parameter>();
            doc.Add(copy);
            foreach (var p in pars.Values) { var q = Store.Copy(p); q.owner = copy; copy.pars[p.bip == BuiltInParameter.INVALID ? "#" + p.name : p.bip.ToString()] = q; }
            copy.name = name;
            return copy;
        }
    }

    public partial class HostObjAttributes : ElementType
    {
        internal CompoundStructure cs;
        public CompoundStructure GetCompoundStructure() { return cs == null ? null : Store.Copy(cs); }
        public void SetCompoundStructure(CompoundStructure s) { cs = Store.Copy(s); }
    }

    public partial class WallType : HostObjAttributes
    {
        internal WallKind kind = WallKind.Basic;
        internal double width;
        public WallKind Kind { get { return kind; } }
        public double Width { get { return cs != null ? cs.layers.Sum(l => l.width) : width; } }
    }
    public partial class FloorType : HostObjAttributes
    {
        internal bool foundation;
        public bool IsFoundationSlab { get { return foundation; } }
    }
    public partial class CeilingType : HostObjAttributes { }
    public partial class RoofType : HostObjAttributes { }

    public partial class CompoundStructure
    {
        internal List<CompoundStructureLayer> layers = new List<CompoundStructureLayer>();
        internal int variable = -1;
        internal EndCapCondition endCap; internal OpeningWrappingCondition wrapping;
        public int VariableLayerIndex { get { return variable; } set { variable = value; } }
        public EndCapCondition EndCap { get { return endCap; } set { endCap = value; } }
        public OpeningWrappingCondition OpeningWrapping { get { return wrapping; } set { wrapping = value; } }
        /// <summary>
        /// In this stub the first core layer is the first layer whose function is Structure, or
        /// index 0 when no layer has that function. Revit instead keeps the core boundaries as
        /// separate settings of the structure, apart from the layer functions.
        /// </summary>
        public int GetFirstCoreLayerIndex() { var i = layers.FindIndex(l => l.function == MaterialFunctionAssignment.Structure); return i < 0 ? 0 : i; }
        public static CompoundStructure CreateSimpleCompoundStructure(IList<CompoundStructureLayer> layers) { return new CompoundStructure { layers = layers.ToList() }; }
        public IList<CompoundStructureLayer> GetLayers() { return layers.ToList(); }
        internal double GetWidth() { return layers.Sum(l => l.width); }
    }

    public partial class CompoundStructureLayer
    {
        internal double width; internal MaterialFunctionAssignment function; internal long material = -1;
        public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId) { this.width = width; this.function = function; material = materialId.v; }
        public double Width { get { return width; } }
        public MaterialFunctionAssignment Function { get { return function; } }
        public ElementId MaterialId { get { return new ElementId(material); } }
    }

    public partial class HostObject : Element
    {
        internal long sketch = -1;
        public ElementId SketchId { get { return new ElementId(sketch); } }
        // A sketch of closed loops owned by this element.
        internal void Sketch(IEnumerable<IEnumerable<Curve>> loops)
        {
            var sk = doc.Add(new Sketch { owner = id, plane = levelId });
            foreach (var l in loops) { var ca = new CurveArray(); foreach (var c in l) ca.Append(c); sk.profile.items.Add(ca); }
            sketch = sk.id;
        }
        internal IEnumerable<XYZ> SketchPoints() { return (doc.Get(sketch) as Sketch)?.profile.items.SelectMany(a => a.items).SelectMany(c => c.Tessellate()) ?? Enumerable.Empty<XYZ>(); }
    }

    public partial class Sketch : Element
    {
        internal long owner = -1, plane = -1;
        internal CurveArrArray profile = new CurveArrArray();
        public SketchPlane SketchPlane { get { return doc.Get(plane) as SketchPlane; } }
        public CurveArrArray Profile { get { return profile; } }
        public IList<ElementId> GetAllElements() { return doc.elements.Values.Where(e => e is CurveElement ce && ce.sketch == id).Select(e => e.Id).ToList(); }
        internal override bool Depends(long other) { return other == owner; }
    }

    public partial class SketchPlane : Element
    {
        internal Plane plane;
        public static SketchPlane Create(Document doc, ElementId levelId)
        {
            var l = doc.Get(levelId.v) as Level;
            return doc.Add(new SketchPlane { plane = Plane.CreateByOriginAndBasis(new XYZ(0, 0, l?.elevation ?? 0), XYZ.BasisX, XYZ.BasisY), levelId = levelId.v });
        }
        public static SketchPlane Create(Document doc, Plane plane) { return doc.Add(new SketchPlane { plane = plane }); }
        public Plane GetPlane() { return plane; }
    }

    public partial class Wall : HostObject
    {
        internal bool flipped;
        internal CurtainGrid grid;
        public WallType WallType { get { return doc.Get(typeId) as WallType; } set { typeId = value.id; } }
        public bool Flipped { get { return flipped; } }
        public double Width { get { return WallType?.Width ?? 0; } }
        public bool Flip() { flipped = !flipped; return true; }
        public static Wall Create(Document doc, IList<Curve> profile, ElementId wallTypeId, ElementId levelId, bool structural)
        {
            var lo = profile.OrderBy(c => Math.Min(c.GetEndPoint(0).z, c.GetEndPoint(1).z)).First();
            var bottom = Line.CreateBound(new XYZ(lo.GetEndPoint(0).x, lo.GetEndPoint(0).y, lo.GetEndPoint(0).z), new XYZ(lo.GetEndPoint(1).x, lo.GetEndPoint(1).y, lo.GetEndPoint(1).z));
            var zs = profile.SelectMany(c => new[] { c.GetEndPoint(0).z, c.GetEndPoint(1).z }).ToList();
            var w = Make(doc, bottom, wallTypeId, levelId, zs.Max() - zs.Min(), 0, structural);
            w.Sketch(new[] { profile });
            return w;
        }
        public static Wall Create(Document doc, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            var w = Make(doc, curve, wallTypeId, levelId, height, offset, structural);
            w.flipped = flip;
            return w;
        }
        static Wall Make(Document doc, Curve curve, ElementId type, ElementId level, double height, double offset, bool structural)
        {
            var w = doc.Add(new Wall { typeId = type.v, levelId = level.v, loc = new LocationCurve { curve = curve } }, BuiltInCategory.OST_Walls);
            w.Put(BuiltInParameter.WALL_USER_HEIGHT_PARAM, height);
            w.Put(BuiltInParameter.WALL_BASE_OFFSET, offset);
            w.Put(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT, structural ? 1 : 0);
            w.Put(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING, 1);
            w.Put(BuiltInParameter.WALL_HEIGHT_TYPE, ElementId.InvalidElementId);
            w.ends = new[] { true, true };
            if (w.WallType?.kind == WallKind.Curtain) w.grid = new CurtainGrid { wall = w.id };
            return w;
        }
        internal bool[] ends = { true, true };
        // Bottom and top of the wall from its level, offsets and height (or its top level).
        internal double Bottom { get { return (Lvl?.elevation ?? 0) + D(BuiltInParameter.WALL_BASE_OFFSET); } }
        internal double Top
        {
            get
            {
                var top = doc.Get(E(BuiltInParameter.WALL_HEIGHT_TYPE).v) as Level;
                return top != null ? top.elevation + D(BuiltInParameter.WALL_TOP_OFFSET) : Bottom + D(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
            }
        }
        internal Curve Curve { get { return (loc as LocationCurve)?.curve; } }
        internal override IEnumerable<GeometryObject> Shape()
        {
            var c = Curve; if (c == null || !(c is Line)) return null;
            // A straight wall is a box along its curve, its width across.
            var a = c.GetEndPoint(0); var b = c.GetEndPoint(1);
            var d = (b - a).Normalize();
            // A slanted wall (cross section 0) leans by its angle from vertical to its exterior side, left of its curve unless flipped.
            var lean = I(BuiltInParameter.WALL_CROSS_SECTION) == 0 ? new XYZ(-d.y, d.x, 0) * ((flipped ? -1 : 1) * Math.Tan(D(BuiltInParameter.WALL_SINGLE_SLANT_ANGLE_FROM_VERTICAL)) * (Top - Bottom)) : null;
            return new GeometryObject[] { Geometry.Slab(this, a, b, new XYZ(d.y, -d.x, 0) * (Width / 2), z0: Bottom, z1: Top, material: -1, lean: lean) };
        }
        // The curve and half the width to either side of it, at the bottom and the top.
        internal override IEnumerable<XYZ> Outline()
        {
            var c = Curve; if (c == null) return Enumerable.Empty<XYZ>();
            var pts = c.Tessellate().ToList();
            var n = pts.Select((p, i) => { var d = c.ComputeDerivatives((double)i / (pts.Count - 1), true).BasisX.Normalize(); return new XYZ(-d.y, d.x, 0) * (Width / 2); }).ToList();
            pts = pts.Concat(pts.Select((p, i) => p + n[i])).Concat(pts.Select((p, i) => p - n[i])).ToList();
            return pts.Select(p => new XYZ(p.x, p.y, Bottom)).Concat(pts.Select(p => new XYZ(p.x, p.y, Top)));
        }
    }

    public static partial class WallUtils
    {
        public static bool IsWallJoinAllowedAtEnd(Wall w, int end) { return w.ends[end]; }
        public static void DisallowWallJoinAtEnd(Wall w, int end) { w.ends[end] = false; }
    }

    public partial class Floor : HostObject
    {
        internal SlabShapeEditor editor;
        public FloorType FloorType { get { return doc.Get(typeId) as FloorType; } }
        public SlabShapeEditor SlabShapeEditor { get { (editor ?? (editor = new SlabShapeEditor())).on = this; return editor; } }
        /// <summary>
        /// The slopeArrow and slope arguments are ignored here, so the floor stays flat at its
        /// level. In Revit these two arguments give a sloped floor.
        /// </summary>
        public static Floor Create(Document doc, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId, bool structural, Line slopeArrow, double slope)
        {
            var f = doc.Add(new Floor { typeId = floorTypeId.v, levelId = levelId.v }, BuiltInCategory.OST_Floors);
            f.Put(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL, structural ? 1 : 0);
            f.Sketch(profile.Select(l => l.curves));
            return f;
        }
        internal double Top { get { return (Lvl?.elevation ?? 0) + D(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM); } }
        // Its top (the sketch at its height and its shape points) and that top less its thickness;
        // its box is these, as its solid leaves the shape points out.
        internal override IEnumerable<XYZ> Outline()
        {
            var t = FloorType?.cs?.GetWidth() ?? 0;
            var pts = SketchPoints().Select(p => new XYZ(p.x, p.y, Top)).Concat(editor?.vertices.Select(v => v.position) ?? Enumerable.Empty<XYZ>()).ToList();
            return pts.Concat(pts.Select(p => new XYZ(p.x, p.y, p.z - t)));
        }
        public override BoundingBoxXYZ get_BoundingBox(View v) { return BoundingBoxXYZ.Of(Outline()); }
    }

    public partial class SlabShapeEditor
    {
        internal bool enabled;
        internal List<SlabShapeVertex> vertices = new List<SlabShapeVertex>();
        [Newtonsoft.Json.JsonIgnore] internal Floor on;
        public bool IsEnabled { get { return enabled; } }
        public SlabShapeVertexArray SlabShapeVertices { get { return new SlabShapeVertexArray { items = vertices.ToList() }; } }
        public void Enable() { enabled = true; }
        public SlabShapeVertex DrawPoint(XYZ p) { enabled = true; var v = new SlabShapeVertex { position = p }; vertices.Add(v); return v; }
        // The offset is the height above the slab's top.
        public void ModifySubElement(SlabShapeVertex v, double offset) { v.position = new XYZ(v.position.x, v.position.y, on.Top + offset); }
    }
    public partial class SlabShapeVertex
    {
        internal XYZ position;
        public XYZ Position { get { return position; } }
    }
    public partial class SlabShapeVertexArray : IEnumerable
    {
        internal List<SlabShapeVertex> items = new List<SlabShapeVertex>();
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public partial class Ceiling : HostObject
    {
        public static Ceiling Create(Document doc, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId)
        {
            var c = doc.Add(new Ceiling { typeId = ceilingTypeId.v, levelId = levelId.v }, BuiltInCategory.OST_Ceilings);
            c.Sketch(profile.Select(l => l.curves));
            return c;
        }
        // From its height up by its type's thickness.
        internal override IEnumerable<XYZ> Outline()
        {
            var z = (Lvl?.elevation ?? 0) + D(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM);
            var t = (doc.Get(typeId) as HostObjAttributes)?.cs?.GetWidth() ?? 0;
            return SketchPoints().SelectMany(p => new[] { new XYZ(p.x, p.y, z), new XYZ(p.x, p.y, z + t) });
        }
    }

    public partial class RoofBase : HostObject
    {
        public RoofType RoofType { get { return doc.Get(typeId) as RoofType; } }
    }

    public partial class FootPrintRoof : RoofBase
    {
        internal List<long> edges = new List<long>();
        internal Dictionary<long, double> slopes = new Dictionary<long, double>(), overhangs = new Dictionary<long, double>();
        internal HashSet<long> defines = new HashSet<long>();
        public void set_DefinesSlope(ModelCurve c, bool v) { if (v) defines.Add(c.id); else defines.Remove(c.id); }
        public void set_SlopeAngle(ModelCurve c, double v) { slopes[c.id] = v; }
        public void set_Overhang(ModelCurve c, double v) { overhangs[c.id] = v; }
        public bool get_DefinesSlope(ModelCurve c) { return defines.Contains(c.id); }
        public double get_SlopeAngle(ModelCurve c) { return slopes.TryGetValue(c.id, out var s) ? s : 0; }
        public double get_Overhang(ModelCurve c) { return overhangs.TryGetValue(c.id, out var s) ? s : 0; }
        public ModelCurveArrArray GetProfiles()
        {
            var a = new ModelCurveArray { items = edges.Select(doc.Get).OfType<ModelCurve>().ToList() };
            return new ModelCurveArrArray { items = new List<ModelCurveArray> { a } };
        }
        // Its underside meets the footprint at its height and rises from each sloped edge (slope as
        // rise over run) to where the slopes meet, runs down past an edge by its overhang, and its
        // type's thickness lies on top.
        internal override IEnumerable<XYZ> Outline()
        {
            var z = (Lvl?.elevation ?? 0) + D(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM);
            var t = RoofType?.cs?.GetWidth() ?? 0;
            var es = edges.Select(doc.Get).OfType<ModelCurve>().ToList();
            var ends = es.Select(m => m.curve.GetEndPoint(0)).ToList();
            var turn = Math.Sign(es.Sum(m => { var a = m.curve.GetEndPoint(0); var b = m.curve.GetEndPoint(1); return a.x * b.y - b.x * a.y; }));
            XYZ In(ModelCurve m) { var d = (m.curve.GetEndPoint(1) - m.curve.GetEndPoint(0)).Normalize(); return new XYZ(-d.y, d.x, 0) * turn; }
            double Rise(XYZ p) { return es.Where(get_DefinesSlope).Select(m => (p - m.curve.GetEndPoint(0)).DotProduct(In(m)) * get_SlopeAngle(m)).DefaultIfEmpty(0).Min(); }
            var plan = es.SelectMany(m => m.curve.Tessellate().Select(p => p - In(m) * get_Overhang(m)));
            var inside = ends.Concat(es.Select(m => m.curve.Evaluate(0.5, true))).Concat(new[] { ends.Aggregate(XYZ.Zero, (s, p) => s + p) / ends.Count });
            return plan.Select(p => new XYZ(p.x, p.y, z + Rise(p))).Concat(inside.Select(p => new XYZ(p.x, p.y, z + Rise(p) + t)));
        }
    }

    public partial class CurveElement : Element
    {
        internal Curve curve;
        internal long style = -1, sketch = -1;
        internal CurveElementType kind = CurveElementType.ModelCurve;
        public GraphicsStyle LineStyle { get { return doc.Get(style) as GraphicsStyle; } set { style = value?.id ?? -1; } }
        public Curve GeometryCurve { get { return curve; } }
        public CurveElementType CurveElementType { get { return kind; } }
        internal override IEnumerable<XYZ> Outline() { return curve.Tessellate(); }
        internal override bool Depends(long other) { return other == hostId; }
    }
    public partial class ModelCurve : CurveElement { }
    public partial class DetailCurve : CurveElement { }
    public partial class SymbolicCurve : CurveElement { }

    public partial class ModelCurveArray : IEnumerable
    {
        internal List<ModelCurve> items = new List<ModelCurve>();
        public ModelCurveArray() { }
        public int Size { get { return items.Count; } }
        public void Append(ModelCurve c) { items.Add(c); }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }
    public partial class ModelCurveArrArray
    {
        internal List<ModelCurveArray> items = new List<ModelCurveArray>();
        public ModelCurveArray this[int key] { get { return items[key]; } }
        public int Size { get { return items.Count; } }
    }

    public partial class BasePoint : Element
    {
        internal bool survey;
        internal XYZ position = XYZ.Zero;
        public XYZ Position { get { return position; } }
        public static BasePoint GetProjectBasePoint(Document doc) { return Point(doc, false); }
        public static BasePoint GetSurveyPoint(Document doc) { return Point(doc, true); }
        static BasePoint Point(Document doc, bool survey)
        {
            return doc.All<BasePoint>().FirstOrDefault(b => b.survey == survey) ?? doc.Add(new BasePoint { survey = survey });
        }
        internal override IEnumerable<XYZ> Outline() { return new[] { position }; }
    }

    public partial class ProjectLocation : Element
    {
        internal ProjectPosition position = new ProjectPosition(0, 0, 0, 0);
        /// <summary>
        /// The point argument is ignored in this stub: every point gets the one stored position,
        /// and SetProjectPosition keeps only the position it is given. In Revit the position
        /// returned depends on the point passed in.
        /// </summary>
        public ProjectPosition GetProjectPosition(XYZ point) { return position; }
        public void SetProjectPosition(XYZ point, ProjectPosition pos) { position = pos; }
    }

    public partial class ProjectPosition
    {
        internal double ew, ns, elev, angle;
        public ProjectPosition(double eastWest, double northSouth, double elevation, double angle) { ew = eastWest; ns = northSouth; elev = elevation; this.angle = angle; }
        public double EastWest { get { return ew; } }
        public double NorthSouth { get { return ns; } }
        public double Elevation { get { return elev; } }
        public double Angle { get { return angle; } }
    }

    public partial class Document
    {
        public ProjectLocation ActiveProjectLocation { get { return All<ProjectLocation>().FirstOrDefault() ?? Add(new ProjectLocation { name = "Internal" }); } }
    }

    public static partial class ElementTransformUtils
    {
        public static void MoveElement(Document doc, ElementId id, XYZ v)
        {
            var e = doc.Get(id.v);
            if (e is BasePoint bp) { bp.position = bp.position + v; return; }
            if (e.loc is LocationPoint lp) lp.point = lp.point + v;
            else if (e.loc is LocationCurve lc) lc.curve = lc.curve.CreateTransformed(Transform.CreateTranslation(v));
            else e.Moved(Transform.CreateTranslation(v));
        }
        public static void RotateElement(Document doc, ElementId id, Line axis, double angle)
        {
            var e = doc.Get(id.v);
            var t = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin);
            if (e.loc is LocationPoint lp) { lp.point = t.OfPoint(lp.point); lp.rotation += angle; }
            else if (e.loc is LocationCurve lc) lc.curve = lc.curve.CreateTransformed(t);
            else e.Moved(t);
        }
        /// <summary>
        /// This stub ignores the transform and the copy options, including any duplicate type names
        /// handler. Each copy keeps its source coordinates, and type name clashes are not resolved.
        /// In Revit the transform is applied to the copies.
        /// </summary>
        public static ICollection<ElementId> CopyElements(Document source, ICollection<ElementId> ids, Document dest, Transform t, CopyPasteOptions o)
        {
            var made = new List<ElementId>();
            foreach (var id in ids)
            {
                var e = source.Get(id.v); if (e == null) continue;
                var c = Store.Copy(e); c.doc = null;
                dest.Add(c);
                made.Add(c.Id);
            }
            return made;
        }
    }

    public partial class Element
    {
        // A move or turn of an element that keeps no location: its kept shape moves.
        internal virtual void Moved(Transform t) { }
    }

    public partial class CopyPasteOptions
    {
        internal IDuplicateTypeNamesHandler handler;
        public CopyPasteOptions() { }
        public void SetDuplicateTypeNamesHandler(IDuplicateTypeNamesHandler h) { handler = h; }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class TopographySurface : Element
    {
        internal List<XYZ> points = new List<XYZ>();
        internal bool sub; internal long host = -1;
        internal List<CurveLoop> boundary = new List<CurveLoop>();
        public bool IsSiteSubRegion { get { return sub; } }
        public SiteSubRegion AsSiteSubRegion() { return sub ? new SiteSubRegion { surface = this } : null; }
        public IList<XYZ> GetPoints() { return points.ToList(); }
        public static TopographySurface Create(Document doc, IList<XYZ> points)
        {
            if (points.Count < 3) throw new ArgumentException("At least three points are needed.");
            return doc.Add(new TopographySurface { points = points.ToList(), name = "Surface" }, BuiltInCategory.OST_Topography);
        }
        internal override IEnumerable<XYZ> Outline() { return sub ? boundary.SelectMany(l => l.Points()) : points; }
        internal override bool Depends(long other) { return sub && other == host; }
    }

    public partial class SiteSubRegion
    {
        internal TopographySurface surface;
        public ElementId HostId { get { return new ElementId(surface.host); } }
        public TopographySurface TopographySurface { get { return surface; } }
        public IList<CurveLoop> GetBoundary() { return surface.boundary.ToList(); }
        public static SiteSubRegion Create(Document doc, IList<CurveLoop> loops, ElementId hostId)
        {
            if (!(doc.Get(hostId.v) is TopographySurface)) throw new ArgumentException("The host is not a topography surface.");
            var t = doc.Add(new TopographySurface { sub = true, host = hostId.v, boundary = loops.ToList(), name = "Subregion" }, BuiltInCategory.OST_Topography);
            return new SiteSubRegion { surface = t };
        }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class View : Element
    {
        // Hidden categories, by category id.
        internal HashSet<long> hidden = new HashSet<long>();
    }
}

namespace Autodesk.Revit.DB
{
    public partial class CurtainGrid
    {
        internal long wall = -1;
    }
}
