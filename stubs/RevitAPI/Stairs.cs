// Stand-in for Revit's API (not Revit): stairs made in their edit scope, with their runs and
// landings, and railings along a path. Each keeps what it was given; what Revit works out from it
// (risers, riser height, tread depth) is the plainest value the kept levels, offsets and runs give.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    public abstract partial class EditScope : IDisposable
    {
        internal Document doc;
        internal long made = -1;
        internal bool done;
        /// <summary>
        /// The failures preprocessor is ignored in this stub and the commit always reports
        /// Committed, unlike Revit, which hands failures to the preprocessor and can end in another
        /// status.
        /// </summary>
        public TransactionStatus Commit(IFailuresPreprocessor p) { done = true; return TransactionStatus.Committed; }
        // A scope left without its commit takes back what was made in it.
        public void Dispose()
        {
            if (!done && doc?.Get(made) != null) doc.Delete(new ElementId(made));
            done = true;
        }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class StairsEditScope : EditScope
    {
        /// <summary>
        /// The name is ignored in this stub, unlike Revit, which uses it as the scope's transaction
        /// name.
        /// </summary>
        public StairsEditScope(Document doc, string name) { this.doc = doc; }
        public ElementId Start(ElementId baseLevelId, ElementId topLevelId)
        {
            var b = doc.Get(baseLevelId.v) as Level; var t = doc.Get(topLevelId.v) as Level;
            if (b == null || t == null || t.elevation <= b.elevation) throw new ArgumentException("The top level must be above the base level.");
            var type = doc.All<StairsType>().FirstOrDefault();
            var s = doc.Add(new Stairs { levelId = b.id, typeId = type?.id ?? -1 }, BuiltInCategory.OST_Stairs);
            s.Put(BuiltInParameter.STAIRS_BASE_LEVEL_PARAM, b.Id);
            s.Put(BuiltInParameter.STAIRS_TOP_LEVEL_PARAM, t.Id);
            s.Put(BuiltInParameter.STAIRS_BASE_OFFSET, 0.0);
            s.Put(BuiltInParameter.STAIRS_TOP_OFFSET, 0.0);
            made = s.id;
            return s.Id;
        }
    }

    public partial class Stairs : Element
    {
        public double BaseElevation { get { return ((doc.Get(E(BuiltInParameter.STAIRS_BASE_LEVEL_PARAM).v) as Level)?.elevation ?? 0) + D(BuiltInParameter.STAIRS_BASE_OFFSET); } }
        public double TopElevation { get { return ((doc.Get(E(BuiltInParameter.STAIRS_TOP_LEVEL_PARAM).v) as Level)?.elevation ?? 0) + D(BuiltInParameter.STAIRS_TOP_OFFSET); } }
        // The risers asked for, else as few as the type's highest riser allows.
        public int ActualRisersNumber
        {
            get
            {
                if (DesiredRisersNumber > 0) return DesiredRisersNumber;
                var max = (doc.Get(typeId) as StairsType)?.MaxRiserHeight ?? 0;
                return max > 0 ? Math.Max(1, (int)Math.Ceiling((TopElevation - BaseElevation) / max - 1e-9)) : 1;
            }
        }
        public double ActualRiserHeight { get { return (TopElevation - BaseElevation) / ActualRisersNumber; } }
        // The runs' length over their treads (one fewer than their risers).
        public double ActualTreadDepth
        {
            get
            {
                var runs = doc.All<StairsRun>().Where(r => r.hostId == id).ToList();
                int treads = runs.Sum(r => Math.Max(1, r.ActualRisersNumber - 1));
                return runs.Count > 0 ? runs.Sum(r => r.path.Length) / treads : (doc.Get(typeId) as StairsType)?.MinTreadDepth ?? 0;
            }
        }
        /// <summary>
        /// Always an empty list in this stub, unlike Revit, which returns the stairs' support
        /// elements.
        /// </summary>
        public ICollection<ElementId> GetStairsSupports() { return new List<ElementId>(); }
        public ICollection<ElementId> GetStairsRuns() { return doc.All<StairsRun>().Where(r => r.hostId == id).Select(r => r.Id).ToList(); }
        public ICollection<ElementId> GetStairsLandings() { return doc.All<StairsLanding>().Where(r => r.hostId == id).Select(r => r.Id).ToList(); }
        // Its box is its runs' and landings'.
        internal override IEnumerable<XYZ> Outline() { return GetStairsRuns().Concat(GetStairsLandings()).SelectMany(r => doc.Get(r.v).Shape()).OfType<Solid>().SelectMany(x => x.Points()); }
    }

    public partial class StairsRun : Element
    {
        internal Line path;
        public int ActualRisersNumber
        {
            get
            {
                var h = (doc.Get(hostId) as Stairs)?.ActualRiserHeight ?? 0;
                return h > 0 ? (int)Math.Round((TopElevation - BaseElevation) / h) : 0;
            }
        }
        public CurveLoop GetStairsPath() { return CurveLoop.Create(new List<Curve> { path }); }
        // A box along its path, its width across, from its base up to its top.
        internal override IEnumerable<GeometryObject> Shape()
        {
            var z = (doc.Get(hostId) as Stairs)?.BaseElevation ?? 0;
            var a = path.GetEndPoint(0); var b = path.GetEndPoint(1); var d = (b - a).Normalize();
            return new GeometryObject[] { Geometry.Slab(this, a, b, new XYZ(d.y, -d.x, 0) * (ActualRunWidth / 2), z + BaseElevation, z + TopElevation, -1) };
        }
        // A run from the stairs' base to its top until its heights are set.
        public static StairsRun CreateStraightRun(Document doc, ElementId stairsId, Line path, StairsRunJustification j)
        {
            if (!(doc.Get(stairsId.v) is Stairs s)) throw new ArgumentException("The stairs do not exist.");
            return doc.Add(new StairsRun { hostId = s.id, path = path, LocationLineJustification = j, StairsRunStyle = StairsRunStyle.Straight,
                TopElevation = s.TopElevation - s.BaseElevation }, BuiltInCategory.OST_StairsRuns);
        }
    }

    public partial class StairsLanding : Element
    {
        internal CurveLoop boundary;
        public CurveLoop GetFootprintBoundary() { return CurveLoop.Create(boundary.curves); }
        // Its loop, flat at its base.
        internal override IEnumerable<GeometryObject> Shape()
        {
            var z = ((doc.Get(hostId) as Stairs)?.BaseElevation ?? 0) + BaseElevation;
            var pts = boundary.curves.SelectMany(c => c.Tessellate().Skip(1)).Select(p => new XYZ(p.x, p.y, z)).ToList();
            return new GeometryObject[] { new Solid { faces = { new PlanarFace { pts = pts, reference = Reference.Face(this, 0) } } } };
        }
        public static StairsLanding CreateSketchedLanding(Document doc, ElementId stairsId, CurveLoop boundary, double baseElevation)
        {
            if (!(doc.Get(stairsId.v) is Stairs s)) throw new ArgumentException("The stairs do not exist.");
            if (boundary.IsOpen()) throw new ArgumentException("The landing's boundary is not closed.");
            return doc.Add(new StairsLanding { hostId = s.id, boundary = CurveLoop.Create(boundary.curves), BaseElevation = baseElevation }, BuiltInCategory.OST_StairsLandings);
        }
    }

    public partial class Railing : Element
    {
        internal CurveLoop path;
        public ElementId HostId { get { return new ElementId(hostId); } set { hostId = value.v; } }
        public void Flip() { Flipped = !Flipped; }
        public CurveLoop GetPath() { return CurveLoop.Create(path.curves); }
        /// <summary>
        /// Always an empty list in this stub, unlike Revit, which returns the ids of the railing's
        /// handrails.
        /// </summary>
        public IList<ElementId> GetHandRails() { return new List<ElementId>(); }
        // Upright faces along its path, from its base up to its top rail.
        internal override IEnumerable<GeometryObject> Shape()
        {
            var z0 = (Lvl?.elevation ?? 0) + D(BuiltInParameter.SCHEDULE_BASE_LEVEL_OFFSET_PARAM);
            var z1 = z0 + ((doc.Get(typeId) as RailingType)?.TopRailHeight ?? 0);
            var s = new Solid();
            foreach (var t in path.curves.Select(c => c.Tessellate()))
                for (int i = 1; i < t.Count; i++)
                    s.faces.Add(new PlanarFace { pts = new List<XYZ> { new XYZ(t[i - 1].x, t[i - 1].y, z0), new XYZ(t[i].x, t[i].y, z0), new XYZ(t[i].x, t[i].y, z1), new XYZ(t[i - 1].x, t[i - 1].y, z1) }, reference = Reference.Face(this, s.faces.Count) });
            return new GeometryObject[] { s };
        }
        public static Railing Create(Document doc, CurveLoop path, ElementId railingTypeId, ElementId baseLevelId)
        {
            if (!(doc.Get(railingTypeId.v) is RailingType)) throw new ArgumentException("The type is not a railing type.");
            if (!(doc.Get(baseLevelId.v) is Level)) throw new ArgumentException("The level does not exist.");
            if (path.NumberOfCurves() == 0) throw new ArgumentException("The path is empty.");
            var r = doc.Add(new Railing { path = CurveLoop.Create(path.curves), typeId = railingTypeId.v, levelId = baseLevelId.v }, BuiltInCategory.OST_StairsRailing);
            r.Put(BuiltInParameter.SCHEDULE_BASE_LEVEL_PARAM, baseLevelId);
            r.Put(BuiltInParameter.SCHEDULE_BASE_LEVEL_OFFSET_PARAM, 0.0);
            return r;
        }
    }
}
