// Stand-in for Revit's API (not Revit): the in-memory model store. A Document keeps its elements by
// id, each element keeps what its creator gave it and its parameters, and SaveAs/Open write and read
// a document as JSON.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Autodesk.Revit.DB
{
    public class ElementId
    {
        internal long v;
        public ElementId(int id) { v = id; }
        public ElementId(long id) { v = id; }
        public ElementId(BuiltInCategory id) { v = (long)id; }
        public static ElementId InvalidElementId { get { return new ElementId(-1); } }
        public int IntegerValue { get { return (int)v; } }
        public long Value { get { return v; } }
        public override bool Equals(object o) { return o is ElementId e && e.v == v; }
        public override int GetHashCode() { return v.GetHashCode(); }
        public override string ToString() { return v.ToString(); }
        public static bool operator ==(ElementId a, ElementId b) { return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b); }
        public static bool operator !=(ElementId a, ElementId b) { return !(a == b); }
    }

    public partial class Element
    {
        internal Document doc;
        internal long id;
        internal string name = "";
        internal BuiltInCategory cat = BuiltInCategory.INVALID;
        internal long typeId = -1, levelId = -1, ownerViewId = -1, hostId = -1;
        internal Location loc;
        internal bool pinned;
        internal Dictionary<string, Parameter> pars = new Dictionary<string, Parameter>();

        public ElementId Id { get { return new ElementId(id); } }
        public virtual string Name { get { return name; } set { name = value; } }
        public Category Category { get { return doc?.Cat(cat); } }
        public Document Document { get { return doc; } }
        public bool IsValidObject { get { return doc != null && doc.elements.ContainsKey(id); } }
        public virtual ElementId LevelId { get { return new ElementId(levelId); } }
        public string UniqueId { get { return (doc?.uid ?? "") + "-" + id.ToString("x8"); } }
        public Location Location { get { return loc; } }
        public bool Pinned { get { return pinned; } set { pinned = value; } }
        public ElementId OwnerViewId { get { return new ElementId(ownerViewId); } }
        public ElementId GetTypeId() { return new ElementId(typeId); }
        public virtual ElementId ChangeTypeId(ElementId t) { typeId = t.v; return ElementId.InvalidElementId; }
        public ParameterSet Parameters
        {
            get
            {
                foreach (var b in Parameter.Owned(this)) get_Parameter(b);
                return new ParameterSet(pars.Values);
            }
        }
        public Parameter get_Parameter(BuiltInParameter p)
        {
            if (pars.TryGetValue(p.ToString(), out var q)) return q;
            if (!Parameter.Owned(this).Contains(p)) return null;
            return pars[p.ToString()] = new Parameter(this, p);
        }
        public Parameter LookupParameter(string name)
        {
            return pars.Values.FirstOrDefault(x => x.Definition.Name == name);
        }
        // A named parameter that a binding or a family gives this element.
        internal Parameter Named(string name, StorageType st, ForgeTypeId spec = null)
        {
            if (!pars.TryGetValue("#" + name, out var q)) pars["#" + name] = q = new Parameter(this, name, st) { spec = spec };
            return q;
        }
        internal double D(BuiltInParameter p) { return get_Parameter(p)?.AsDouble() ?? 0; }
        internal int I(BuiltInParameter p) { return get_Parameter(p)?.AsInteger() ?? 0; }
        internal ElementId E(BuiltInParameter p) { return get_Parameter(p)?.AsElementId() ?? ElementId.InvalidElementId; }
        internal void Put(BuiltInParameter p, object v)
        {
            var q = get_Parameter(p);
            if (q == null) return;
            if (v is double d) q.Set(d); else if (v is int i) q.Set(i); else if (v is string s) q.Set(s); else if (v is ElementId e) q.Set(e);
        }
        public virtual GeometryElement get_Geometry(Options o) { return Geometry.Of(this, o); }
        public virtual BoundingBoxXYZ get_BoundingBox(View v) { return Geometry.Box(this); }
        public IList<ElementId> GetDependentElements(ElementFilter filter)
        {
            return doc.elements.Values.Where(x => x.hostId == id || x.ownerViewId == id && x != this)
                .Where(x => filter == null || filter.Passes(x)).Select(x => x.Id).ToList();
        }
        public GeometryObject GetGeometryObjectFromReference(Reference r) { return r?.geom ?? Reference.Find(this, r); }
    }

    public partial class Document
    {
        internal Dictionary<long, Element> elements = new Dictionary<long, Element>();
        internal long next = 100000;
        internal string path = "", title = "", uid = Guid.NewGuid().ToString("N").Substring(0, 8);
        internal bool family;
        internal BuiltInCategory famCat = BuiltInCategory.OST_GenericModel;
        internal Dictionary<string, Category> cats = new Dictionary<string, Category>();
        internal List<string> worksets = new List<string>();
        [JsonIgnore] internal Autodesk.Revit.ApplicationServices.Application app;
        [JsonIgnore] internal Autodesk.Revit.Creation.Document create;
        [JsonIgnore] internal Autodesk.Revit.Creation.FamilyItemFactory famCreate;

        public Document() { }
        public string PathName { get { return path; } }
        public string Title { get { return title; } }
        public bool IsFamilyDocument { get { return family; } }
        public Autodesk.Revit.ApplicationServices.Application Application { get { return app; } }
        public Autodesk.Revit.Creation.Document Create { get { return create ?? (create = new Autodesk.Revit.Creation.Document { doc = this }); } }
        public Autodesk.Revit.Creation.FamilyItemFactory FamilyCreate { get { return famCreate ?? (famCreate = new Autodesk.Revit.Creation.FamilyItemFactory { doc = this }); } }
        public Settings Settings { get { return new Settings { doc = this }; } }
        public DisplayUnit DisplayUnitSystem { get; internal set; }

        internal T Add<T>(T e, BuiltInCategory c = BuiltInCategory.INVALID) where T : Element
        {
            e.doc = this; e.id = next++;
            if (e.pars == null) e.pars = new Dictionary<string, Parameter>();
            if (e.name == null) e.name = "";
            if (c != BuiltInCategory.INVALID) e.cat = c;
            elements[e.id] = e;
            return e;
        }
        internal Element Get(long id) { return elements.TryGetValue(id, out var e) ? e : null; }
        internal IEnumerable<T> All<T>() where T : Element { return elements.Values.OfType<T>(); }
        internal Category Cat(BuiltInCategory c)
        {
            if (c == BuiltInCategory.INVALID) return null;
            var key = ((long)c).ToString();
            if (!cats.TryGetValue(key, out var k)) cats[key] = k = new Category { id = (long)c, name = Category.NameOf(c), bic = c };
            return k;
        }

        public Element GetElement(ElementId id) { return id == null ? null : Get(id.v); }
        public Element GetElement(string uniqueId) { return elements.Values.FirstOrDefault(x => x.UniqueId == uniqueId); }
        public void Regenerate() { }
        public ICollection<ElementId> Delete(ElementId id)
        {
            var gone = new List<ElementId>();
            var e = Get(id.v);
            if (e == null) throw new ArgumentException("The element does not exist in the document.");
            Remove(e, gone);
            return gone;
        }
        void Remove(Element e, List<ElementId> gone)
        {
            if (!elements.Remove(e.id)) return;
            gone.Add(e.Id);
            foreach (var d in elements.Values.Where(x => x.hostId == e.id || x.ownerViewId == e.id || x.Depends(e.id)).ToList()) Remove(d, gone);
        }
        public bool Close(bool save)
        {
            if (save && !string.IsNullOrEmpty(path)) Store.Write(this, path);
            app?.Closed(this);
            return true;
        }
        public void SaveAs(string p, SaveAsOptions o)
        {
            if (System.IO.File.Exists(p) && o != null && !o.overwrite) throw new InvalidOperationException("The file already exists.");
            Store.Write(this, p);
            path = p; title = System.IO.Path.GetFileNameWithoutExtension(p);
        }
        public void SaveAs(string p) { SaveAs(p, new SaveAsOptions { OverwriteExistingFile = true }); }
        public bool LoadFamily(string p, out Family family)
        {
            family = null;
            if (!System.IO.File.Exists(p)) return false;
            var src = Store.Read(p);
            var name = System.IO.Path.GetFileNameWithoutExtension(p);
            if (All<Family>().Any(f => f.name == name)) return false;
            family = Family.Load(this, src, name);
            return true;
        }
    }

    // JSON of a whole document: every field of the stand-in's own objects, references kept.
    internal static class Store
    {
        class Fields : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type t)
            {
                if (t.Assembly != typeof(Store).Assembly) return base.GetSerializableMembers(t);
                var all = new List<MemberInfo>();
                for (var b = t; b != null && b != typeof(object); b = b.BaseType)
                    all.AddRange(b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => !f.IsDefined(typeof(JsonIgnoreAttribute)) && !typeof(Delegate).IsAssignableFrom(f.FieldType)));
                return all;
            }
            protected override JsonProperty CreateProperty(MemberInfo m, MemberSerialization ms)
            {
                var p = base.CreateProperty(m, ms);
                if (m.DeclaringType.Assembly == typeof(Store).Assembly) { p.Readable = true; p.Writable = true; p.PropertyName = m.DeclaringType.Name + "." + m.Name; }
                return p;
            }
            // The stand-in's own collections are kept by their fields, not as lists.
            protected override JsonContract CreateContract(Type t)
            {
                return t.Assembly == typeof(Store).Assembly && !t.IsEnum ? CreateObjectContract(t) : base.CreateContract(t);
            }
            protected override JsonObjectContract CreateObjectContract(Type t)
            {
                var c = base.CreateObjectContract(t);
                if (t.Assembly == typeof(Store).Assembly) { c.DefaultCreator = () => FormatterServices.GetUninitializedObject(t); c.DefaultCreatorNonPublic = false; }
                return c;
            }
        }
        static readonly JsonSerializerSettings S = new JsonSerializerSettings
        {
            ContractResolver = new Fields(),
            TypeNameHandling = TypeNameHandling.Auto,
            PreserveReferencesHandling = PreserveReferencesHandling.Objects,
            ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
        };
        internal static void Write(Document d, string path)
        {
            var dir = System.IO.Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
            System.IO.File.WriteAllText(path, JsonConvert.SerializeObject(d, typeof(Document), S));
        }
        internal static Document Read(string path)
        {
            var d = JsonConvert.DeserializeObject<Document>(System.IO.File.ReadAllText(path), S);
            d.path = path; d.title = System.IO.Path.GetFileNameWithoutExtension(path);
            return d;
        }
        // A deep copy of an element for another document (copy/paste, family load).
        internal static T Copy<T>(T o) where T : class
        {
            return (T)JsonConvert.DeserializeObject(JsonConvert.SerializeObject(o, typeof(object), S), typeof(object), S);
        }
    }

    public partial class Parameter
    {
        internal Element owner;
        internal BuiltInParameter bip = BuiltInParameter.INVALID;
        internal string name;
        internal StorageType st;
        internal double d; internal int i; internal string s; internal long e = -1;
        internal bool has;
        internal ForgeTypeId spec;
        internal Parameter(Element o, BuiltInParameter p) { owner = o; bip = p; st = Kinds[p].Item1; name = p.ToString(); }
        internal Parameter(Element o, string n, StorageType t) { owner = o; name = n; st = t; }

        public StorageType StorageType { get { return st; } }
        public bool IsReadOnly { get { return false; } }
        public bool HasValue { get { return has; } }
        public Definition Definition { get { return bip != BuiltInParameter.INVALID ? (Definition)new InternalDefinition { name = name, bip = bip } : new InternalDefinition { name = name, spec = spec }; } }
        public double AsDouble() { return st == StorageType.Integer ? i : d; }
        public int AsInteger() { return i; }
        public string AsString() { return st == StorageType.String ? s : null; }
        public ElementId AsElementId() { return new ElementId(e); }
        public bool Set(double v) { if (st != StorageType.Double) return false; d = v; return has = true; }
        public bool Set(int v) { if (st != StorageType.Integer) return false; i = v; return has = true; }
        public bool Set(string v) { if (st != StorageType.String) return false; s = v; return has = true; }
        public bool Set(ElementId v) { if (st != StorageType.ElementId) return false; e = v.v; return has = true; }

        // Which built-in parameters an element has: storage type and the kinds of element that carry it.
        static readonly Dictionary<BuiltInParameter, Tuple<StorageType, Type[]>> Kinds = new Dictionary<BuiltInParameter, Tuple<StorageType, Type[]>>();
        static void K(StorageType t, Type[] on, params BuiltInParameter[] ps) { foreach (var p in ps) Kinds[p] = Tuple.Create(t, on); }
        static Parameter()
        {
            var any = new[] { typeof(Element) };
            K(StorageType.String, any, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, BuiltInParameter.ALL_MODEL_MARK);
            K(StorageType.ElementId, any, BuiltInParameter.PHASE_CREATED, BuiltInParameter.PHASE_DEMOLISHED);
            K(StorageType.Integer, any, BuiltInParameter.ELEM_PARTITION_PARAM, BuiltInParameter.IS_VISIBLE_PARAM);
            K(StorageType.ElementId, any, BuiltInParameter.MATERIAL_ID_PARAM);
            var wall = new[] { typeof(Wall) };
            K(StorageType.Double, wall, BuiltInParameter.WALL_BASE_OFFSET, BuiltInParameter.WALL_USER_HEIGHT_PARAM, BuiltInParameter.WALL_TOP_OFFSET, BuiltInParameter.WALL_SINGLE_SLANT_ANGLE_FROM_VERTICAL,
                (BuiltInParameter)(-1019102), (BuiltInParameter)(-1019103));
            K(StorageType.ElementId, wall, BuiltInParameter.WALL_HEIGHT_TYPE);
            K(StorageType.Integer, wall, BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT, BuiltInParameter.WALL_KEY_REF_PARAM, BuiltInParameter.WALL_ATTR_ROOM_BOUNDING,
                BuiltInParameter.WALL_TOP_IS_ATTACHED, BuiltInParameter.WALL_BOTTOM_IS_ATTACHED, BuiltInParameter.WALL_CROSS_SECTION, (BuiltInParameter)(-1019110));
            K(StorageType.ElementId, new[] { typeof(WallType) }, BuiltInParameter.AUTO_PANEL_WALL, BuiltInParameter.AUTO_MULLION_BORDER1_GRID1, BuiltInParameter.AUTO_MULLION_BORDER1_GRID2,
                BuiltInParameter.AUTO_MULLION_BORDER2_GRID1, BuiltInParameter.AUTO_MULLION_BORDER2_GRID2);
            K(StorageType.Double, new[] { typeof(Floor) }, BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
            K(StorageType.Integer, new[] { typeof(Floor) }, BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL);
            K(StorageType.Double, new[] { typeof(Ceiling) }, BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM);
            K(StorageType.Double, new[] { typeof(RoofBase) }, BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM);
            var sym = new[] { typeof(FamilySymbol) };
            K(StorageType.Double, sym, BuiltInParameter.DOOR_WIDTH, BuiltInParameter.DOOR_HEIGHT, BuiltInParameter.WINDOW_WIDTH, BuiltInParameter.WINDOW_HEIGHT,
                BuiltInParameter.FAMILY_ROUGH_WIDTH_PARAM, BuiltInParameter.FAMILY_ROUGH_HEIGHT_PARAM, BuiltInParameter.CURTAIN_WALL_SYSPANEL_THICKNESS);
            K(StorageType.Double, new[] { typeof(MullionType) }, BuiltInParameter.RECT_MULLION_THICK, BuiltInParameter.RECT_MULLION_WIDTH1, BuiltInParameter.RECT_MULLION_WIDTH2, BuiltInParameter.CIRC_MULLION_RADIUS);
            var fi = new[] { typeof(FamilyInstance) };
            K(StorageType.Double, fi, BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM, BuiltInParameter.INSTANCE_ELEVATION_PARAM, BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM,
                BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM, BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM);
            K(StorageType.ElementId, fi, BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM, BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, BuiltInParameter.FAMILY_TOP_LEVEL_PARAM);
            K(StorageType.Integer, fi, BuiltInParameter.SLANTED_COLUMN_TYPE_PARAM);
            var sp = new[] { typeof(SpatialElement) };
            K(StorageType.String, sp, BuiltInParameter.ROOM_NAME, BuiltInParameter.ROOM_DEPARTMENT);
            K(StorageType.Integer, new[] { typeof(Area) }, BuiltInParameter.AREA_TYPE);
            var st = new[] { typeof(Autodesk.Revit.DB.Architecture.Stairs) };
            K(StorageType.ElementId, st, BuiltInParameter.STAIRS_BASE_LEVEL_PARAM, BuiltInParameter.STAIRS_TOP_LEVEL_PARAM);
            K(StorageType.Double, st, BuiltInParameter.STAIRS_BASE_OFFSET, BuiltInParameter.STAIRS_TOP_OFFSET);
            var sch = new[] { typeof(Autodesk.Revit.DB.Architecture.Stairs), typeof(Autodesk.Revit.DB.Architecture.Railing), typeof(FamilyInstance) };
            K(StorageType.ElementId, sch, BuiltInParameter.SCHEDULE_BASE_LEVEL_PARAM);
            K(StorageType.Double, sch, BuiltInParameter.SCHEDULE_BASE_LEVEL_OFFSET_PARAM);
            K(StorageType.Double, new[] { typeof(View) }, BuiltInParameter.VIEWER_BOUND_OFFSET_FAR);
            K(StorageType.ElementId, new[] { typeof(SweepType), typeof(SlabEdgeType) }, BuiltInParameter.PROFILE_PARAM);
            K(StorageType.Double, new[] { typeof(WallSweep) }, WallSweep.Distance);
            K(StorageType.Integer, new[] { typeof(Part) }, Part.ByOriginal);
            K(StorageType.ElementId, new[] { typeof(Part) }, Part.MaterialOf);
        }
        internal static IEnumerable<BuiltInParameter> Owned(Element e)
        {
            return Kinds.Where(k => k.Value.Item2.Any(t => t.IsInstanceOfType(e))).Select(k => k.Key);
        }
    }

    public class ParameterSet : IEnumerable
    {
        readonly List<Parameter> items;
        internal ParameterSet(IEnumerable<Parameter> p) { items = p.ToList(); }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public abstract partial class Definition
    {
        internal string name;
        public string Name { get { return name; } }
    }

    public partial class InternalDefinition : Definition
    {
        internal BuiltInParameter bip = BuiltInParameter.INVALID;
        internal ForgeTypeId spec, group;
        public BuiltInParameter BuiltInParameter { get { return bip; } }
        public ForgeTypeId GetDataType() { return spec ?? SpecTypeId.Length; }
        public ForgeTypeId GetGroupTypeId() { return group ?? GroupTypeId.Data; }
    }

    public class Category
    {
        internal long id;
        internal string name;
        internal BuiltInCategory bic;
        internal Color color = new Color(0, 0, 0);
        internal int? weight;
        internal long pattern = -1;
        internal Dictionary<string, Category> subs = new Dictionary<string, Category>();
        internal Category parent;
        public ElementId Id { get { return new ElementId(id); } }
        public string Name { get { return name; } }
        public CategoryNameMap SubCategories { get { return new CategoryNameMap(subs.Values); } }
        public bool AllowsBoundParameters { get { return CategoryType == CategoryType.Model; } }
        public bool IsTagCategory { get { return bic.ToString().EndsWith("Tags"); } }
        public CategoryType CategoryType { get { return Annotation.Contains(parent?.bic ?? bic) ? CategoryType.Annotation : CategoryType.Model; } }
        public Color LineColor { get { return color; } set { color = value; } }
        public static Category GetCategory(Document doc, ElementId id)
        {
            if (id.v < 0) return Enum.IsDefined(typeof(BuiltInCategory), (int)id.v) ? doc.Cat((BuiltInCategory)(int)id.v) : null;
            return doc.cats.Values.SelectMany(c => c.subs.Values).FirstOrDefault(c => c.id == id.v);
        }
        public static Category GetCategory(Document doc, BuiltInCategory id) { return doc.Cat(id); }
        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType t)
        {
            var doc = Owner; if (doc == null) return null;
            return doc.All<GraphicsStyle>().FirstOrDefault(x => x.catId == id) ?? doc.Add(new GraphicsStyle { catId = id, name = name });
        }
        [JsonIgnore] internal Document Owner;
        public ElementId GetLinePatternId(GraphicsStyleType t) { return new ElementId(pattern); }
        public void SetLinePatternId(ElementId i, GraphicsStyleType t) { pattern = i.v; }
        public int? GetLineWeight(GraphicsStyleType t) { return weight; }
        public void SetLineWeight(int w, GraphicsStyleType t) { weight = w; }

        static readonly HashSet<BuiltInCategory> Annotation = new HashSet<BuiltInCategory> {
            BuiltInCategory.OST_Dimensions, BuiltInCategory.OST_RoomTags, BuiltInCategory.OST_Grids, BuiltInCategory.OST_Levels,
            BuiltInCategory.OST_TitleBlocks, BuiltInCategory.OST_AreaSchemeLines };
        internal static string NameOf(BuiltInCategory c)
        {
            var s = c.ToString().Replace("OST_", "");
            return System.Text.RegularExpressions.Regex.Replace(s, "([a-z])([A-Z])", "$1 $2");
        }
    }

    public partial class GraphicsStyle : Element { internal long catId; public Category GraphicsStyleCategory { get { return Category.GetCategory(doc, new ElementId(catId)); } } }

    public class Categories : IEnumerable
    {
        internal Document doc;
        public Category this[BuiltInCategory key] { get { var c = doc.Cat(key); c.Owner = doc; return c; } }
        public Category NewSubcategory(Category parent, string name)
        {
            if (parent.subs.ContainsKey(name)) throw new ArgumentException("A subcategory of that name exists.");
            var c = new Category { id = doc.next++, name = name, parent = parent, Owner = doc };
            parent.subs[name] = c;
            return c;
        }
        public IEnumerator GetEnumerator()
        {
            return Enum.GetValues(typeof(BuiltInCategory)).Cast<BuiltInCategory>().Where(c => c != BuiltInCategory.INVALID)
                .Select(c => this[c]).GetEnumerator();
        }
    }

    public class CategoryNameMap : IEnumerable
    {
        readonly List<Category> items;
        internal CategoryNameMap(IEnumerable<Category> c) { items = c.ToList(); }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public partial class Settings
    {
        internal Document doc;
        public Categories Categories { get { return new Categories { doc = doc }; } }
    }

    public abstract partial class ElementFilter { internal abstract bool Passes(Element e); }
    public partial class ElementCategoryFilter : ElementFilter
    {
        readonly BuiltInCategory c;
        public ElementCategoryFilter(BuiltInCategory c) { this.c = c; }
        internal override bool Passes(Element e) { return e.cat == c; }
    }
    public partial class ElementClassFilter : ElementFilter
    {
        readonly Type t;
        public ElementClassFilter(Type t) { this.t = t; }
        internal override bool Passes(Element e) { return t.IsInstanceOfType(e); }
    }

    public class FilteredElementCollector : IEnumerable<Element>, IEnumerable
    {
        IEnumerable<Element> q;
        public FilteredElementCollector(Document doc) { q = doc.elements.Values.ToList(); }
        public FilteredElementCollector(Document doc, ElementId viewId)
        {
            var v = doc.Get(viewId.v) as View;
            q = doc.elements.Values.Where(e => e.ownerViewId == viewId.v
                || e.ownerViewId < 0 && !(e is ElementType) && !(e is View) && e.cat != BuiltInCategory.INVALID
                   && (v == null || !v.hidden.Contains((long)e.cat))).ToList();
        }
        public FilteredElementCollector OfClass(Type t) { q = q.Where(t.IsInstanceOfType); return this; }
        public FilteredElementCollector OfCategory(BuiltInCategory c) { q = q.Where(e => e.cat == c); return this; }
        public FilteredElementCollector WhereElementIsNotElementType() { q = q.Where(e => !(e is ElementType)); return this; }
        public FilteredElementCollector WhereElementIsElementType() { q = q.Where(e => e is ElementType); return this; }
        public int GetElementCount() { return q.Count(); }
        public ElementId FirstElementId() { return q.FirstOrDefault()?.Id ?? ElementId.InvalidElementId; }
        public ICollection<ElementId> ToElementIds() { return q.Select(e => e.Id).ToList(); }
        public IList<Element> ToElements() { return q.ToList(); }
        public IEnumerator<Element> GetEnumerator() { return q.OrderBy(e => e.id).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public partial class Transaction : IDisposable
    {
        readonly Document doc; readonly string name;
        TransactionStatus status = TransactionStatus.Uninitialized;
        FailureHandlingOptions opts = new FailureHandlingOptions();
        // The element table at Start, put back by RollBack; ids handed out since stay used.
        Dictionary<long, Element> kept;
        public Transaction(Document doc, string name) { this.doc = doc; this.name = name; }
        public TransactionStatus Start() { kept = new Dictionary<long, Element>(doc.elements); return status = TransactionStatus.Started; }
        public TransactionStatus Commit() { return status = TransactionStatus.Committed; }
        public TransactionStatus RollBack() { doc.elements = kept; return status = TransactionStatus.RolledBack; }
        public TransactionStatus GetStatus() { return status; }
        public string GetName() { return name; }
        public FailureHandlingOptions GetFailureHandlingOptions() { return opts; }
        public void SetFailureHandlingOptions(FailureHandlingOptions o) { opts = o; }
        public void Dispose() { }
    }

    public partial class FailureHandlingOptions
    {
        internal IFailuresPreprocessor pre;
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor p) { pre = p; return this; }
        public FailureHandlingOptions SetForcedModalHandling(bool b) { return this; }
        public FailureHandlingOptions SetClearAfterRollback(bool b) { return this; }
    }

    public partial class SaveAsOptions
    {
        internal bool overwrite;
        public bool OverwriteExistingFile { internal get { return overwrite; } set { overwrite = value; } }
        public bool Compact { internal get; set; }
        public int MaximumBackups { internal get; set; }
        public void SetWorksharingOptions(WorksharingSaveAsOptions o) { }
    }

    public enum TransactionStatus { Uninitialized, Started, Committed, RolledBack }
    public enum StorageType { None, Integer, Double, String, ElementId }
}
