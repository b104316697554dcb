// Stand-in for Revit's API (not Revit): the types and members that the add-in calls, in Revit's namespaces;
// what the stand-in fills lives in the other files of this folder.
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
    public bool Flipped { get; internal set; }
    public ElementId TopRail { get; internal set; }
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
    /// <summary>
    /// The getter is internal in this stub, so callers cannot read the riser count back, unlike
    /// Revit, where DesiredRisersNumber can be read and written.
    /// </summary>
    public int DesiredRisersNumber { internal get; set; }
}

public enum StairsConstructionMethod { CastInPlace }

public partial class StairsEditScope : EditScope
{
}

public partial class StairsLanding : Element
{
    public double BaseElevation { get; internal set; }
}

public partial class StairsRun : Element
{
    public double ActualRunWidth { get; set; }
    public double BaseElevation { get; set; }
    public double TopElevation { get; set; }
    public StairsRunJustification LocationLineJustification { get; internal set; }
    public StairsRunStyle StairsRunStyle { get; internal set; }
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
