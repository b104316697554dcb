// Stand-in for Revit's API (not Revit): the types and members that the add-in calls, in Revit's namespaces;
// what the stand-in fills lives in the other files of this folder.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
namespace Autodesk.Revit.DB.Analysis
{
public partial class PathOfTravel : Element
{
    public XYZ PathStart { get; internal set; }
    public XYZ PathEnd { get; internal set; }
    public void InsertWaypoint(XYZ point, int index) { throw new NotImplementedException(); }
    public void Update() { throw new NotImplementedException(); }
    public IList<XYZ> GetWaypoints() { throw new NotImplementedException(); }
    public static PathOfTravel Create(View view, XYZ start, XYZ end, out PathOfTravelCalculationStatus status) { throw new NotImplementedException(); }
}

public enum PathOfTravelCalculationStatus {  }

}
