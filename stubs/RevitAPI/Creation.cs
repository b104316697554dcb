using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
namespace Autodesk.Revit.Creation
{
public partial class Application
{
}

public partial class Document : ItemFactoryBase
{
    public SlabEdge NewSlabEdge(SlabEdgeType type, ReferenceArray refs) { throw new NotImplementedException(); }
    public ModelCurve NewAreaBoundaryLine(SketchPlane sp, Curve c, ViewPlan plan) { throw new NotImplementedException(); }
    public Area NewArea(ViewPlan plan, UV point) { throw new NotImplementedException(); }
    public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType st) { throw new NotImplementedException(); }
    public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType st) { throw new NotImplementedException(); }
    public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType st) { throw new NotImplementedException(); }
    public Opening NewOpening(Wall wall, XYZ pntStart, XYZ pntEnd) { throw new NotImplementedException(); }
    public ModelCurveArray NewRoomBoundaryLines(SketchPlane sp, CurveArray curves, View view) { throw new NotImplementedException(); }
    public Room NewRoom(Level level, UV point) { throw new NotImplementedException(); }
}

public partial class FamilyItemFactory : ItemFactoryBase
{
}

public partial class ItemFactoryBase
{
    public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType st) { throw new NotImplementedException(); }
}

}
