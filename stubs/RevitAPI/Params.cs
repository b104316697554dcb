// Stand-in for Revit's API (not Revit): spec and group ids, the shared parameter file with its
// groups and definitions, a document's parameter bindings (a bound definition gives the elements of
// its categories a named parameter), phases and worksets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ForgeTypeId
    {
        internal string id;
        public ForgeTypeId(string typeId) { id = typeId; }
        public string TypeId { get { return id; } }
        // Two ids of one spec or group are equal.
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) { return ReferenceEquals(a, b) || a is object && b is object && a.id == b.id; }
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) { return !(a == b); }
        public override bool Equals(object o) { return this == o as ForgeTypeId; }
        public override int GetHashCode() { return (id ?? "").GetHashCode(); }
        // How a value of this spec is stored.
        internal StorageType Storage()
        {
            var s = id ?? "";
            return s.StartsWith("spec:string") ? StorageType.String
                : s.StartsWith("spec:bool") || s.StartsWith("spec:int") ? StorageType.Integer : StorageType.Double;
        }
    }

    public static partial class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("spec:length-1.0.0");
        public static partial class Boolean
        {
            public static ForgeTypeId YesNo { get; } = new ForgeTypeId("spec:bool-1.0.0");
        }
    }

    public static partial class GroupTypeId
    {
        public static ForgeTypeId Graphics { get; } = new ForgeTypeId("group:graphics-1.0.0");
        public static ForgeTypeId Data { get; } = new ForgeTypeId("group:data-1.0.0");
    }

    public static partial class SpecUtils
    {
        /// <summary>
        /// This stub lists only two specs, unlike Revit, whose GetAllSpecs lists every spec it
        /// knows.
        /// </summary>
        public static IList<ForgeTypeId> GetAllSpecs() { return new List<ForgeTypeId> { SpecTypeId.Length, SpecTypeId.Boolean.YesNo }; }
    }

    public static partial class ParameterUtils
    {
        /// <summary>
        /// This stub lists only two groups, unlike Revit, which lists every built-in parameter
        /// group.
        /// </summary>
        public static IList<ForgeTypeId> GetAllBuiltInGroups() { return new List<ForgeTypeId> { GroupTypeId.Data, GroupTypeId.Graphics }; }
    }

    // The shared parameter file: its groups and their definitions, while it is open.
    public partial class DefinitionFile
    {
        internal List<DefinitionGroup> groups = new List<DefinitionGroup>();
        public DefinitionGroups Groups { get { return new DefinitionGroups { file = this }; } }
    }

    public partial class DefinitionGroups
    {
        internal DefinitionFile file;
        public DefinitionGroup Create(string name)
        {
            if (file.groups.Any(g => g.name == name)) throw new ArgumentException("A group of that name exists.");
            var g = new DefinitionGroup { name = name };
            file.groups.Add(g);
            return g;
        }
    }

    public partial class DefinitionGroup
    {
        internal string name;
        internal List<Definition> defs = new List<Definition>();
        public Definitions Definitions { get { return new Definitions { group = this }; } }
    }

    public partial class Definitions
    {
        internal DefinitionGroup group;
        public Definition Create(ExternalDefinitionCreationOptions o)
        {
            if (group.defs.Any(d => d.name == o.name)) throw new ArgumentException("A definition of that name exists.");
            var d = new ExternalDefinition { name = o.name, spec = o.spec };
            group.defs.Add(d);
            return d;
        }
    }

    internal class ExternalDefinition : Definition { internal ForgeTypeId spec; }

    public partial class ExternalDefinitionCreationOptions
    {
        internal string name; internal ForgeTypeId spec;
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId spec) { this.name = name; this.spec = spec; }
    }

    public partial class CategorySet : IEnumerable
    {
        internal List<Category> items = new List<Category>();
        public bool IsEmpty { get { return items.Count == 0; } }
        public bool Insert(Category c) { if (items.Contains(c)) return false; items.Add(c); return true; }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public abstract partial class Binding { }
    public partial class InstanceBinding : ElementBinding { }
    public partial class TypeBinding : ElementBinding { }
    public abstract partial class ElementBinding : Binding
    {
        internal CategorySet cats;
        public CategorySet Categories { get { return cats; } }
    }

    // A definition bound to categories; id is that of its parameter.
    internal class Bound { internal InternalDefinition def; internal ElementBinding binding; internal long id; }

    public partial class BindingMap
    {
        internal Document doc;
        public bool Insert(Definition d, Binding b) { return Insert(d, b, GroupTypeId.Data); }
        public bool Insert(Definition d, Binding b, ForgeTypeId groupTypeId)
        {
            if (doc.bound.Any(x => x.def.name == d.Name)) return false;
            var eb = (ElementBinding)b;
            var spec = (d as ExternalDefinition)?.spec;
            doc.bound.Add(new Bound { def = new InternalDefinition { name = d.Name, spec = spec, group = groupTypeId }, binding = eb, id = doc.next++ });
            // The elements of its categories get the parameter: instances by an instance binding,
            // types by a type binding.
            var cats = new HashSet<long>(eb.cats.items.Select(c => c.id));
            foreach (var e in doc.elements.Values.Where(e => cats.Contains((long)e.cat) && (e is ElementType) == (b is TypeBinding)))
                e.Named(d.Name, spec?.Storage() ?? StorageType.Double);
            return true;
        }
    }

    public partial class DefinitionBindingMap : BindingMap
    {
        public DefinitionBindingMapIterator ForwardIterator() { return new DefinitionBindingMapIterator { items = doc.bound.ToList() }; }
    }

    public partial class DefinitionBindingMapIterator
    {
        internal List<Bound> items; internal int at = -1;
        public Definition Key { get { return items[at].def; } }
        public object Current { get { return items[at].binding; } }
        public bool MoveNext() { return ++at < items.Count; }
    }

    public partial class Phase : Element { }

    public partial class PhaseArray : IEnumerable
    {
        internal List<Phase> items;
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public partial class Workset
    {
        internal string name; internal int id;
        /// <summary>
        /// In this stub, every workset reports UserWorkset, unlike Revit, where Kind gives each
        /// workset's own kind, such as family, standard or view.
        /// </summary>
        public WorksetKind Kind { get { return WorksetKind.UserWorkset; } }
        public WorksetId Id { get { return new WorksetId(id); } }
        public string Name { get { return name; } }
        public static Workset Create(Document doc, string name)
        {
            if (!doc.IsWorkshared) throw new InvalidOperationException("The document is not workshared.");
            if (doc.worksets.Contains(name)) throw new ArgumentException("A workset of that name exists.");
            doc.worksets.Add(name);
            return new Workset { name = name, id = doc.worksets.Count };
        }
    }

    // A user workset's id is its place in the document's list, from 1.
    public partial class WorksetId
    {
        internal int v;
        internal WorksetId(int id) { v = id; }
        public int IntegerValue { get { return v; } }
        public static WorksetId InvalidWorksetId { get { return new WorksetId(-1); } }
        public override bool Equals(object o) { return o is WorksetId w && w.v == v; }
        public override int GetHashCode() { return v; }
        public static bool operator ==(WorksetId a, WorksetId b) { return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b); }
        public static bool operator !=(WorksetId a, WorksetId b) { return !(a == b); }
    }

    public partial class WorksetTable
    {
        internal Document doc;
        public Workset GetWorkset(WorksetId id)
        {
            return id.v >= 1 && id.v <= doc.worksets.Count ? new Workset { name = doc.worksets[id.v - 1], id = id.v } : null;
        }
    }

    public partial class FilteredWorksetCollector : IEnumerable<Workset>, IEnumerable
    {
        IEnumerable<Workset> q;
        public FilteredWorksetCollector(Document doc) { q = doc.worksets.Select((n, i) => new Workset { name = n, id = i + 1 }).ToList(); }
        /// <summary>
        /// Because Kind is fixed, filtering for UserWorkset keeps every workset here, and filtering
        /// for any other kind keeps none.
        /// </summary>
        public FilteredWorksetCollector OfKind(WorksetKind k) { q = q.Where(w => w.Kind == k); return this; }
        public IEnumerator<Workset> GetEnumerator() { return q.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public partial class Document
    {
        internal List<Bound> bound = new List<Bound>();
        public BindingMap ParameterBindings { get { return new DefinitionBindingMap { doc = this }; } }
        public PhaseArray Phases { get { return new PhaseArray { items = All<Phase>().OrderBy(p => p.id).ToList() }; } }
        public bool IsWorkshared { get { return worksets.Count > 0; } }
        public WorksetTable GetWorksetTable() { return new WorksetTable { doc = this }; }
        public WorksetId GetWorksetId(ElementId id)
        {
            var p = Get(id.v)?.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
            return p != null && p.HasValue ? new WorksetId(p.AsInteger()) : WorksetId.InvalidWorksetId;
        }
        // Levels and grids go on the first workset, every other element on the second.
        public void EnableWorksharing(string sharedLevelsAndGridsName, string userWorksetName)
        {
            if (IsWorkshared) throw new InvalidOperationException("The document is already workshared.");
            worksets.Add(sharedLevelsAndGridsName); worksets.Add(userWorksetName);
            foreach (var e in elements.Values.Where(e => !(e is ElementType)))
                e.Put(BuiltInParameter.ELEM_PARTITION_PARAM, e is Level || e is Grid ? 1 : 2);
        }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;

    public partial class Application
    {
        // The shared parameter file named by SharedParametersFilename, or null where there is none.
        public DefinitionFile OpenSharedParameterFile()
        {
            // This stub never reads the file: any existing file gives an empty DefinitionFile with
            // no groups, unlike Revit, which loads the groups and definitions the file holds.
            return string.IsNullOrEmpty(SharedParametersFilename) || !System.IO.File.Exists(SharedParametersFilename) ? null : new DefinitionFile();
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Application
    {
        public CategorySet NewCategorySet() { return new CategorySet(); }
        public InstanceBinding NewInstanceBinding(CategorySet cats) { return new InstanceBinding { cats = cats }; }
        public TypeBinding NewTypeBinding(CategorySet cats) { return new TypeBinding { cats = cats }; }
    }
}
