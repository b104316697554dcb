// Stand-in for Revit's API (not Revit): families. A family document keeps its category, its
// parameters and types with their values (FamilyManager) and its elements; loading it into a project
// makes a Family with one FamilySymbol per type, and keeps the family document's elements for its
// instances' geometry.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Family : Element
    {
        internal Document def;
        internal static Family Load(Document doc, Document src, string name)
        {
            var f = doc.Add(new Family { name = name, def = src });
            foreach (var t in src.Types())
            {
                var s = doc.Add(new FamilySymbol { name = t.name, familyName = name, family = f.id }, src.famCat);
                // A type parameter's value goes to the symbol, on its built-in parameter where it has one.
                foreach (var p in t.values)
                {
                    var fp = src.Param(p.Key);
                    if (fp != null && fp.inst) continue;
                    (s.get_Parameter(fp?.bip ?? BuiltInParameter.INVALID) ?? s.Named(p.Key, p.Value.st, fp?.spec)).Copy(p.Value);
                }
            }
            return f;
        }
        public ISet<ElementId> GetFamilySymbolIds() { return new HashSet<ElementId>(doc.All<FamilySymbol>().Where(s => s.family == id).Select(s => s.Id)); }
    }

    public partial class FamilySymbol : ElementType
    {
        internal long family = -1;
        internal bool active;
        public Family Family { get { return doc.Get(family) as Family; } }
        public bool IsActive { get { return active; } }
        /// <summary>
        /// Activate only sets a flag here, with no open transaction needed and no regeneration,
        /// unlike Revit, which throws when it is called outside a transaction.
        /// </summary>
        public void Activate() { active = true; }
    }

    public partial class Parameter
    {
        internal void Copy(Parameter p) { d = p.d; i = p.i; s = p.s; e = p.e; has = p.has; }
        // The family parameter that drives this parameter.
        internal string assoc;
    }

    public partial class Document
    {
        internal List<FamilyType> types = new List<FamilyType>();
        internal List<FamilyParameter> fparams = new List<FamilyParameter>();
        internal FamilyType current;
        internal IEnumerable<FamilyType> Types() { return types.Count > 0 ? types : new[] { new FamilyType { name = title } }; }
        internal FamilyParameter Param(string name) { return fparams.FirstOrDefault(p => p.name == name); }
        public FamilyManager FamilyManager { get { return family ? new FamilyManager { doc = this } : null; } }
    }

    public partial class FamilyType
    {
        internal string name;
        // Values by parameter name.
        internal Dictionary<string, Parameter> values = new Dictionary<string, Parameter>();
        public string Name { get { return name; } }
    }

    public partial class FamilyParameter
    {
        internal string name, formula;
        internal StorageType st = StorageType.Double;
        internal ForgeTypeId spec;
        internal bool inst;
        internal BuiltInParameter bip = BuiltInParameter.INVALID;
        public string Formula { get { return formula; } }
        public StorageType StorageType { get { return st; } }
    }

    public partial class FamilyTypeSet : IEnumerable
    {
        internal List<FamilyType> items;
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    // A family document's parameters and types; values are set on the current type.
    public partial class FamilyManager
    {
        internal Document doc;
        public FamilyType CurrentType { get { return doc.current; } set { doc.current = value; } }
        public FamilyTypeSet Types { get { return new FamilyTypeSet { items = doc.types.ToList() }; } }
        public FamilyParameter get_Parameter(string name) { return doc.Param(name); }
        /// <summary>
        /// The group argument is ignored in this stub, while Revit puts the new parameter in that
        /// group; like the other changes here, it also needs no open transaction, where Revit
        /// requires one.
        /// </summary>
        public FamilyParameter AddParameter(string name, ForgeTypeId group, ForgeTypeId spec, bool isInstance)
        {
            if (doc.Param(name) != null) throw new ArgumentException("A parameter named " + name + " exists.");
            var p = new FamilyParameter { name = name, inst = isInstance, st = spec.Storage(), spec = spec };
            doc.fparams.Add(p);
            return p;
        }
        public void AssociateElementParameterToFamilyParameter(Parameter elementParameter, FamilyParameter familyParameter) { elementParameter.assoc = familyParameter?.name; }
        /// <summary>
        /// Each Set needs no open transaction here, unlike Revit, where a family document's values
        /// change only inside one.
        /// </summary>
        public void Set(FamilyParameter p, double v) { if (!Value(p).Set(v)) throw Wrong(p); }
        public void Set(FamilyParameter p, int v) { if (!Value(p).Set(v)) throw Wrong(p); }
        public void Set(FamilyParameter p, string v) { if (!Value(p).Set(v)) throw Wrong(p); }
        Parameter Value(FamilyParameter p)
        {
            var t = doc.current ?? throw new InvalidOperationException("The family has no current type.");
            if (!t.values.TryGetValue(p.name, out var q)) t.values[p.name] = q = new Parameter(null, p.name, p.st);
            return q;
        }
        static Exception Wrong(FamilyParameter p) { return new ArgumentException("The value does not suit the storage type of " + p.name + "."); }
        public void RenameCurrentType(string name)
        {
            if (doc.current == null) throw new InvalidOperationException("The family has no current type.");
            if (doc.types.Any(t => t != doc.current && t.name == name)) throw new ArgumentException("A type named " + name + " exists.");
            doc.current.name = name;
        }
        // A new type takes the current type's values and becomes current.
        public FamilyType NewType(string name)
        {
            if (doc.types.Any(t => t.name == name)) throw new ArgumentException("A type named " + name + " exists.");
            var n = new FamilyType { name = name };
            if (doc.current != null)
                foreach (var v in doc.current.values) { var q = new Parameter(null, v.Key, v.Value.st); q.Copy(v.Value); n.values[v.Key] = q; }
            doc.types.Add(n);
            return doc.current = n;
        }

        // What a family template holds: a door or window template has its Width and Height.
        internal static void Template(Document d)
        {
            var door = d.famCat == BuiltInCategory.OST_Doors;
            if (!door && d.famCat != BuiltInCategory.OST_Windows) return;
            d.fparams.Add(new FamilyParameter { name = "Width", bip = door ? BuiltInParameter.DOOR_WIDTH : BuiltInParameter.WINDOW_WIDTH });
            d.fparams.Add(new FamilyParameter { name = "Height", bip = door ? BuiltInParameter.DOOR_HEIGHT : BuiltInParameter.WINDOW_HEIGHT });
        }
    }
}
