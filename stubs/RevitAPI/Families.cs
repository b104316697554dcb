// Stand-in for Revit's API (not Revit): families. A family document keeps its category, its types
// (FamilyManager) and its elements; loading it into a project makes a Family with one FamilySymbol
// per type, and keeps the family document's elements for its instances' geometry.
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
            var f = doc.Add(new Family { name = name, def = src }, src.famCat);
            foreach (var t in src.Types())
            {
                var s = doc.Add(new FamilySymbol { name = t.name, familyName = name, family = f.id }, src.famCat);
                foreach (var p in t.values) s.Named(p.Key, p.Value.st).Copy(p.Value);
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
        public void Activate() { active = true; }
    }

    public partial class Parameter
    {
        internal void Copy(Parameter p) { d = p.d; i = p.i; s = p.s; e = p.e; has = p.has; }
    }

    public partial class Document
    {
        internal List<FamilyType> types = new List<FamilyType>();
        internal IEnumerable<FamilyType> Types() { return types.Count > 0 ? types : new[] { new FamilyType { name = title } }; }
    }

    public partial class FamilyType
    {
        internal string name;
        internal Dictionary<string, Parameter> values = new Dictionary<string, Parameter>();
        public string Name { get { return name; } }
    }
}
