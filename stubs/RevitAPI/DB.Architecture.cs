using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
namespace Autodesk.Revit.DB.Architecture
{
public partial class Railing : Element
{
    public ElementId HostId { get; set; }
    public bool Flipped { get; internal set; }
    public ElementId TopRail { get; internal set; }
    public void Flip() { throw new NotImplementedException(); }
    public CurveLoop GetPath() { throw new NotImplementedException(); }
    public IList<ElementId> GetHandRails() { throw new NotImplementedException(); }
    public static Railing Create(Document doc, CurveLoop path, ElementId railingTypeId, ElementId baseLevelId) { throw new NotImplementedException(); }
}

public partial class RailingType : ElementType
{
    public double TopRailHeight { get; set; }
}

public partial class Room : SpatialElement
{
    public Level UpperLimit { get; set; }
    public double LimitOffset { get; set; }
    public double BaseOffset { get; set; }
}



public partial class Stairs : Element
{
    public int ActualRisersNumber { get; internal set; }
    public double ActualRiserHeight { get; internal set; }
    public double ActualTreadDepth { get; internal set; }
    public double BaseElevation { get; internal set; }
    public double TopElevation { get; internal set; }
    public int DesiredRisersNumber { internal get; set; }
    public ICollection<ElementId> GetStairsSupports() { throw new NotImplementedException(); }
    public ICollection<ElementId> GetStairsRuns() { throw new NotImplementedException(); }
    public ICollection<ElementId> GetStairsLandings() { throw new NotImplementedException(); }
}

public enum StairsConstructionMethod { CastInPlace }

public partial class StairsEditScope : EditScope
{
    public StairsEditScope(Document doc, string name) { }
    public ElementId Start(ElementId baseLevelId, ElementId topLevelId) { throw new NotImplementedException(); }
}

public partial class StairsLanding : Element
{
    public double BaseElevation { get; internal set; }
    public CurveLoop GetFootprintBoundary() { throw new NotImplementedException(); }
    public static StairsLanding CreateSketchedLanding(Document doc, ElementId stairsId, CurveLoop boundary, double baseElevation) { throw new NotImplementedException(); }
}

public partial class StairsRun : Element
{
    public double ActualRunWidth { get; set; }
    public double BaseElevation { get; set; }
    public double TopElevation { get; set; }
    public int ActualRisersNumber { get; internal set; }
    public StairsRunJustification LocationLineJustification { get; internal set; }
    public StairsRunStyle StairsRunStyle { get; internal set; }
    public CurveLoop GetStairsPath() { throw new NotImplementedException(); }
    public static StairsRun CreateStraightRun(Document doc, ElementId stairsId, Line path, StairsRunJustification j) { throw new NotImplementedException(); }
}

public enum StairsRunJustification {  }

public enum StairsRunStyle { Straight }

public partial class StairsType : ElementType
{
    public StairsConstructionMethod ConstructionMethod { get; internal set; }
    public double MaxRiserHeight { get; set; }
    public double MinTreadDepth { get; set; }
}


}

namespace Autodesk.Revit.DB.Architecture
{
public partial class SiteSubRegion
{
}

public partial class TopographySurface
{
}
}
