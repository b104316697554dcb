// Stand-in for Revit's API (not Revit): annotations in a view (text notes, tags, room tags, detail
// lines, filled regions, paths of travel), reference planes, and dimensions and spot dimensions with
// the references they measure. A dimension's value is the distance between its references along its
// line; a spot elevation's is its point's height. No route is searched for a path of travel.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>
        /// The group argument is ignored in this stub: it always gives the text note type with the
        /// lowest id, or the invalid id when there is none, unlike Revit, which returns the default
        /// type set for the group asked for.
        /// </summary>
        public ElementId GetDefaultElementTypeId(ElementTypeGroup g)
        {
            return All<TextNoteType>().OrderBy(t => t.id).FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
        }
    }

    public partial class Reference
    {
        // The face of an element's own geometry that a reference names.
        internal static GeometryObject Find(Element e, Reference r)
        {
            if (r == null || r.kind != ElementReferenceType.REFERENCE_TYPE_SURFACE || r.elem != e.id) return null;
            return (e.Shape() ?? Enumerable.Empty<GeometryObject>()).OfType<Solid>().SelectMany(s => s.faces)
                .FirstOrDefault(f => f.reference?.stable == r.stable);
        }
    }

    public partial class TextNote : Element
    {
        internal string text; internal XYZ coord; internal double width;
        public string Text { get { return text; } }
        public XYZ Coord { get { return coord; } }
        public double Width { get { return width; } }
        public static TextNote Create(Document doc, ElementId viewId, XYZ position, double width, string text, ElementId typeId)
        {
            if (!(doc.Get(viewId.v) is View v) || v.isTemplate) throw new ArgumentException("The view cannot hold notes.");
            if (!(doc.Get(typeId.v) is TextNoteType)) throw new ArgumentException("The element is not a text note type.");
            return doc.Add(new TextNote { ownerViewId = v.id, typeId = typeId.v, coord = position, width = width, text = text });
        }
        public static TextNote Create(Document doc, ElementId viewId, XYZ position, string text, ElementId typeId) { return Create(doc, viewId, position, 0, text, typeId); }
    }

    public partial class IndependentTag : Element
    {
        internal long tagged = -1; internal XYZ head; internal bool leader; internal TagOrientation orient;
        public XYZ TagHeadPosition { get { return head; } set { head = value; } }
        public bool HasLeader { get { return leader; } }
        public TagOrientation TagOrientation { get { return orient; } }
        public ICollection<ElementId> GetTaggedLocalElementIds() { return new List<ElementId> { new ElementId(tagged) }; }
        public static IndependentTag Create(Document doc, ElementId ownerViewId, Reference r, bool addLeader, TagMode mode, TagOrientation orientation, XYZ point)
        {
            if (!(doc.Get(ownerViewId.v) is View v) || v.isTemplate || v is ViewSchedule || v is ViewSheet) throw new ArgumentException("The view cannot hold tags.");
            if (v is View3D v3 && !v3.locked) throw new InvalidOperationException("A 3D view must be locked to hold tags.");
            if (doc.Get(r.elem) == null) throw new ArgumentException("The reference names no element.");
            return doc.Add(new IndependentTag { ownerViewId = v.id, tagged = r.elem, leader = addLeader, orient = orientation, head = point });
        }
        internal override bool Depends(long other) { return other == tagged; }
    }

    public partial class LinkElementId
    {
        internal long host;
        public LinkElementId(ElementId id) { host = id.v; }
        public ElementId HostElementId { get { return new ElementId(host); } }
    }

    public partial class ReferencePlane : Element
    {
        internal XYZ bubble, free, normal;
        public XYZ BubbleEnd { get { return bubble; } }
        public XYZ FreeEnd { get { return free; } }
        public XYZ Normal { get { return normal; } }
        public Reference GetReference() { return new Reference(this); }
        internal override IEnumerable<XYZ> Outline() { return new[] { bubble, free }; }
    }

    public partial class FilledRegion : Element
    {
        internal List<CurveLoop> loops = new List<CurveLoop>();
        public IList<CurveLoop> GetBoundaries() { return loops.ToList(); }
        public static FilledRegion Create(Document doc, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            if (!(doc.Get(typeId.v) is FilledRegionType) || !(doc.Get(viewId.v) is View)) throw new ArgumentException("A filled region needs its type and a view.");
            if (boundaries.Count == 0 || boundaries.Any(l => l.IsOpen())) throw new ArgumentException("The boundary is not closed.");
            return doc.Add(new FilledRegion { typeId = typeId.v, ownerViewId = viewId.v, loops = boundaries.ToList() });
        }
    }

    public partial class DimensionType : ElementType
    {
        internal DimensionStyleType style;
        public DimensionStyleType StyleType { get { return style; } }
    }

    public partial class Dimension : Element
    {
        internal List<Reference> refs = new List<Reference>();
        internal Line line;
        internal XYZ origin, end;
        internal double? value;
        internal string shown;
        internal bool leader;
        internal List<DimensionSegment> segs = new List<DimensionSegment>();
        public ReferenceArray References { get { return new ReferenceArray { items = refs.ToList() }; } }
        public XYZ Origin { get { return origin; } }
        public bool HasLeader { get { return leader; } }
        public XYZ LeaderEndPosition { get { return end; } }
        /// <summary>
        /// In this stub the text position is always the dimension's origin, unlike Revit, where a
        /// dimension's text can sit away from its origin.
        /// </summary>
        public XYZ TextPosition { get { return origin; } }
        public Curve Curve { get { return line; } }
        /// <summary>
        /// The shape is a fixed default value in this stub whatever the references and line, unlike
        /// Revit, which reports the dimension's actual shape.
        /// </summary>
        public DimensionShape DimensionShape { get { return default(DimensionShape); } }
        public int NumberOfSegments { get { return segs.Count; } }
        public DimensionSegmentArray Segments { get { return new DimensionSegmentArray { items = segs.ToList() }; } }
        public double? Value { get { return value; } }
        public string ValueString { get { return value.HasValue ? value.Value.ToString("0.###", CultureInfo.InvariantCulture) : shown; } }
        public DimensionType DimensionType { get { return doc.Get(typeId) as DimensionType; } }
        // A dimension goes with what it measures.
        internal override bool Depends(long other) { return refs.Any(r => r.elem == other); }

        // Where a reference lies: its face, a level's height, a line's end, else the element's first point.
        internal static XYZ Anchor(Document doc, Reference r)
        {
            var e = doc.Get(r.elem);
            if (e == null) return null;
            if (e.GetGeometryObjectFromReference(r) is PlanarFace f) return f.Origin;
            if (e is CurveElement c && r.stable.EndsWith(":end1")) return c.curve.GetEndPoint(1);
            return e.Outline().FirstOrDefault();
        }
    }

    public partial class DimensionSegment
    {
        internal XYZ origin; internal double? value;
        public XYZ Origin { get { return origin; } }
        public double? Value { get { return value; } }
    }

    public partial class DimensionSegmentArray : IEnumerable
    {
        internal List<DimensionSegment> items = new List<DimensionSegment>();
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public partial class SpotDimension : Dimension
    {
        internal XYZ shoulder;
        public XYZ LeaderShoulderPosition { get { return shoulder; } }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class RoomTag : Element
    {
        internal long room = -1; internal XYZ head; internal bool leader;
        public Room Room { get { return doc.Get(room) as Room; } }
        public XYZ TagHeadPosition { get { return head; } }
        public bool HasLeader { get { return leader; } }
        internal override bool Depends(long other) { return other == room; }
    }
}

namespace Autodesk.Revit.DB.Analysis
{
    public partial class PathOfTravel : Element
    {
        internal XYZ start, end;
        internal List<XYZ> waypoints = new List<XYZ>();
        public XYZ PathStart { get { return start; } }
        public XYZ PathEnd { get { return end; } }
        public void InsertWaypoint(XYZ point, int index) { waypoints.Insert(index, point); }
        /// <summary>
        /// Update does nothing in this stub, unlike Revit, which recalculates the path between its
        /// start and end through its waypoints.
        /// </summary>
        public void Update() { }
        public IList<XYZ> GetWaypoints() { return waypoints.ToList(); }
        public static PathOfTravel Create(View view, XYZ start, XYZ end, out PathOfTravelCalculationStatus status)
        {
            // The status is always the enum's default in this stub, whatever the points, whereas
            // Revit reports how the path calculation went.
            status = default(PathOfTravelCalculationStatus);
            if (!(view is ViewPlan p) || p.type != ViewType.FloorPlan) throw new ArgumentException("Paths of travel are drawn in floor plans.");
            return view.doc.Add(new PathOfTravel { ownerViewId = view.id, start = start, end = end });
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class ItemFactoryBase
    {
        public DetailCurve NewDetailCurve(View view, Curve c)
        {
            if (view == null || view.isTemplate || view is View3D || view is ViewSchedule) throw new ArgumentException("Detail lines are drawn in plan, section and sheet views.");
            var dc = doc.Add(new DetailCurve { ownerViewId = view.id, kind = CurveElementType.DetailCurve });
            dc.curve = c.Clone();
            dc.curve.reference = new Reference { elem = dc.id, kind = ElementReferenceType.REFERENCE_TYPE_LINEAR, stable = ":0:LINEAR" };
            return dc;
        }
        // The plane through the line from free end to bubble end and along the cut vector.
        public ReferencePlane NewReferencePlane(XYZ bubbleEnd, XYZ freeEnd, XYZ cutVec, View view)
        {
            var n = (bubbleEnd - freeEnd).Normalize().CrossProduct(cutVec).Normalize();
            if (n.GetLength() < 1e-9) throw new ArgumentException("The cut vector runs along the plane's line.");
            return doc.Add(new ReferencePlane { bubble = bubbleEnd, free = freeEnd, normal = n, name = "Reference Plane" });
        }
        public Dimension NewDimension(View view, Line line, ReferenceArray refs)
        {
            return NewDimension(view, line, refs, doc.All<DimensionType>().Where(t => t.style == DimensionStyleType.Linear).OrderBy(t => t.id).FirstOrDefault());
        }
        // Each reference's place along the line; two give one value, more give a segment between each pair.
        public Dimension NewDimension(View view, Line line, ReferenceArray refs, DimensionType type)
        {
            if (refs.Size < 2) throw new ArgumentException("A dimension needs two references.");
            var at = refs.items.Select(r => Dimension.Anchor(doc, r)).ToList();
            if (at.Any(p => p == null)) throw new ArgumentException("A reference names nothing.");
            var o = line.Origin; var u = line.Direction;
            var ts = at.Select(p => (p - o).DotProduct(u)).ToList();
            XYZ On(double t) { return o + u * t; }
            var d = new Dimension { ownerViewId = view.id, typeId = type?.id ?? -1, refs = refs.items.ToList(), origin = On((ts[0] + ts[ts.Count - 1]) / 2) };
            if (ts.Count == 2) d.value = Math.Abs(ts[1] - ts[0]);
            else for (int i = 0; i + 1 < ts.Count; i++) d.segs.Add(new DimensionSegment { origin = On((ts[i] + ts[i + 1]) / 2), value = Math.Abs(ts[i + 1] - ts[i]) });
            d.line = Line.CreateUnbound(d.origin, u);
            return doc.Add(d, BuiltInCategory.OST_Dimensions);
        }
    }

    public partial class Document : ItemFactoryBase
    {
        public Autodesk.Revit.DB.Architecture.RoomTag NewRoomTag(LinkElementId roomId, UV point, ElementId viewId)
        {
            if (!(doc.Get(roomId.host) is Autodesk.Revit.DB.Architecture.Room) || !(doc.Get(viewId.v) is ViewPlan v)) throw new ArgumentException("A room tag needs a room and a plan view.");
            return doc.Add(new Autodesk.Revit.DB.Architecture.RoomTag { room = roomId.host, ownerViewId = v.id, head = new XYZ(point.u, point.v, v.GenLevel?.elevation ?? 0) }, BuiltInCategory.OST_RoomTags);
        }
        public SpotDimension NewSpotCoordinate(View view, Reference r, XYZ origin, XYZ bend, XYZ end, XYZ refPt, bool hasLeader)
        {
            return Spot(view, r, origin, bend, end, refPt, hasLeader, DimensionStyleType.SpotCoordinate);
        }
        public SpotDimension NewSpotElevation(View view, Reference r, XYZ origin, XYZ bend, XYZ end, XYZ refPt, bool hasLeader)
        {
            return Spot(view, r, origin, bend, end, refPt, hasLeader, DimensionStyleType.SpotElevation);
        }
        // A spot elevation shows its point's height; a spot coordinate its north and east.
        SpotDimension Spot(View view, Reference r, XYZ origin, XYZ bend, XYZ end, XYZ refPt, bool leader, DimensionStyleType style)
        {
            var t = doc.All<SpotDimensionType>().Where(x => x.style == style).OrderBy(x => x.id).FirstOrDefault();
            if (t == null || doc.Get(r.elem) == null) throw new ArgumentException("A spot needs its type and an element.");
            var s = new SpotDimension { ownerViewId = view.id, typeId = t.id, refs = new List<Reference> { r }, origin = origin, shoulder = bend, end = end, leader = leader };
            if (style == DimensionStyleType.SpotElevation) s.value = refPt.z;
            else s.shown = string.Format(CultureInfo.InvariantCulture, "N {0:0.###} E {1:0.###}", refPt.y, refPt.x);
            return doc.Add(s, BuiltInCategory.OST_Dimensions);
        }
    }
}
