// Stand-in for Revit's API (not Revit): the types and members that the add-in calls, in Revit's namespaces;
// what the stand-in fills lives in the other files of this folder.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
namespace Autodesk.Revit.DB
{

public partial class Area : SpatialElement
{
}

public partial class AreaScheme : Element
{
}

public partial class BasicFileInfo
{
    public LanguageType LanguageWhenSaved { get; internal set; }
    /// <summary>
    /// Throws NotImplementedException here, unlike Revit, which reads the stored information of a
    /// saved file without opening it.
    /// </summary>
    public static BasicFileInfo Extract(string path) { throw new NotImplementedException(); }
}

public partial class BoundarySegment
{
}

public enum BuiltInCategory { INVALID = -1, OST_AreaSchemeLines = -2000001, OST_Areas = -2003200, OST_Ceilings = -2000003, OST_Cornices = -2000004, OST_CurtaSystem = -2000005, OST_CurtainWallMullions = -2000006, OST_CurtainWallPanels = -2000170, OST_Dimensions = -2000008, OST_Doors = -2000009, OST_EdgeSlab = -2000010, OST_Fascia = -2000011, OST_Floors = -2000012, OST_GenericModel = -2000013, OST_Grids = -2000014, OST_Gutter = -2000015, OST_Levels = -2000016, OST_Lines = -2000017, OST_Mass = -2000018, OST_Parts = -2000019, OST_ProfileFamilies = -2003000, OST_RailingHandRail = -2000021, OST_RailingSupport = -2000022, OST_RailingTermination = -2000023, OST_RailingTopRail = -2000024, OST_RoofSoffit = -2000025, OST_Roofs = -2000026, OST_RoomSeparationLines = -2000027, OST_RoomTags = -2000028, OST_Rooms = -2000029, OST_Stairs = -2000030, OST_StairsLandings = -2000031, OST_StairsRailing = -2000032, OST_StairsRailingBaluster = -2000033, OST_StairsRuns = -2000034, OST_StairsSupports = -2000035, OST_TitleBlocks = -2000036, OST_Walls = -2000037, OST_Windows = -2000038, OST_StructuralColumns = -2001330, OST_StructuralFraming = -2001320, OST_Reveals = -2000041, OST_Furniture = -2000420, OST_Sheets = -2003100, OST_Views = -2000279, OST_FurnitureSystems = -2002001, OST_Casework = -2002002, OST_PlumbingFixtures = -2002003, OST_LightingFixtures = -2002004, OST_SpecialityEquipment = -2002005, OST_Planting = -2002006, OST_Entourage = -2002007, OST_Parking = -2002008, OST_MechanicalEquipment = -2002009, OST_ElectricalFixtures = -2002010, OST_ElectricalEquipment = -2002011, OST_Columns = -2002012, OST_Site = -2002013, OST_DuctTerminal = -2002014, OST_FoodServiceEquipment = -2002015, OST_StructConnections = -2002016, OST_Signage = -2002017, OST_MedicalEquipment = -2002018, OST_AudioVisualDevices = -2002019, OST_FireAlarmDevices = -2002020, OST_DataDevices = -2002021, OST_CommunicationDevices = -2002022, OST_SecurityDevices = -2002023, OST_NurseCallDevices = -2002024, OST_TelephoneDevices = -2002025, OST_LightingDevices = -2002026, OST_Sprinklers = -2002027, OST_PlumbingEquipment = -2002028, OST_FireProtection = -2002029, OST_Hardscape = -2002030, OST_VerticalCirculation = -2002031, OST_Roads = -2002032, OST_TemporaryStructure = -2002033, OST_Topography = -2001340 }

/// <summary>
/// Members after INVALID count up from 0 here, while every Revit built-in parameter is a negative
/// number, so integer values that are stored or compared differ from Revit's.
/// </summary>
public enum BuiltInParameter { INVALID = -1, ALL_MODEL_INSTANCE_COMMENTS, AUTO_PANEL_WALL, ALL_MODEL_MARK, AREA_TYPE, AUTO_MULLION_BORDER1_GRID1, AUTO_MULLION_BORDER1_GRID2, AUTO_MULLION_BORDER2_GRID1, AUTO_MULLION_BORDER2_GRID2, CEILING_HEIGHTABOVELEVEL_PARAM, CIRC_MULLION_RADIUS, CURTAIN_WALL_SYSPANEL_THICKNESS, DOOR_HEIGHT, DOOR_WIDTH, ELEM_PARTITION_PARAM, FAMILY_BASE_LEVEL_OFFSET_PARAM, FAMILY_BASE_LEVEL_PARAM, FAMILY_ROUGH_HEIGHT_PARAM, FAMILY_ROUGH_WIDTH_PARAM, FAMILY_TOP_LEVEL_OFFSET_PARAM, FAMILY_TOP_LEVEL_PARAM, FLOOR_HEIGHTABOVELEVEL_PARAM, FLOOR_PARAM_IS_STRUCTURAL, INSTANCE_ELEVATION_PARAM, INSTANCE_FREE_HOST_OFFSET_PARAM, INSTANCE_REFERENCE_LEVEL_PARAM, INSTANCE_SILL_HEIGHT_PARAM, IS_VISIBLE_PARAM, MATERIAL_ID_PARAM, PHASE_CREATED, PHASE_DEMOLISHED, RECT_MULLION_THICK, RECT_MULLION_WIDTH1, RECT_MULLION_WIDTH2, ROOF_LEVEL_OFFSET_PARAM, ROOM_DEPARTMENT, ROOM_NAME, SCHEDULE_BASE_LEVEL_OFFSET_PARAM, SCHEDULE_BASE_LEVEL_PARAM, SLANTED_COLUMN_TYPE_PARAM, STAIRS_BASE_LEVEL_PARAM, STAIRS_BASE_OFFSET, STAIRS_TOP_LEVEL_PARAM, STAIRS_TOP_OFFSET, VIEWER_BOUND_OFFSET_FAR, WALL_ATTR_ROOM_BOUNDING, WALL_BASE_OFFSET, WALL_BOTTOM_IS_ATTACHED, WALL_HEIGHT_TYPE, WALL_KEY_REF_PARAM, WALL_STRUCTURAL_SIGNIFICANT, WALL_TOP_IS_ATTACHED, WALL_TOP_OFFSET, WALL_USER_HEIGHT_PARAM, WINDOW_HEIGHT, WINDOW_WIDTH, PROFILE_PARAM, WALL_CROSS_SECTION = -1019100, WALL_SINGLE_SLANT_ANGLE_FROM_VERTICAL = -1019101 }

public enum CategoryType { Model, Annotation }

public enum CurveElementType { ModelCurve, DetailCurve }

public enum DimensionShape {  }

public enum DimensionStyleType { Linear, SpotCoordinate, SpotElevation }

public partial class DirectShape : Element
{
    /// <summary>
    /// Both getters are internal in this stub, so callers cannot read these values back, unlike
    /// Revit, where ApplicationId and ApplicationDataId can be read and written.
    /// </summary>
    public string ApplicationId { internal get; set; }
    public string ApplicationDataId { internal get; set; }
}

public enum DisplayStyle {  }

public enum DisplayUnit { METRIC, IMPERIAL }

public enum DistanceMeasuredFrom {  }

public enum DuplicateTypeAction { UseDestinationTypes }

public partial class DuplicateTypeNamesHandlerArgs
{
}

public abstract partial class EditScope : System.IDisposable
{
}

public enum ElementReferenceType { REFERENCE_TYPE_NONE, REFERENCE_TYPE_LINEAR, REFERENCE_TYPE_SURFACE }

public enum ElementTypeGroup { TextNoteType }

public enum EndCapCondition { NoEndCap }

public partial class FailureMessageAccessor
{
    /// <summary>
    /// Every method of this accessor throws NotImplementedException here, where Revit reports the
    /// failure's severity, description, resolutions and failing elements.
    /// </summary>
    public FailureSeverity GetSeverity() { throw new NotImplementedException(); }
    public string GetDescriptionText() { throw new NotImplementedException(); }
    public bool HasResolutions() { throw new NotImplementedException(); }
    public ICollection<ElementId> GetFailingElementIds() { throw new NotImplementedException(); }
}

/// <summary>
/// Only two results are defined here, while Revit also has ProceedWithRollBack and
/// WaitForUserInput.
/// </summary>
public enum FailureProcessingResult { Continue, ProceedWithCommit }

/// <summary>
/// Only Warning is defined here, while Revit's enumeration also has None, Error and
/// DocumentCorruption.
/// </summary>
public enum FailureSeverity { Warning }

public partial class FailuresAccessor
{
    /// <summary>
    /// All four methods throw NotImplementedException here, where Revit lists, deletes, resolves
    /// and removes elements for the failures of the transaction being processed.
    /// </summary>
    public IList<FailureMessageAccessor> GetFailureMessages() { throw new NotImplementedException(); }
    public void DeleteWarning(FailureMessageAccessor m) { throw new NotImplementedException(); }
    public void ResolveFailure(FailureMessageAccessor m) { throw new NotImplementedException(); }
    public void DeleteElements(IList<ElementId> ids) { throw new NotImplementedException(); }
}

public partial class FamilyInstance : Element
{
    public Element SuperComponent { get; internal set; }
    public StructuralType StructuralType { get; internal set; }
    /// <summary>
    /// Both reference methods throw NotImplementedException here, unlike Revit, which classifies a
    /// reference and lists an instance's references of a given kind.
    /// </summary>
    public FamilyInstanceReferenceType GetReferenceType(Reference r) { throw new NotImplementedException(); }
    public IList<Reference> GetReferences(FamilyInstanceReferenceType t) { throw new NotImplementedException(); }
}

public enum FamilyInstanceReferenceType { NotAReference, StrongReference, WeakReference }

public partial class FilledRegionType : ElementType
{
}

public partial class GenericForm : Element
{
    public bool IsSolid { get; internal set; }
}

public enum GraphicsStyleType { Projection }

public interface IDuplicateTypeNamesHandler
{
    DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args);
}

public interface IFailuresPreprocessor
{
    FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
}

public enum LanguageType {  }

public partial class LinePatternElement : Element
{
}

public enum MaterialFunctionAssignment { Structure, Membrane, Substrate, Insulation, Finish1, Finish2, StructuralDeck }

public partial class MullionType : FamilySymbol
{
}

public partial class Opening : Element
{
}

public enum OpeningWrappingCondition { None }

public partial class Panel : FamilyInstance
{
}

public partial class Part : Element
{
    public bool Excluded { get; set; }
}

public partial class PartMaker : Element
{
}

public partial class PartMakerMethodToDivideVolumes
{
    public double DivisionGap { get; set; }
    public ElementId DivisionRuleId { get; internal set; }
    public ElementId ProfileType { get; internal set; }
}

public enum PartsVisibility {  }

public partial class PerformanceAdviserRuleId
{
    public System.Guid Guid { get; internal set; }
}

public partial class SlabEdge : HostObject
{
    public double HorizontalOffset { get; set; }
    public double VerticalOffset { get; set; }
    public double Angle { get; set; }
}

public partial class SlabEdgeType : HostObjAttributes
{
}

public partial class SpatialElement : Element
{
}

public enum SpatialElementBoundaryLocation {  }

public partial class SpatialElementBoundaryOptions
{
    public SpatialElementBoundaryOptions() { }
}

public enum SpatialElementType { Room }

public partial class SpotDimensionType : DimensionType
{
}

public enum TagMode { TM_ADDBY_CATEGORY, TM_ADDBY_MULTICATEGORY }

public enum TagOrientation { Horizontal, Vertical }

public enum TemporaryViewMode { TemporaryHideIsolate }

public enum TessellatedShapeBuilderFallback { Abort }

public enum TessellatedShapeBuilderOutcome { Solid }

public partial class TessellatedShapeBuilderResult
{
    public TessellatedShapeBuilderOutcome Outcome { get; internal set; }
}

public enum TessellatedShapeBuilderTarget { Solid }

public partial class TextNoteType : ElementType
{
}

public enum UnitSystem { Imperial, Metric }

public enum ViewDetailLevel { Fine }

public enum ViewFamily { CeilingPlan, Elevation, FloorPlan, Section, ThreeDimensional }

public partial class ViewFamilyType : ElementType
{
    public ViewFamily ViewFamily { get; internal set; }
}

public partial class ViewPlan : View
{

}

public enum ViewType { AreaPlan, CeilingPlan, Elevation, FloorPlan, Schedule, Section, ThreeD, DrawingSheet }

public enum WallKind { Basic, Curtain }

public enum WallSide {  }

public partial class WallSweepInfo
{
    public WallSweepType WallSweepType { get; internal set; }
    public double Distance { get; set; }
    public double WallOffset { get; set; }
    public double DefaultSetback { get; set; }
    public bool IsProfileFlipped { get; set; }
    public bool CutsWall { get; set; }
    public bool IsCutByInserts { get; set; }
    public ElementId ProfileId { get; set; }
    public DistanceMeasuredFrom DistanceMeasuredFrom { get; set; }
    public WallSide WallSide { get; set; }
    public ElementId MaterialId { get; set; }
    public bool IsVertical { get; internal set; }
}

public enum WallSweepType { Sweep, Reveal }

public enum WorksetKind { UserWorkset }

public partial class WorksharingSaveAsOptions
{
    public WorksharingSaveAsOptions() { }
    /// <summary>
    /// The getter is internal here, so the setting cannot be read back, unlike Revit, where
    /// SaveAsCentral can be read and written.
    /// </summary>
    public bool SaveAsCentral { internal get; set; }
}

}
namespace Autodesk.Revit.DB
{
}

namespace Autodesk.Revit.DB
{
public partial class Arc
{
}

public partial class BasePoint
{
}

public partial class BoundingBoxXYZ
{
}

public partial class Ceiling
{
}

public partial class Color
{
}

public partial class CompoundStructure
{
}

public partial class CompoundStructureLayer
{
}

public partial class CopyPasteOptions
{
}

public abstract partial class Curve
{
}

public partial class CurveArrArray
{
}

public partial class CurveArray
{
}

public partial class CurveElement
{
}

public partial class CurveLoop
{
}

public abstract partial class Definition
{
}

public partial class Document
{

}

public partial class Edge
{
}

public partial class EdgeArray
{
}

public partial class EdgeArrayArray
{
}

public partial class Element
{
}

public partial class ElementCategoryFilter
{
}

public partial class ElementClassFilter
{
}

public static partial class ElementTransformUtils
{
}

public partial class ElementType
{
}

public abstract partial class Face
{
}

public partial class FaceArray
{
}

public partial class FailureHandlingOptions
{
}

public partial class Family
{
}

public partial class FamilySymbol
{
}

public partial class FamilyType
{
}

public partial class Floor
{
}

public partial class FloorType
{
}

public partial class FootPrintRoof
{
}

public partial class GeometryElement
{
}

public partial class GeometryInstance
{
}

public partial class Grid
{
}

public partial class InternalDefinition
{
}

public partial class IntersectionResult
{
}

public partial class Level
{
}

public partial class Line
{
}

public partial class LocationCurve
{
}

public partial class LocationPoint
{
}

public partial class Material
{
}

public partial class Mesh
{
}

public partial class MeshTriangle
{
}

public partial class ModelCurveArrArray
{
}

public partial class ModelCurveArray
{
}

public partial class Options
{
}

public partial class Parameter
{
}

public partial class Plane
{
}

public partial class ProjectLocation
{
}

public partial class ProjectPosition
{
}

public partial class Reference
{
}

public partial class ReferenceArray
{
}

public partial class RoofBase
{
}

public partial class SaveAsOptions
{
    public SaveAsOptions() { }
}

public partial class Settings
{
}

public partial class Sketch
{
}

public partial class SketchPlane
{
}

public partial class SlabShapeEditor
{
}

public partial class SlabShapeVertex
{
}

public partial class SlabShapeVertexArray
{
}

public partial class Solid
{
}

public partial class Transaction
{
}

public partial class UV
{
}

public partial class Wall
{
}

public partial class WallType
{
}

public static partial class WallUtils
{
}

}
