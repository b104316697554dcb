// Stand-in for Revit's API (not Revit): family instances (their symbol, host, point, level, flips
// and parameters, and their family's solids as geometry) and openings cut in walls.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public partial class FamilyInstance : Element
    {
        internal bool facing, hand;
        public FamilySymbol Symbol { get { return doc.Get(typeId) as FamilySymbol; } }
        public Element Host { get { return doc.Get(hostId); } }
        public bool FacingFlipped { get { return facing; } }
        public bool HandFlipped { get { return hand; } }
        public bool flipFacing() { facing = !facing; return true; }
        public bool flipHand() { hand = !hand; return true; }

        // An instance of a symbol at a point: it takes its family's instance parameters with the
        // symbol's type values.
        internal static FamilyInstance Place(Document doc, XYZ point, FamilySymbol symbol, Element host, Level level)
        {
            var fi = doc.Add(new FamilyInstance { typeId = symbol.id, hostId = host?.id ?? -1, levelId = level?.id ?? -1, loc = new LocationPoint { point = point } }, symbol.cat);
            var def = symbol.Family?.def;
            if (def == null) return fi;
            var type = def.types.FirstOrDefault(t => t.name == symbol.name);
            foreach (var fp in def.fparams.Where(p => p.inst))
            {
                var q = fi.get_Parameter(fp.bip) ?? fi.Named(fp.name, fp.st, fp.spec);
                if (type != null && type.values.TryGetValue(fp.name, out var v)) q.Copy(v);
            }
            return fi;
        }

        // The family's solids, placed at the point: across the host wall's direction (or turned by
        // the rotation), each flip turning its axis round.
        internal override IEnumerable<GeometryObject> Shape()
        {
            var def = Symbol?.Family?.def;
            var lp = loc as LocationPoint;
            if (def == null || lp == null) return null;
            var g = Looks.Of(Symbol);
            if (g == null || g.items.Count == 0) return null;
            var x = new XYZ(Math.Cos(lp.rotation), Math.Sin(lp.rotation), 0);
            if (Host?.loc is LocationCurve lc) x = lc.curve.ComputeDerivatives(lc.curve.Project(lp.point).Parameter, false).BasisX.Normalize();
            var y = XYZ.BasisZ.CrossProduct(x);
            var tf = new Transform { o = lp.point, bx = hand ? -x : x, by = facing ? -y : y, bz = XYZ.BasisZ };
            return new GeometryObject[] { new GeometryInstance { tf = tf, symbol = g } };
        }
    }

    public partial class Family
    {
        // A family document's own family: its category is the document's.
        public Category FamilyCategory { internal get { return doc.Cat(cat); } set { cat = value.bic; doc.famCat = value.bic; } }
    }

    public partial class Document
    {
        public Family OwnerFamily { get { return family ? All<Family>().FirstOrDefault(f => f.def == null) : null; } }
    }

    // A rectangular hole through a wall between two corners.
    public partial class Opening : Element
    {
        internal XYZ lo, hi;
    }
}

namespace Autodesk.Revit.Creation
{
    public partial class Document
    {
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType st)
        {
            return FamilyInstance.Place(doc, location, symbol, host, level);
        }
        // A column stands from its level to the next level up (or its own where none is above).
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType st)
        {
            var fi = FamilyInstance.Place(doc, location, symbol, null, level);
            fi.StructuralType = st;
            if (st == StructuralType.Column)
            {
                var top = doc.All<Level>().Where(l => l.elevation > level.elevation).OrderBy(l => l.elevation).FirstOrDefault() ?? level;
                fi.Put(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, level.Id); fi.Put(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, top.Id);
                fi.Put(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM, 0.0); fi.Put(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM, 0.0);
            }
            return fi;
        }
        // A beam along its curve, on its reference level.
        public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType st)
        {
            var fi = FamilyInstance.Place(doc, curve.GetEndPoint(0), symbol, null, level);
            fi.loc = new LocationCurve { curve = curve };
            fi.StructuralType = st;
            fi.Put(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM, level.Id);
            return fi;
        }
        public Opening NewOpening(Wall wall, XYZ pntStart, XYZ pntEnd)
        {
            return doc.Add(new Opening { hostId = wall.id, levelId = wall.levelId, lo = pntStart, hi = pntEnd });
        }
    }

    public partial class ItemFactoryBase
    {
        // A nested instance in a family document.
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType st)
        {
            return FamilyInstance.Place(doc, location, symbol, null, null);
        }
    }
}
