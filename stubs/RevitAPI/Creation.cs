// Stand-in for Revit's API (not Revit): the types and members that the add-in calls, in Revit's namespaces;
// what the stand-in fills lives in the other files of this folder.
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
    public CategorySet NewCategorySet() { throw new NotImplementedException(); }
    public InstanceBinding NewInstanceBinding(CategorySet cats) { throw new NotImplementedException(); }
    public TypeBinding NewTypeBinding(CategorySet cats) { throw new NotImplementedException(); }
}

public partial class Document : ItemFactoryBase
{
    public RoomTag NewRoomTag(LinkElementId roomId, UV point, ElementId viewId) { throw new NotImplementedException(); }
    public SpotDimension NewSpotCoordinate(View view, Reference r, XYZ origin, XYZ bend, XYZ end, XYZ refPt, bool hasLeader) { throw new NotImplementedException(); }
    public SpotDimension NewSpotElevation(View view, Reference r, XYZ origin, XYZ bend, XYZ end, XYZ refPt, bool hasLeader) { throw new NotImplementedException(); }
    public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType st) { throw new NotImplementedException(); }
}

public partial class FamilyItemFactory : ItemFactoryBase
{
}

public partial class ItemFactoryBase
{
    public ReferencePlane NewReferencePlane(XYZ bubbleEnd, XYZ freeEnd, XYZ cutVec, View view) { throw new NotImplementedException(); }
    public Dimension NewDimension(View view, Line line, ReferenceArray refs) { throw new NotImplementedException(); }
    public Dimension NewDimension(View view, Line line, ReferenceArray refs, DimensionType type) { throw new NotImplementedException(); }
}

}
