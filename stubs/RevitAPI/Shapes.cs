// Stand-in for Revit's API (not Revit): shapes. A DirectShape keeps the faces it was given (or its
// type's faces under the transform it was placed with), a free-form element keeps its solid, and a
// family type's geometry is what its family document shows in that type: forms, shapes and nested
// instances. Purge finds loaded families and types that nothing uses.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class TessellatedFace
    {
        internal List<XYZ> loop; internal long material;
        public TessellatedFace(IList<XYZ> outerLoop, ElementId materialId) { loop = outerLoop.ToList(); material = materialId.v; }
    }

    // Faces in connected sets; each set becomes one solid of the faces as given. A set said to be a
    // solid must close (each edge met once each way), or the build aborts.
    public partial class TessellatedShapeBuilder
    {
        readonly List<Tuple<bool, List<TessellatedFace>>> sets = new List<Tuple<bool, List<TessellatedFace>>>();
        TessellatedShapeBuilderResult result;
        public TessellatedShapeBuilder() { }
        public TessellatedShapeBuilderTarget Target { internal get; set; }
        public TessellatedShapeBuilderFallback Fallback { internal get; set; }
        public void OpenConnectedFaceSet(bool isSolid) { sets.Add(Tuple.Create(isSolid, new List<TessellatedFace>())); }
        public void AddFace(TessellatedFace f) { sets[sets.Count - 1].Item2.Add(f); }
        public void CloseConnectedFaceSet() { }
        public void Build()
        {
            var made = new List<GeometryObject>();
            foreach (var set in sets)
            {
                if (set.Item2.Count == 0) continue;
                if (set.Item1 && !Closed(set.Item2)) throw new InvalidOperationException("The faces do not close into a solid.");
                made.Add(new Solid { faces = set.Item2.Select(f => (Face)new PlanarFace { pts = f.loop.ToList(), material = f.material }).ToList() });
            }
            result = new TessellatedShapeBuilderResult { items = made, Outcome = TessellatedShapeBuilderOutcome.Solid };
        }
        public TessellatedShapeBuilderResult GetBuildResult() { return result; }
        static bool Closed(List<TessellatedFace> faces)
        {
            string K(XYZ p) { return Math.Round(p.x, 6) + "," + Math.Round(p.y, 6) + "," + Math.Round(p.z, 6); }
            var edges = new Dictionary<string, int>();
            foreach (var f in faces)
                for (int i = 0; i < f.loop.Count; i++)
                {
                    var k = K(f.loop[i]) + "|" + K(f.loop[(i + 1) % f.loop.Count]);
                    edges.TryGetValue(k, out var n); edges[k] = n + 1;
                }
            return edges.All(e => e.Value == 1 && edges.TryGetValue(string.Join("|", e.Key.Split('|').Reverse()), out var r) && r == 1);
        }
    }

    public partial class TessellatedShapeBuilderResult
    {
        internal List<GeometryObject> items = new List<GeometryObject>();
        public IList<GeometryObject> GetGeometricalObjects() { return items.ToList(); }
    }

    public partial class DirectShape : Element
    {
        internal List<GeometryObject> shape = new List<GeometryObject>();
        internal string definition;
        internal Transform placed;
        public static DirectShape CreateElement(Document doc, ElementId categoryId) { return doc.Add(new DirectShape(), (BuiltInCategory)categoryId.v); }
        public static DirectShape CreateElementInstance(Document doc, ElementId typeId, ElementId categoryId, string definitionId, Transform trf)
        {
            return doc.Add(new DirectShape { typeId = typeId.v, definition = definitionId, placed = trf }, (BuiltInCategory)categoryId.v);
        }
        // Model categories take shapes.
        public static bool IsValidCategoryId(ElementId categoryId, Document doc)
        {
            return Enum.IsDefined(typeof(BuiltInCategory), (int)categoryId.v) && Category.GetCategory(doc, categoryId)?.CategoryType == CategoryType.Model;
        }
        public void SetShape(IList<GeometryObject> shape) { this.shape = shape.ToList(); }
        public void SetTypeId(ElementId typeId) { this.typeId = typeId.v; }
        // An instance of a library definition shows its type's shape under its transform.
        internal override IEnumerable<GeometryObject> Shape()
        {
            if (placed == null) return shape;
            var t = doc.Get(DirectShapeLibrary.GetDirectShapeLibrary(doc).FindDefinitionType(definition).v) as DirectShapeType;
            return new GeometryObject[] { new GeometryInstance { tf = placed, symbol = new GeometryElement { items = t?.shape.ToList() ?? new List<GeometryObject>() } } };
        }
    }

    public partial class DirectShapeType : ElementType
    {
        internal List<GeometryObject> shape = new List<GeometryObject>();
        public void SetShape(IList<GeometryObject> shape) { this.shape = shape.ToList(); }
        public static DirectShapeType Create(Document doc, string name, ElementId categoryId)
        {
            return doc.Add(new DirectShapeType { name = name, familyName = "DirectShape" }, (BuiltInCategory)categoryId.v);
        }
    }

    // A document's definitions by key: the type each key names.
    public partial class DirectShapeLibrary
    {
        Dictionary<string, long> keys;
        public static DirectShapeLibrary GetDirectShapeLibrary(Document doc) { return new DirectShapeLibrary { keys = doc.shapeLib ?? (doc.shapeLib = new Dictionary<string, long>()) }; }
        public bool ContainsType(string key) { return keys.ContainsKey(key); }
        public ElementId FindDefinitionType(string key) { return new ElementId(key != null && keys.TryGetValue(key, out var t) ? t : -1); }
        public void AddDefinitionType(string key, ElementId typeId) { keys[key] = typeId.v; }
    }

    public partial class Document
    {
        internal Dictionary<string, long> shapeLib;
    }

    public partial class FreeFormElement : GenericForm
    {
        internal Solid solid;
        public static FreeFormElement Create(Document doc, Solid s) { return doc.Add(new FreeFormElement { solid = s, IsSolid = true }, doc.famCat); }
        internal override IEnumerable<GeometryObject> Shape() { return new GeometryObject[] { solid }; }
    }


    // What a family type shows: the elements of its family's document that are visible in that
    // type (nested instances showing their own type), their faces on the materials of the same name
    // in the document the type is loaded in.
    internal static class Looks
    {
        internal static GeometryElement Of(FamilySymbol sym) { return Of(sym, sym.doc); }
        static GeometryElement Of(FamilySymbol sym, Document into)
        {
            var g = new GeometryElement();
            var fdoc = sym?.Family?.def;
            if (fdoc == null) return g;
            foreach (var e in fdoc.elements.Values.OrderBy(x => x.id))
            {
                if (!Shown(e, sym)) continue;
                foreach (var s in e.Shape() ?? Enumerable.Empty<GeometryObject>())
                    g.items.Add(e is FamilyInstance n && s is GeometryInstance gi ? new GeometryInstance { tf = gi.tf, symbol = Of(n.Symbol, into) } : Into(s, fdoc, into));
            }
            return g;
        }
        // Hidden where its visibility follows a yes/no parameter that is off in the type, or is off.
        static bool Shown(Element e, FamilySymbol sym)
        {
            if (!e.pars.TryGetValue(BuiltInParameter.IS_VISIBLE_PARAM.ToString(), out var v)) return true;
            if (v.assoc != null) { var t = sym.LookupParameter(v.assoc); return t == null || !t.HasValue || t.AsInteger() != 0; }
            return !v.HasValue || v.AsInteger() != 0;
        }
        static GeometryObject Into(GeometryObject g, Document from, Document into)
        {
            if (!(g is Solid s)) return g;
            long M(long m) { var n = (from.Get(m) as Material)?.name; return n == null ? -1 : into.All<Material>().FirstOrDefault(x => x.name == n)?.id ?? -1; }
            return new Solid { faces = s.faces.OfType<PlanarFace>().Select(f => (Face)new PlanarFace { pts = f.pts, material = M(f.material) }).ToList() };
        }
    }

    // Purge: loaded families none of whose types is used, and their unused types. A type is used
    // when an element is of it, names it in a parameter or goes with it.
    public partial class PerformanceAdviser
    {
        static readonly Guid Unused = new Guid("e8c63650-70b7-435a-9010-ec97660c1bda");
        public static PerformanceAdviser GetPerformanceAdviser() { return new PerformanceAdviser(); }
        public IList<PerformanceAdviserRuleId> GetAllRuleIds() { return new List<PerformanceAdviserRuleId> { new PerformanceAdviserRuleId { Guid = Unused } }; }
        public IList<FailureMessage> ExecuteRules(Document doc, IList<PerformanceAdviserRuleId> rules)
        {
            var r = new List<FailureMessage>();
            if (!rules.Any(x => x.Guid == Unused)) return r;
            bool Used(Element t) { return doc.elements.Values.Any(e => e.typeId == t.id || e.Depends(t.id) || e.pars.Values.Any(p => p.st == StorageType.ElementId && p.e == t.id)); }
            var ids = new List<ElementId>();
            foreach (var f in doc.All<Family>().Where(f => f.def != null).ToList())
            {
                var syms = doc.All<FamilySymbol>().Where(s => s.family == f.id).ToList();
                var unused = syms.Where(s => !Used(s)).ToList();
                if (unused.Count == syms.Count) ids.Add(f.Id);
                ids.AddRange(unused.Select(s => s.Id));
            }
            if (ids.Count > 0) r.Add(new FailureMessage { ids = ids });
            return r;
        }
    }

    public partial class FailureMessage
    {
        internal List<ElementId> ids = new List<ElementId>();
        public ICollection<ElementId> GetFailingElements() { return ids.ToList(); }
    }
}
