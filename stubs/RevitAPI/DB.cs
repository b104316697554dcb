using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
namespace Autodesk.Revit.DB
{
public partial class Arc : Curve
{
    public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc) { throw new NotImplementedException(); }
}

public partial class Area : SpatialElement
{
    public AreaScheme AreaScheme { get; internal set; }
}

public partial class AreaScheme : Element
{
}

public partial class AreaVolumeSettings
{
    public static AreaVolumeSettings GetAreaVolumeSettings(Document doc) { throw new NotImplementedException(); }
    public SpatialElementBoundaryLocation GetSpatialElementBoundaryLocation(SpatialElementType t) { throw new NotImplementedException(); }
    public void SetSpatialElementBoundaryLocation(SpatialElementBoundaryLocation l, SpatialElementType t) { throw new NotImplementedException(); }
}

public partial class BasePoint : Element
{
    public XYZ Position { get; internal set; }
    public static BasePoint GetProjectBasePoint(Document doc) { throw new NotImplementedException(); }
    public static BasePoint GetSurveyPoint(Document doc) { throw new NotImplementedException(); }
}

public partial class BasicFileInfo
{
    public LanguageType LanguageWhenSaved { get; internal set; }
    public static BasicFileInfo Extract(string path) { throw new NotImplementedException(); }
}

public abstract partial class Binding
{
}

public partial class BindingMap
{
    public bool Insert(Definition d, Binding b) { throw new NotImplementedException(); }
    public bool Insert(Definition d, Binding b, ForgeTypeId groupTypeId) { throw new NotImplementedException(); }
}

public partial class BoundarySegment
{
    public Curve GetCurve() { throw new NotImplementedException(); }
}

public partial class BoundingBoxXYZ
{
    public BoundingBoxXYZ() { }
    public XYZ Min { get; set; }
    public XYZ Max { get; set; }
    public Transform Transform { get; set; }
}

public enum BuiltInCategory { INVALID, OST_AreaSchemeLines, OST_Areas, OST_Ceilings, OST_Cornices, OST_CurtaSystem, OST_CurtainWallMullions, OST_CurtainWallPanels, OST_Dimensions, OST_Doors, OST_EdgeSlab, OST_Fascia, OST_Floors, OST_GenericModel, OST_Grids, OST_Gutter, OST_Levels, OST_Lines, OST_Mass, OST_Parts, OST_ProfileFamilies, OST_RailingHandRail, OST_RailingSupport, OST_RailingTermination, OST_RailingTopRail, OST_RoofSoffit, OST_Roofs, OST_RoomSeparationLines, OST_RoomTags, OST_Rooms, OST_Stairs, OST_StairsLandings, OST_StairsRailing, OST_StairsRailingBaluster, OST_StairsRuns, OST_StairsSupports, OST_TitleBlocks, OST_Walls, OST_Windows }

public enum BuiltInParameter { INVALID, ALL_MODEL_INSTANCE_COMMENTS, ALL_MODEL_MARK, AREA_TYPE, AUTO_MULLION_BORDER1_GRID1, AUTO_MULLION_BORDER1_GRID2, AUTO_MULLION_BORDER2_GRID1, AUTO_MULLION_BORDER2_GRID2, CEILING_HEIGHTABOVELEVEL_PARAM, CIRC_MULLION_RADIUS, CURTAIN_WALL_SYSPANEL_THICKNESS, DOOR_HEIGHT, DOOR_WIDTH, ELEM_PARTITION_PARAM, FAMILY_BASE_LEVEL_OFFSET_PARAM, FAMILY_BASE_LEVEL_PARAM, FAMILY_ROUGH_HEIGHT_PARAM, FAMILY_ROUGH_WIDTH_PARAM, FAMILY_TOP_LEVEL_OFFSET_PARAM, FAMILY_TOP_LEVEL_PARAM, FLOOR_HEIGHTABOVELEVEL_PARAM, FLOOR_PARAM_IS_STRUCTURAL, INSTANCE_ELEVATION_PARAM, INSTANCE_FREE_HOST_OFFSET_PARAM, INSTANCE_REFERENCE_LEVEL_PARAM, INSTANCE_SILL_HEIGHT_PARAM, IS_VISIBLE_PARAM, MATERIAL_ID_PARAM, PHASE_CREATED, PHASE_DEMOLISHED, RECT_MULLION_THICK, RECT_MULLION_WIDTH1, RECT_MULLION_WIDTH2, ROOF_LEVEL_OFFSET_PARAM, ROOM_DEPARTMENT, ROOM_NAME, SCHEDULE_BASE_LEVEL_OFFSET_PARAM, SCHEDULE_BASE_LEVEL_PARAM, SLANTED_COLUMN_TYPE_PARAM, STAIRS_BASE_LEVEL_PARAM, STAIRS_BASE_OFFSET, STAIRS_TOP_LEVEL_PARAM, STAIRS_TOP_OFFSET, VIEWER_BOUND_OFFSET_FAR, WALL_ATTR_ROOM_BOUNDING, WALL_BASE_OFFSET, WALL_BOTTOM_IS_ATTACHED, WALL_CROSS_SECTION, WALL_HEIGHT_TYPE, WALL_KEY_REF_PARAM, WALL_SINGLE_SLANT_ANGLE_FROM_VERTICAL, WALL_STRUCTURAL_SIGNIFICANT, WALL_TOP_IS_ATTACHED, WALL_TOP_OFFSET, WALL_USER_HEIGHT_PARAM, WINDOW_HEIGHT, WINDOW_WIDTH }

public partial class Categories : IEnumerable
{
    public Category this[BuiltInCategory key] { get { throw new NotImplementedException(); } }
    public Category NewSubcategory(Category parent, string name) { throw new NotImplementedException(); }
    public IEnumerator GetEnumerator() { throw new NotImplementedException(); }
}

public partial class Category
{
    public CategoryNameMap SubCategories { get; internal set; }
    public bool AllowsBoundParameters { get; internal set; }
    public bool IsTagCategory { get; internal set; }
    public ElementId Id { get; internal set; }
    public string Name { get; internal set; }
    public CategoryType CategoryType { get; internal set; }
    public Color LineColor { get; set; }
    public static Category GetCategory(Document doc, ElementId id) { throw new NotImplementedException(); }
    public static Category GetCategory(Document doc, BuiltInCategory id) { throw new NotImplementedException(); }
    public GraphicsStyle GetGraphicsStyle(GraphicsStyleType t) { throw new NotImplementedException(); }
    public ElementId GetLinePatternId(GraphicsStyleType t) { throw new NotImplementedException(); }
    public void SetLinePatternId(ElementId id, GraphicsStyleType t) { throw new NotImplementedException(); }
    public int? GetLineWeight(GraphicsStyleType t) { throw new NotImplementedException(); }
    public void SetLineWeight(int w, GraphicsStyleType t) { throw new NotImplementedException(); }
}

public partial class CategoryNameMap : IEnumerable
{
    public IEnumerator GetEnumerator() { throw new NotImplementedException(); }
}

public partial class CategorySet : IEnumerable
{
    public bool IsEmpty { get; internal set; }
    public bool Insert(Category c) { throw new NotImplementedException(); }
    public IEnumerator GetEnumerator() { throw new NotImplementedException(); }
}

public enum CategoryType { Model, Annotation }

public partial class Ceiling : HostObject
{
    public ElementId SketchId { get; internal set; }
    public static Ceiling Create(Document doc, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId) { throw new NotImplementedException(); }
}

public partial class CeilingType : HostObjAttributes
{
}

public partial class Color
{
    public bool IsValid { get; internal set; }
    public byte Red { get; internal set; }
    public byte Green { get; internal set; }
    public byte Blue { get; internal set; }
    public Color(byte r, byte g, byte b) { }
}

public partial class CompoundStructure
{
    public int VariableLayerIndex { internal get; set; }
    public EndCapCondition EndCap { internal get; set; }
    public OpeningWrappingCondition OpeningWrapping { internal get; set; }
    public int GetFirstCoreLayerIndex() { throw new NotImplementedException(); }
    public static CompoundStructure CreateSimpleCompoundStructure(IList<CompoundStructureLayer> layers) { throw new NotImplementedException(); }
    public IList<CompoundStructureLayer> GetLayers() { throw new NotImplementedException(); }
}

public partial class CompoundStructureLayer
{
    public double Width { get; internal set; }
    public MaterialFunctionAssignment Function { get; internal set; }
    public ElementId MaterialId { get; internal set; }
    public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId) { }
}

public partial class CopyPasteOptions
{
    public CopyPasteOptions() { }
    public void SetDuplicateTypeNamesHandler(IDuplicateTypeNamesHandler h) { throw new NotImplementedException(); }
}

public partial class CurtainGrid
{
    public ICollection<ElementId> GetUGridLineIds() { throw new NotImplementedException(); }
    public ICollection<ElementId> GetVGridLineIds() { throw new NotImplementedException(); }
    public ICollection<ElementId> GetPanelIds() { throw new NotImplementedException(); }
    public ICollection<ElementId> GetMullionIds() { throw new NotImplementedException(); }
    public CurtainGridLine AddGridLine(bool isUGridLine, XYZ position, bool oneSegmentOnly) { throw new NotImplementedException(); }
}

public partial class CurtainGridLine : Element
{
    public Curve FullCurve { get; internal set; }
    public CurveArray ExistingSegmentCurves { get; internal set; }
    public CurveArray AllSegmentCurves { get; internal set; }
    public void AddSegment(Curve c) { throw new NotImplementedException(); }
    public ElementSet AddMullions(Curve c, MullionType t, bool oneSegmentOnly) { throw new NotImplementedException(); }
}

public abstract partial class Curve : GeometryObject
{
    public Reference Reference { get; internal set; }
    public bool IsBound { get; internal set; }
    public double Length { get; internal set; }
    public Reference GetEndPointReference(int index) { throw new NotImplementedException(); }
    public XYZ GetEndPoint(int i) { throw new NotImplementedException(); }
    public XYZ Evaluate(double p, bool normalized) { throw new NotImplementedException(); }
    public Curve CreateTransformed(Transform t) { throw new NotImplementedException(); }
    public IntersectionResult Project(XYZ p) { throw new NotImplementedException(); }
    public double ComputeNormalizedParameter(double raw) { throw new NotImplementedException(); }
    public Transform ComputeDerivatives(double p, bool normalized) { throw new NotImplementedException(); }
    public Curve Clone() { throw new NotImplementedException(); }
    public void MakeBound(double a, double b) { throw new NotImplementedException(); }
}

public partial class CurveArrArray : IEnumerable
{
    public CurveArray this[int key] { get { throw new NotImplementedException(); } }
    public int Size { get; internal set; }
    public IEnumerator GetEnumerator() { throw new NotImplementedException(); }
}

public partial class CurveArray : IEnumerable
{
    public CurveArray() { }
    public int Size { get; internal set; }
    public void Append(Curve c) { throw new NotImplementedException(); }
    public IEnumerator GetEnumerator() { throw new NotImplementedException(); }
}

public partial class CurveElement : Element
{
    public GraphicsStyle LineStyle { get; set; }
    public Curve GeometryCurve { get; internal set; }
    public CurveElementType CurveElementType { get; internal set; }
}

public enum CurveElementType { ModelCurve, DetailCurve }

public partial class CurveLoop : IEnumerable<Curve>, IEnumerable
{
    IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    public static CurveLoop Create(IList<Curve> curves) { throw new NotImplementedException(); }
    public IEnumerator<Curve> GetEnumerator() { throw new NotImplementedException(); }
}

public abstract partial class Definition
{
    public string Name { get; internal set; }
}

public partial class DefinitionBindingMap : BindingMap
{
    public DefinitionBindingMapIterator ForwardIterator() { throw new NotImplementedException(); }
}

public partial class DefinitionBindingMapIterator
{
    public object Current { get; internal set; }
    public Definition Key { get; internal set; }
    public bool MoveNext() { throw new NotImplementedException(); }
}

public partial class DefinitionFile
{
    public DefinitionGroups Groups { get; internal set; }
}

public partial class DefinitionGroup
{
    public Definitions Definitions { get; internal set; }
}

public partial class DefinitionGroups
{
    public DefinitionGroup Create(string name) { throw new NotImplementedException(); }
}

public partial class Definitions
{
    public Definition Create(ExternalDefinitionCreationOptions o) { throw new NotImplementedException(); }
}

public partial class DetailCurve : CurveElement
{
}

public partial class Dimension : Element
{
    public ReferenceArray References { get; internal set; }
    public XYZ Origin { get; internal set; }
    public bool HasLeader { get; internal set; }
    public XYZ LeaderEndPosition { get; internal set; }
    public XYZ TextPosition { get; internal set; }
    public Curve Curve { get; internal set; }
    public DimensionShape DimensionShape { get; internal set; }
    public int NumberOfSegments { get; internal set; }
    public DimensionSegmentArray Segments { get; internal set; }
    public double? Value { get; internal set; }
    public string ValueString { get; internal set; }
    public DimensionType DimensionType { get; internal set; }
}

public partial class DimensionSegment
{
    public XYZ Origin { get; internal set; }
    public double? Value { get; internal set; }
}

public partial class DimensionSegmentArray : IEnumerable
{
    public IEnumerator GetEnumerator() { throw new NotImplementedException(); }
}

public enum DimensionShape {  }

public enum DimensionStyleType { Linear, SpotCoordinate, SpotElevation }

public partial class DimensionType : ElementType
{
    public DimensionStyleType StyleType { get; internal set; }
}

public partial class DirectShape : Element
{
    public string ApplicationId { internal get; set; }
    public string ApplicationDataId { internal get; set; }
    public static DirectShape CreateElement(Document doc, ElementId categoryId) { throw new NotImplementedException(); }
    public static DirectShape CreateElementInstance(Document doc, ElementId typeId, ElementId categoryId, string definitionId, Transform trf) { throw new NotImplementedException(); }
    public static bool IsValidCategoryId(ElementId categoryId, Document doc) { throw new NotImplementedException(); }
    public void SetShape(IList<GeometryObject> shape) { throw new NotImplementedException(); }
    public void SetTypeId(ElementId typeId) { throw new NotImplementedException(); }
}

public partial class DirectShapeLibrary
{
    public bool ContainsType(string key) { throw new NotImplementedException(); }
    public ElementId FindDefinitionType(string key) { throw new NotImplementedException(); }
    public void AddDefinitionType(string key, ElementId typeId) { throw new NotImplementedException(); }
    public static DirectShapeLibrary GetDirectShapeLibrary(Document doc) { throw new NotImplementedException(); }
}

public partial class DirectShapeType : ElementType
{
    public void SetShape(IList<GeometryObject> shape) { throw new NotImplementedException(); }
    public static DirectShapeType Create(Document doc, string name, ElementId categoryId) { throw new NotImplementedException(); }
}

public enum DisplayStyle {  }

public enum DisplayUnit { IMPERIAL }

public enum DistanceMeasuredFrom {  }

public partial class Document
{
    public Autodesk.Revit.Creation.Document Create { get; internal set; }
    public Autodesk.Revit.Creation.FamilyItemFactory FamilyCreate { get; internal set; }
    public Settings Settings { get; internal set; }
    public FamilyManager FamilyManager { get; internal set; }
    public BindingMap ParameterBindings { get; internal set; }
    public PhaseArray Phases { get; internal set; }
    public string Title { get; internal set; }
    public DisplayUnit DisplayUnitSystem { get; internal set; }
    public ProjectLocation ActiveProjectLocation { get; internal set; }
    public bool IsWorkshared { get; internal set; }
    public Family OwnerFamily { get; internal set; }
    public Element GetElement(ElementId id) { throw new NotImplementedException(); }
    public void Regenerate() { throw new NotImplementedException(); }
    public ICollection<ElementId> Delete(ElementId id) { throw new NotImplementedException(); }
    public bool Close(bool save) { throw new NotImplementedException(); }
    public void SaveAs(string path, SaveAsOptions o) { throw new NotImplementedException(); }
    public bool LoadFamily(string path, out Family family) { throw new NotImplementedException(); }
    public WorksetTable GetWorksetTable() { throw new NotImplementedException(); }
    public WorksetId GetWorksetId(ElementId id) { throw new NotImplementedException(); }
    public void EnableWorksharing(string sharedLevelsAndGridsName, string userWorksetName) { throw new NotImplementedException(); }
    public Document EditFamily(Family f) { throw new NotImplementedException(); }
    public ElementId GetDefaultElementTypeId(ElementTypeGroup g) { throw new NotImplementedException(); }
}

public enum DuplicateTypeAction { UseDestinationTypes }

public partial class DuplicateTypeNamesHandlerArgs
{
}

public partial class Edge : GeometryObject
{
    public Reference Reference { get; internal set; }
    public Curve AsCurve() { throw new NotImplementedException(); }
    public IList<XYZ> Tessellate() { throw new NotImplementedException(); }
}

public partial class EdgeArray : IEnumerable
{
    public IEnumerator GetEnumerator() { throw new NotImplementedException(); }
}

public partial class EdgeArrayArray : IEnumerable
{
    public IEnumerator GetEnumerator() { throw new NotImplementedException(); }
}

public abstract partial class EditScope : System.IDisposable
{
    public TransactionStatus Commit(IFailuresPreprocessor p) { throw new NotImplementedException(); }
    public void Dispose() { throw new NotImplementedException(); }
}

public partial class Element
{
    public ElementId Id { get; internal set; }
    public string Name { get; set; }
    public Category Category { get; internal set; }
    public Document Document { get; internal set; }
    public bool IsValidObject { get; internal set; }
    public ElementId LevelId { get; internal set; }
    public string UniqueId { get; internal set; }
    public ParameterSet Parameters { get; internal set; }
    public Location Location { get; internal set; }
    public bool Pinned { get; set; }
    public ElementId OwnerViewId { get; internal set; }
    public GeometryObject GetGeometryObjectFromReference(Reference r) { throw new NotImplementedException(); }
    public Parameter get_Parameter(BuiltInParameter p) { throw new NotImplementedException(); }
    public Parameter LookupParameter(string name) { throw new NotImplementedException(); }
    public GeometryElement get_Geometry(Options o) { throw new NotImplementedException(); }
    public BoundingBoxXYZ get_BoundingBox(View v) { throw new NotImplementedException(); }
    public ElementId GetTypeId() { throw new NotImplementedException(); }
    public ElementId ChangeTypeId(ElementId typeId) { throw new NotImplementedException(); }
    public IList<ElementId> GetDependentElements(ElementFilter filter) { throw new NotImplementedException(); }
}

public abstract partial class ElementBinding : Binding
{
    public CategorySet Categories { get; internal set; }
}

public partial class ElementCategoryFilter : ElementFilter
{
    public ElementCategoryFilter(BuiltInCategory c) { }
}

public partial class ElementClassFilter : ElementFilter
{
    public ElementClassFilter(System.Type t) { }
}

public abstract partial class ElementFilter
{
}

public partial class ElementId
{
    public static ElementId InvalidElementId { get; internal set; }
    public int IntegerValue { get; internal set; }
    public long Value { get; internal set; }
    public ElementId(int id) { }
    public ElementId(BuiltInCategory id) { }
    public static bool operator ==(ElementId a, ElementId b) { throw new NotImplementedException(); }
    public static bool operator !=(ElementId a, ElementId b) { throw new NotImplementedException(); }
}

public enum ElementReferenceType { REFERENCE_TYPE_NONE, REFERENCE_TYPE_LINEAR, REFERENCE_TYPE_SURFACE }

public partial class ElementSet : IEnumerable
{
    public int Size { get; internal set; }
    public IEnumerator GetEnumerator() { throw new NotImplementedException(); }
}

public static partial class ElementTransformUtils
{
    public static void RotateElement(Document doc, ElementId id, Line axis, double angle) { throw new NotImplementedException(); }
    public static void MoveElement(Document doc, ElementId id, XYZ translation) { throw new NotImplementedException(); }
    public static ICollection<ElementId> CopyElements(Document source, ICollection<ElementId> ids, Document dest, Transform t, CopyPasteOptions o) { throw new NotImplementedException(); }
}

public partial class ElementType : Element
{
    public string FamilyName { get; internal set; }
    public ElementType Duplicate(string name) { throw new NotImplementedException(); }
}

public enum ElementTypeGroup { TextNoteType }

public partial class ElevationMarker : Element
{
    public static ElevationMarker CreateElevationMarker(Document doc, ElementId viewFamilyTypeId, XYZ origin, int scale) { throw new NotImplementedException(); }
    public bool IsAvailableIndex(int i) { throw new NotImplementedException(); }
    public ViewSection CreateElevation(Document doc, ElementId planViewId, int index) { throw new NotImplementedException(); }
}

public enum EndCapCondition { NoEndCap }

public partial class ExternalDefinitionCreationOptions
{
    public ExternalDefinitionCreationOptions(string name, ForgeTypeId spec) { }
}

public abstract partial class Face : GeometryObject
{
    public double Area { get; internal set; }
    public ElementId MaterialElementId { get; internal set; }
    public Reference Reference { get; internal set; }
    public EdgeArrayArray EdgeLoops { get; internal set; }
    public Mesh Triangulate() { throw new NotImplementedException(); }
    public Mesh Triangulate(double levelOfDetail) { throw new NotImplementedException(); }
    public IntersectionResult Project(XYZ p) { throw new NotImplementedException(); }
}

public partial class FaceArray : IEnumerable
{
    public int Size { get; internal set; }
    public IEnumerator GetEnumerator() { throw new NotImplementedException(); }
}

public partial class FailureHandlingOptions
{
    public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor p) { throw new NotImplementedException(); }
    public FailureHandlingOptions SetForcedModalHandling(bool b) { throw new NotImplementedException(); }
    public FailureHandlingOptions SetClearAfterRollback(bool b) { throw new NotImplementedException(); }
}

public partial class FailureMessage
{
    public ICollection<ElementId> GetFailingElements() { throw new NotImplementedException(); }
}

public partial class FailureMessageAccessor
{
    public FailureSeverity GetSeverity() { throw new NotImplementedException(); }
    public string GetDescriptionText() { throw new NotImplementedException(); }
    public bool HasResolutions() { throw new NotImplementedException(); }
    public ICollection<ElementId> GetFailingElementIds() { throw new NotImplementedException(); }
}

public enum FailureProcessingResult { Continue, ProceedWithCommit }

public enum FailureSeverity { Warning }

public partial class FailuresAccessor
{
    public IList<FailureMessageAccessor> GetFailureMessages() { throw new NotImplementedException(); }
    public void DeleteWarning(FailureMessageAccessor m) { throw new NotImplementedException(); }
    public void ResolveFailure(FailureMessageAccessor m) { throw new NotImplementedException(); }
    public void DeleteElements(IList<ElementId> ids) { throw new NotImplementedException(); }
}

public partial class Family : Element
{
    public bool IsEditable { get; internal set; }
    public Category FamilyCategory { internal get; set; }
    public ISet<ElementId> GetFamilySymbolIds() { throw new NotImplementedException(); }
}

public partial class FamilyInstance : Element
{
    public FamilySymbol Symbol { get; internal set; }
    public Element Host { get; internal set; }
    public bool FacingFlipped { get; internal set; }
    public bool HandFlipped { get; internal set; }
    public Element SuperComponent { get; internal set; }
    public StructuralType StructuralType { get; internal set; }
    public bool flipFacing() { throw new NotImplementedException(); }
    public bool flipHand() { throw new NotImplementedException(); }
    public FamilyInstanceReferenceType GetReferenceType(Reference r) { throw new NotImplementedException(); }
    public IList<Reference> GetReferences(FamilyInstanceReferenceType t) { throw new NotImplementedException(); }
}

public enum FamilyInstanceReferenceType { NotAReference, StrongReference, WeakReference }

public partial class FamilyManager
{
    public FamilyType CurrentType { get; set; }
    public FamilyTypeSet Types { get; internal set; }
    public FamilyParameter get_Parameter(string name) { throw new NotImplementedException(); }
    public void AssociateElementParameterToFamilyParameter(Parameter elementParameter, FamilyParameter familyParameter) { throw new NotImplementedException(); }
    public void Set(FamilyParameter p, double v) { throw new NotImplementedException(); }
    public void Set(FamilyParameter p, int v) { throw new NotImplementedException(); }
    public void Set(FamilyParameter p, string v) { throw new NotImplementedException(); }
    public void RenameCurrentType(string name) { throw new NotImplementedException(); }
    public FamilyType NewType(string name) { throw new NotImplementedException(); }
    public FamilyParameter AddParameter(string name, ForgeTypeId group, ForgeTypeId spec, bool isInstance) { throw new NotImplementedException(); }
}

public partial class FamilyParameter
{
    public string Formula { get; internal set; }
    public StorageType StorageType { get; internal set; }
}

public partial class FamilySymbol : ElementType
{
    public Family Family { get; internal set; }
    public bool IsActive { get; internal set; }
    public void Activate() { throw new NotImplementedException(); }
}

public partial class FamilyType
{
    public string Name { get; internal set; }
}

public partial class FamilyTypeSet : IEnumerable
{
    public IEnumerator GetEnumerator() { throw new NotImplementedException(); }
}

public partial class FilledRegion : Element
{
    public IList<CurveLoop> GetBoundaries() { throw new NotImplementedException(); }
    public static FilledRegion Create(Document doc, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries) { throw new NotImplementedException(); }
}

public partial class FilledRegionType : ElementType
{
}

public partial class FilteredElementCollector : IEnumerable<Element>, IEnumerable
{
    IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    public FilteredElementCollector(Document doc) { }
    public FilteredElementCollector(Document doc, ElementId viewId) { }
    public FilteredElementCollector OfClass(System.Type t) { throw new NotImplementedException(); }
    public FilteredElementCollector OfCategory(BuiltInCategory c) { throw new NotImplementedException(); }
    public FilteredElementCollector WhereElementIsNotElementType() { throw new NotImplementedException(); }
    public FilteredElementCollector WhereElementIsElementType() { throw new NotImplementedException(); }
    public int GetElementCount() { throw new NotImplementedException(); }
    public ElementId FirstElementId() { throw new NotImplementedException(); }
    public ICollection<ElementId> ToElementIds() { throw new NotImplementedException(); }
    public IList<Element> ToElements() { throw new NotImplementedException(); }
    public IEnumerator<Element> GetEnumerator() { throw new NotImplementedException(); }
}

public partial class FilteredWorksetCollector : IEnumerable<Workset>, IEnumerable
{
    IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    public FilteredWorksetCollector(Document doc) { }
    public FilteredWorksetCollector OfKind(WorksetKind k) { throw new NotImplementedException(); }
    public IEnumerator<Workset> GetEnumerator() { throw new NotImplementedException(); }
}

public partial class Floor : HostObject
{
    public FloorType FloorType { get; internal set; }
    public ElementId SketchId { get; internal set; }
    public SlabShapeEditor SlabShapeEditor { get; internal set; }
    public static Floor Create(Document doc, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId, bool structural, Line slopeArrow, double slope) { throw new NotImplementedException(); }
}

public partial class FloorType : HostObjAttributes
{
    public bool IsFoundationSlab { get; internal set; }
}

public partial class FootPrintRoof : RoofBase
{
    public void set_DefinesSlope(ModelCurve c, bool v) { throw new NotImplementedException(); }
    public void set_SlopeAngle(ModelCurve c, double v) { throw new NotImplementedException(); }
    public void set_Overhang(ModelCurve c, double v) { throw new NotImplementedException(); }
    public ModelCurveArrArray GetProfiles() { throw new NotImplementedException(); }
    public bool get_DefinesSlope(ModelCurve c) { throw new NotImplementedException(); }
    public double get_SlopeAngle(ModelCurve c) { throw new NotImplementedException(); }
    public double get_Overhang(ModelCurve c) { throw new NotImplementedException(); }
}

public partial class ForgeTypeId
{
    public string TypeId { get; internal set; }
    public ForgeTypeId(string typeId) { }
}

public partial class FreeFormElement : GenericForm
{
    public static FreeFormElement Create(Document doc, Solid s) { throw new NotImplementedException(); }
}

public partial class GenericForm : Element
{
    public bool IsSolid { get; internal set; }
}

public partial class GeometryElement : GeometryObject, IEnumerable<GeometryObject>, IEnumerable
{
    IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    public IEnumerator<GeometryObject> GetEnumerator() { throw new NotImplementedException(); }
}

public partial class GeometryInstance : GeometryObject
{
    public Transform Transform { get; internal set; }
    public GeometryElement GetSymbolGeometry() { throw new NotImplementedException(); }
    public GeometryElement GetInstanceGeometry() { throw new NotImplementedException(); }
}

public partial class GeometryObject
{
}

public partial class GraphicsStyle : Element
{
}

public enum GraphicsStyleType { Projection }

public partial class Grid : Element
{
    public Curve Curve { get; internal set; }
    public static Grid Create(Document doc, Line line) { throw new NotImplementedException(); }
    public static Grid Create(Document doc, Arc arc) { throw new NotImplementedException(); }
}

public static partial class GroupTypeId
{
    public static ForgeTypeId Graphics { get; internal set; }
    public static ForgeTypeId Data { get; internal set; }
}

public partial class HostObject : Element
{
}

public interface IDuplicateTypeNamesHandler
{
    DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args);
}

public interface IFailuresPreprocessor
{
    FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
}

public partial class IndependentTag : Element
{
    public XYZ TagHeadPosition { get; set; }
    public bool HasLeader { get; internal set; }
    public TagOrientation TagOrientation { get; internal set; }
    public ICollection<ElementId> GetTaggedLocalElementIds() { throw new NotImplementedException(); }
    public static IndependentTag Create(Document doc, ElementId ownerViewId, Reference r, bool addLeader, TagMode mode, TagOrientation orientation, XYZ point) { throw new NotImplementedException(); }
}

public partial class InstanceBinding : ElementBinding
{
}

public partial class InternalDefinition : Definition
{
    public BuiltInParameter BuiltInParameter { get; internal set; }
    public ForgeTypeId GetDataType() { throw new NotImplementedException(); }
    public ForgeTypeId GetGroupTypeId() { throw new NotImplementedException(); }
}

public partial class IntersectionResult
{
    public double Parameter { get; internal set; }
    public double Distance { get; internal set; }
}

public enum LanguageType {  }

public partial class Level : Element
{
    public double ProjectElevation { get; internal set; }
    public double Elevation { get; set; }
    public Reference GetPlaneReference() { throw new NotImplementedException(); }
    public static Level Create(Document doc, double elevation) { throw new NotImplementedException(); }
}

public partial class Line : Curve
{
    public XYZ Direction { get; internal set; }
    public XYZ Origin { get; internal set; }
    public static Line CreateBound(XYZ a, XYZ b) { throw new NotImplementedException(); }
}

public partial class LinePatternElement : Element
{
}

public partial class LinkElementId
{
    public ElementId HostElementId { get; internal set; }
    public LinkElementId(ElementId id) { }
}

public partial class Location
{
}

public partial class LocationCurve : Location
{
    public Curve Curve { get; internal set; }
}

public partial class LocationPoint : Location
{
    public XYZ Point { get; internal set; }
    public double Rotation { get; internal set; }
}

public partial class Material : Element
{
    public Color Color { get; set; }
    public int Transparency { get; set; }
    public static ElementId Create(Document doc, string name) { throw new NotImplementedException(); }
}

public enum MaterialFunctionAssignment { Structure, Membrane }

public partial class Mesh : GeometryObject
{
    public IList<XYZ> Vertices { get; internal set; }
    public int NumTriangles { get; internal set; }
    public MeshTriangle get_Triangle(int i) { throw new NotImplementedException(); }
}

public partial class MeshTriangle
{
    public uint get_Index(int i) { throw new NotImplementedException(); }
}

public partial class ModelCurve : CurveElement
{
}

public partial class ModelCurveArrArray
{
    public ModelCurveArray this[int key] { get { throw new NotImplementedException(); } }
    public int Size { get; internal set; }
}

public partial class ModelCurveArray : IEnumerable
{
    public ModelCurveArray() { }
    public int Size { get; internal set; }
    public IEnumerator GetEnumerator() { throw new NotImplementedException(); }
}

public partial class Mullion : FamilyInstance
{
    public MullionType MullionType { get; internal set; }
    public Curve LocationCurve { get; internal set; }
}

public partial class MullionType : FamilySymbol
{
}

public partial class Opening : Element
{
}

public enum OpeningWrappingCondition { None }

public partial class Options
{
    public Options() { }
    public bool ComputeReferences { internal get; set; }
    public ViewDetailLevel DetailLevel { internal get; set; }
    public bool IncludeNonVisibleObjects { internal get; set; }
}

public partial class Panel : FamilyInstance
{
}

public partial class Parameter
{
    public StorageType StorageType { get; internal set; }
    public bool IsReadOnly { get; internal set; }
    public bool HasValue { get; internal set; }
    public Definition Definition { get; internal set; }
    public double AsDouble() { throw new NotImplementedException(); }
    public int AsInteger() { throw new NotImplementedException(); }
    public string AsString() { throw new NotImplementedException(); }
    public ElementId AsElementId() { throw new NotImplementedException(); }
    public bool Set(double v) { throw new NotImplementedException(); }
    public bool Set(int v) { throw new NotImplementedException(); }
    public bool Set(string v) { throw new NotImplementedException(); }
    public bool Set(ElementId v) { throw new NotImplementedException(); }
}

public partial class ParameterSet : IEnumerable
{
    public IEnumerator GetEnumerator() { throw new NotImplementedException(); }
}

public static partial class ParameterUtils
{
    public static IList<ForgeTypeId> GetAllBuiltInGroups() { throw new NotImplementedException(); }
}

public partial class Part : Element
{
    public bool Excluded { get; set; }
    public PartMaker PartMaker { get; internal set; }
    public ICollection<LinkElementId> GetSourceElementIds() { throw new NotImplementedException(); }
}

public partial class PartMaker : Element
{
}

public partial class PartMakerMethodToDivideVolumes
{
    public double DivisionGap { get; set; }
    public ElementId DivisionRuleId { get; internal set; }
    public ElementId ProfileType { get; internal set; }
    public Plane GetPlaneOfSketch() { throw new NotImplementedException(); }
    public IDictionary<ElementId, double> GetSplitRefsOffsets() { throw new NotImplementedException(); }
    public void SetOffsetForIntersectingReference(ElementId id, double offset) { throw new NotImplementedException(); }
    public void GetSketchCurves(ref IList<Curve> curves) { throw new NotImplementedException(); }
}

public static partial class PartUtils
{
    public static bool AreElementsValidForCreateParts(Document doc, ICollection<ElementId> ids) { throw new NotImplementedException(); }
    public static bool ArePartsValidForMerge(Document doc, ICollection<ElementId> ids) { throw new NotImplementedException(); }
    public static PartMaker CreateMergedPart(Document doc, ICollection<ElementId> ids) { throw new NotImplementedException(); }
    public static void CreateParts(Document doc, ICollection<ElementId> ids) { throw new NotImplementedException(); }
    public static PartMaker DivideParts(Document doc, ICollection<ElementId> ids, ICollection<ElementId> intersectingRefs, IList<Curve> curves, ElementId sketchPlaneId) { throw new NotImplementedException(); }
    public static ICollection<ElementId> GetAssociatedParts(Document doc, ElementId id, bool includePartsWithAssociatedParts, bool includeAllChildren) { throw new NotImplementedException(); }
    public static int GetChainLengthToOriginal(Part p) { throw new NotImplementedException(); }
    public static PartMakerMethodToDivideVolumes GetPartMakerMethodToDivideVolumeFW(PartMaker m) { throw new NotImplementedException(); }
    public static IList<Curve> GetSplittingCurves(Document doc, ElementId id, ref Plane plane) { throw new NotImplementedException(); }
    public static bool HasAssociatedParts(Document doc, ElementId id) { throw new NotImplementedException(); }
    public static bool IsMergedPart(Part p) { throw new NotImplementedException(); }
    public static bool IsPartDerivedFromLink(Part p) { throw new NotImplementedException(); }
}

public enum PartsVisibility {  }

public partial class PerformanceAdviser
{
    public IList<PerformanceAdviserRuleId> GetAllRuleIds() { throw new NotImplementedException(); }
    public IList<FailureMessage> ExecuteRules(Document doc, IList<PerformanceAdviserRuleId> rules) { throw new NotImplementedException(); }
    public static PerformanceAdviser GetPerformanceAdviser() { throw new NotImplementedException(); }
}

public partial class PerformanceAdviserRuleId
{
    public System.Guid Guid { get; internal set; }
}

public partial class Phase : Element
{
}

public partial class PhaseArray : IEnumerable
{
    public IEnumerator GetEnumerator() { throw new NotImplementedException(); }
}

public partial class PlanarFace : Face
{
    public XYZ FaceNormal { get; internal set; }
    public XYZ Origin { get; internal set; }
}

public partial class Plane : GeometryObject
{
    public XYZ Origin { get; internal set; }
    public XYZ XVec { get; internal set; }
    public XYZ YVec { get; internal set; }
    public static Plane CreateByOriginAndBasis(XYZ origin, XYZ basisX, XYZ basisY) { throw new NotImplementedException(); }
}

public partial class ProjectLocation : Element
{
    public ProjectPosition GetProjectPosition(XYZ point) { throw new NotImplementedException(); }
    public void SetProjectPosition(XYZ point, ProjectPosition pos) { throw new NotImplementedException(); }
}

public partial class ProjectPosition
{
    public double EastWest { get; internal set; }
    public double NorthSouth { get; internal set; }
    public double Elevation { get; internal set; }
    public double Angle { get; internal set; }
    public ProjectPosition(double eastWest, double northSouth, double elevation, double angle) { }
}

public partial class Reference
{
    public ElementId ElementId { get; internal set; }
    public ElementReferenceType ElementReferenceType { get; internal set; }
    public Reference(Element e) { }
    public string ConvertToStableRepresentation(Document doc) { throw new NotImplementedException(); }
    public static Reference ParseFromStableRepresentation(Document doc, string s) { throw new NotImplementedException(); }
}

public partial class ReferenceArray : IEnumerable
{
    public ReferenceArray() { }
    public Reference this[int key] { get { throw new NotImplementedException(); } }
    public int Size { get; internal set; }
    public void Append(Reference r) { throw new NotImplementedException(); }
    public IEnumerator GetEnumerator() { throw new NotImplementedException(); }
}

public partial class ReferencePlane : Element
{
    public XYZ BubbleEnd { get; internal set; }
    public XYZ FreeEnd { get; internal set; }
    public XYZ Normal { get; internal set; }
    public Reference GetReference() { throw new NotImplementedException(); }
}

public partial class RoofBase : HostObject
{
    public RoofType RoofType { get; internal set; }
}

public partial class RoofType : HostObjAttributes
{
}

public partial class SaveAsOptions
{
    public SaveAsOptions() { }
    public bool OverwriteExistingFile { internal get; set; }
    public bool Compact { internal get; set; }
    public int MaximumBackups { internal get; set; }
    public void SetWorksharingOptions(WorksharingSaveAsOptions o) { throw new NotImplementedException(); }
}

public partial class SchedulableField
{
    public ElementId ParameterId { get; internal set; }
    public string GetName(Document doc) { throw new NotImplementedException(); }
}

public partial class ScheduleDefinition
{
    public bool IsMaterialTakeoff { get; internal set; }
    public bool IsKeySchedule { get; internal set; }
    public ElementId CategoryId { get; internal set; }
    public IList<SchedulableField> GetSchedulableFields() { throw new NotImplementedException(); }
    public ScheduleField AddField(SchedulableField f) { throw new NotImplementedException(); }
    public int GetFieldCount() { throw new NotImplementedException(); }
    public ScheduleField GetField(int index) { throw new NotImplementedException(); }
}

public partial class ScheduleField
{
    public ElementId ParameterId { get; internal set; }
    public string GetName() { throw new NotImplementedException(); }
}

public partial class ScheduleSheetInstance : Element
{
    public bool IsTitleblockRevisionSchedule { get; internal set; }
    public XYZ Point { get; internal set; }
    public ElementId ScheduleId { get; internal set; }
    public static ScheduleSheetInstance Create(Document doc, ElementId sheetId, ElementId scheduleId, XYZ origin) { throw new NotImplementedException(); }
}

public partial class Settings
{
    public Categories Categories { get; internal set; }
}

public partial class Sketch : Element
{
    public SketchPlane SketchPlane { get; internal set; }
    public CurveArrArray Profile { get; internal set; }
    public IList<ElementId> GetAllElements() { throw new NotImplementedException(); }
}

public partial class SketchPlane : Element
{
    public static SketchPlane Create(Document doc, ElementId levelId) { throw new NotImplementedException(); }
    public static SketchPlane Create(Document doc, Plane plane) { throw new NotImplementedException(); }
    public Plane GetPlane() { throw new NotImplementedException(); }
}

public partial class SlabEdge : HostObject
{
    public double HorizontalOffset { get; set; }
    public double VerticalOffset { get; set; }
    public double Angle { get; set; }
    public bool HorizontalFlipped { get; internal set; }
    public bool VerticalFlipped { get; internal set; }
    public double GetEndPointParameter(Reference r, int end) { throw new NotImplementedException(); }
    public void HorizontalFlip() { throw new NotImplementedException(); }
    public void VerticalFlip() { throw new NotImplementedException(); }
}

public partial class SlabEdgeType : HostObjAttributes
{
}

public partial class SlabShapeEditor
{
    public bool IsEnabled { get; internal set; }
    public SlabShapeVertexArray SlabShapeVertices { get; internal set; }
    public void Enable() { throw new NotImplementedException(); }
    public SlabShapeVertex DrawPoint(XYZ p) { throw new NotImplementedException(); }
    public void ModifySubElement(SlabShapeVertex v, double offset) { throw new NotImplementedException(); }
}

public partial class SlabShapeVertex
{
    public XYZ Position { get; internal set; }
}

public partial class SlabShapeVertexArray : IEnumerable
{
    public IEnumerator GetEnumerator() { throw new NotImplementedException(); }
}

public partial class Solid : GeometryObject
{
    public double Volume { get; internal set; }
    public FaceArray Faces { get; internal set; }
    public EdgeArray Edges { get; internal set; }
}

public partial class SpatialElement : Element
{
    public string Number { get; set; }
    public double Area { get; internal set; }
    public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions o) { throw new NotImplementedException(); }
}

public enum SpatialElementBoundaryLocation {  }

public partial class SpatialElementBoundaryOptions
{
    public SpatialElementBoundaryOptions() { }
}

public enum SpatialElementType { Room }

public static partial class SpecTypeId
{
    public static ForgeTypeId Length { get; internal set; }
}

public static partial class SpecUtils
{
    public static IList<ForgeTypeId> GetAllSpecs() { throw new NotImplementedException(); }
}

public partial class SpotDimension : Dimension
{
    public XYZ LeaderShoulderPosition { get; internal set; }
}

public partial class SpotDimensionType : DimensionType
{
}

public enum StorageType { None, Integer, Double, String, ElementId }

public partial class SymbolicCurve : CurveElement
{
}

public enum TagMode { TM_ADDBY_CATEGORY, TM_ADDBY_MULTICATEGORY }

public enum TagOrientation { Horizontal, Vertical }

public enum TemporaryViewMode { TemporaryHideIsolate }

public partial class TessellatedFace
{
    public TessellatedFace(IList<XYZ> outerLoop, ElementId materialId) { }
}

public partial class TessellatedShapeBuilder
{
    public TessellatedShapeBuilder() { }
    public TessellatedShapeBuilderTarget Target { internal get; set; }
    public TessellatedShapeBuilderFallback Fallback { internal get; set; }
    public void OpenConnectedFaceSet(bool isSolid) { throw new NotImplementedException(); }
    public void AddFace(TessellatedFace f) { throw new NotImplementedException(); }
    public void CloseConnectedFaceSet() { throw new NotImplementedException(); }
    public void Build() { throw new NotImplementedException(); }
    public TessellatedShapeBuilderResult GetBuildResult() { throw new NotImplementedException(); }
}

public enum TessellatedShapeBuilderFallback { Abort }

public enum TessellatedShapeBuilderOutcome { Solid }

public partial class TessellatedShapeBuilderResult
{
    public TessellatedShapeBuilderOutcome Outcome { get; internal set; }
    public IList<GeometryObject> GetGeometricalObjects() { throw new NotImplementedException(); }
}

public enum TessellatedShapeBuilderTarget { Solid }

public partial class TextNote : Element
{
    public string Text { get; internal set; }
    public XYZ Coord { get; internal set; }
    public double Width { get; internal set; }
    public static TextNote Create(Document doc, ElementId viewId, XYZ position, double width, string text, ElementId typeId) { throw new NotImplementedException(); }
    public static TextNote Create(Document doc, ElementId viewId, XYZ position, string text, ElementId typeId) { throw new NotImplementedException(); }
}

public partial class TextNoteType : ElementType
{
}

public partial class Transaction : System.IDisposable
{
    public Transaction(Document doc, string name) { }
    public TransactionStatus Start() { throw new NotImplementedException(); }
    public TransactionStatus Commit() { throw new NotImplementedException(); }
    public TransactionStatus RollBack() { throw new NotImplementedException(); }
    public TransactionStatus GetStatus() { throw new NotImplementedException(); }
    public string GetName() { throw new NotImplementedException(); }
    public FailureHandlingOptions GetFailureHandlingOptions() { throw new NotImplementedException(); }
    public void SetFailureHandlingOptions(FailureHandlingOptions o) { throw new NotImplementedException(); }
    public void Dispose() { throw new NotImplementedException(); }
}

public enum TransactionStatus { Committed, RolledBack, Started }

public partial class Transform
{
    public static Transform Identity { get; internal set; }
    public Transform Inverse { get; internal set; }
    public XYZ Origin { get; set; }
    public XYZ BasisX { get; set; }
    public XYZ BasisY { get; set; }
    public XYZ BasisZ { get; set; }
    public static Transform CreateTranslation(XYZ v) { throw new NotImplementedException(); }
    public Transform Multiply(Transform t) { throw new NotImplementedException(); }
    public XYZ OfPoint(XYZ p) { throw new NotImplementedException(); }
    public XYZ OfVector(XYZ v) { throw new NotImplementedException(); }
}

public partial class TypeBinding : ElementBinding
{
}

public partial class UV
{
    public UV(double u, double v) { }
}

public enum UnitSystem { Imperial, Metric }

public partial class View : Element
{
    public XYZ ViewDirection { get; internal set; }
    public ViewType ViewType { get; internal set; }
    public int Scale { get; set; }
    public ViewDetailLevel DetailLevel { get; set; }
    public DisplayStyle DisplayStyle { get; set; }
    public PartsVisibility PartsVisibility { get; set; }
    public BoundingBoxXYZ CropBox { get; set; }
    public bool CropBoxActive { get; set; }
    public ElementId ViewTemplateId { get; set; }
    public bool IsTemplate { get; internal set; }
    public bool CanCategoryBeHidden(ElementId id) { throw new NotImplementedException(); }
    public bool GetCategoryHidden(ElementId id) { throw new NotImplementedException(); }
    public void SetCategoryHidden(ElementId id, bool hide) { throw new NotImplementedException(); }
    public View CreateViewTemplate() { throw new NotImplementedException(); }
    public void IsolateCategoriesTemporary(ICollection<ElementId> ids) { throw new NotImplementedException(); }
    public void DisableTemporaryViewMode(TemporaryViewMode m) { throw new NotImplementedException(); }
}

public partial class View3D : View
{
    public bool IsLocked { get; internal set; }
    public bool IsPerspective { get; internal set; }
    public bool IsSectionBoxActive { get; set; }
    public void SetSectionBox(BoundingBoxXYZ box) { throw new NotImplementedException(); }
    public void SaveOrientationAndLock() { throw new NotImplementedException(); }
    public ViewOrientation3D GetOrientation() { throw new NotImplementedException(); }
    public void SetOrientation(ViewOrientation3D o) { throw new NotImplementedException(); }
    public BoundingBoxXYZ GetSectionBox() { throw new NotImplementedException(); }
    public static View3D CreateIsometric(Document doc, ElementId viewFamilyTypeId) { throw new NotImplementedException(); }
    public static View3D CreatePerspective(Document doc, ElementId viewFamilyTypeId) { throw new NotImplementedException(); }
}

public enum ViewDetailLevel { Fine }

public enum ViewFamily { CeilingPlan, Elevation, FloorPlan, Section, ThreeDimensional }

public partial class ViewFamilyType : ElementType
{
    public ViewFamily ViewFamily { get; internal set; }
}

public partial class ViewOrientation3D
{
    public XYZ EyePosition { get; internal set; }
    public XYZ UpDirection { get; internal set; }
    public XYZ ForwardDirection { get; internal set; }
    public ViewOrientation3D(XYZ eye, XYZ up, XYZ forward) { }
}

public partial class ViewPlan : View
{
    public Level GenLevel { get; internal set; }
    public AreaScheme AreaScheme { get; internal set; }
    public static ViewPlan Create(Document doc, ElementId viewFamilyTypeId, ElementId levelId) { throw new NotImplementedException(); }
    public static ViewPlan CreateAreaPlan(Document doc, ElementId areaSchemeId, ElementId levelId) { throw new NotImplementedException(); }
}

public partial class ViewSchedule : View
{
    public ScheduleDefinition Definition { get; internal set; }
    public bool IsTitleblockRevisionSchedule { get; internal set; }
    public bool IsInternalKeynoteSchedule { get; internal set; }
    public static ViewSchedule CreateSchedule(Document doc, ElementId categoryId) { throw new NotImplementedException(); }
    public static ViewSchedule CreateSchedule(Document doc, ElementId categoryId, ElementId areaSchemeId) { throw new NotImplementedException(); }
    public static ViewSchedule CreateSheetList(Document doc) { throw new NotImplementedException(); }
    public static ViewSchedule CreateViewList(Document doc) { throw new NotImplementedException(); }
    public static ViewSchedule CreateMaterialTakeoff(Document doc, ElementId categoryId) { throw new NotImplementedException(); }
}

public partial class ViewSection : View
{
    public static ViewSection CreateSection(Document doc, ElementId viewFamilyTypeId, BoundingBoxXYZ box) { throw new NotImplementedException(); }
}

public partial class ViewSheet : View
{
    public string SheetNumber { get; set; }
    public bool IsPlaceholder { get; internal set; }
    public ISet<ElementId> GetAllViewports() { throw new NotImplementedException(); }
    public static ViewSheet Create(Document doc, ElementId titleBlockTypeId) { throw new NotImplementedException(); }
}

public enum ViewType { AreaPlan, CeilingPlan, Elevation, FloorPlan, Schedule, Section, ThreeD }

public partial class Viewport : Element
{
    public ElementId ViewId { get; internal set; }
    public XYZ GetBoxCenter() { throw new NotImplementedException(); }
    public static bool CanAddViewToSheet(Document doc, ElementId sheetId, ElementId viewId) { throw new NotImplementedException(); }
    public static Viewport Create(Document doc, ElementId sheetId, ElementId viewId, XYZ point) { throw new NotImplementedException(); }
}

public partial class Wall : HostObject
{
    public WallType WallType { get; set; }
    public CurtainGrid CurtainGrid { get; internal set; }
    public bool Flipped { get; internal set; }
    public ElementId SketchId { get; internal set; }
    public double Width { get; internal set; }
    public bool Flip() { throw new NotImplementedException(); }
    public static Wall Create(Document doc, IList<Curve> profile, ElementId wallTypeId, ElementId levelId, bool structural) { throw new NotImplementedException(); }
    public static Wall Create(Document doc, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural) { throw new NotImplementedException(); }
}

public enum WallKind { Basic, Curtain }

public enum WallSide {  }

public partial class WallSweep : Element
{
    public IList<ElementId> GetHostIds() { throw new NotImplementedException(); }
    public WallSweepInfo GetWallSweepInfo() { throw new NotImplementedException(); }
    public static WallSweep Create(Wall wall, ElementId typeId, WallSweepInfo info) { throw new NotImplementedException(); }
}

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
    public WallSweepInfo(WallSweepType t, bool vertical) { }
}

public enum WallSweepType { Sweep, Reveal }

public partial class WallType : HostObjAttributes
{
    public WallKind Kind { get; internal set; }
}

public static partial class WallUtils
{
    public static bool IsWallJoinAllowedAtEnd(Wall w, int end) { throw new NotImplementedException(); }
    public static void DisallowWallJoinAtEnd(Wall w, int end) { throw new NotImplementedException(); }
}

public partial class Workset
{
    public WorksetKind Kind { get; internal set; }
    public WorksetId Id { get; internal set; }
    public string Name { get; internal set; }
    public static Workset Create(Document doc, string name) { throw new NotImplementedException(); }
}

public partial class WorksetId
{
    public int IntegerValue { get; internal set; }
    public static WorksetId InvalidWorksetId { get; internal set; }
    public static bool operator ==(WorksetId a, WorksetId b) { throw new NotImplementedException(); }
    public static bool operator !=(WorksetId a, WorksetId b) { throw new NotImplementedException(); }
}

public enum WorksetKind { UserWorkset }

public partial class WorksetTable
{
    public Workset GetWorkset(WorksetId id) { throw new NotImplementedException(); }
}

public partial class WorksharingSaveAsOptions
{
    public WorksharingSaveAsOptions() { }
    public bool SaveAsCentral { internal get; set; }
}

public partial class XYZ
{
    public double X { get; internal set; }
    public double Y { get; internal set; }
    public double Z { get; internal set; }
    public static XYZ Zero { get; internal set; }
    public static XYZ BasisX { get; internal set; }
    public static XYZ BasisY { get; internal set; }
    public static XYZ BasisZ { get; internal set; }
    public XYZ(double x, double y, double z) { }
    public double DistanceTo(XYZ o) { throw new NotImplementedException(); }
    public double DotProduct(XYZ o) { throw new NotImplementedException(); }
    public XYZ CrossProduct(XYZ o) { throw new NotImplementedException(); }
    public XYZ Normalize() { throw new NotImplementedException(); }
    public double GetLength() { throw new NotImplementedException(); }
    public static XYZ operator +(XYZ a, XYZ b) { throw new NotImplementedException(); }
    public static XYZ operator -(XYZ a, XYZ b) { throw new NotImplementedException(); }
    public static XYZ operator -(XYZ a) { throw new NotImplementedException(); }
    public static XYZ operator *(XYZ a, double d) { throw new NotImplementedException(); }
    public static XYZ operator /(XYZ a, double d) { throw new NotImplementedException(); }
}

public static partial class SpecTypeId
{
public static partial class Boolean
{
    public static ForgeTypeId YesNo { get; internal set; }
}
}

}
namespace Autodesk.Revit.DB
{
public partial class HostObjAttributes : ElementType
{
}
}
