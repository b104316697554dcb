/*
 * Declares plain data classes that have only public fields and no behaviour beyond P's
 * constructors. CamModel is the root. It holds scalar settings plus lists and dictionaries of the
 * other classes. Those classes describe geometry through P for single points and CurveDto for
 * Start/End/Mid triples. Because nothing here validates or links the records, any rule about which
 * ids match which entries is kept by whatever code fills or reads these objects. JobFile stands
 * apart, holding five strings.
 */
using System.Collections.Generic;

namespace Cam.Downgrade
{
    /// <summary>
    /// Most list fields start as empty lists, so code can add to them without a null check. Fields
    /// declared without an initializer (Docs, Params, Parts, Worksets, WorksetOf, SlabEdges,
    /// BasePoint, SurveyPoint) stay null until something assigns them.
    /// </summary>
    public class CamModel
    {
        public int SourceVersion;
        public string Language;
        public bool Imperial;
        public string Title;
        public DocsDto Docs;
        public ParamsDto Params;
        public List<string> Worksets;
        /// <summary>
        /// Keyed by long, so each key maps to at most one string. A second Add with the same key
        /// throws, while the indexer overwrites the earlier value.
        /// </summary>
        public Dictionary<long, string> WorksetOf;
        public double EastWest;
        public double NorthSouth;
        public double SharedElevation;
        public double Angle;
        public bool HasPosition;
        public P BasePoint;
        public P SurveyPoint;
        public int CurtainWallsAsShapes;
        public List<LevelDto> Levels = new List<LevelDto>();
        public List<GridDto> Grids = new List<GridDto>();
        public List<LayeredTypeDto> WallTypes = new List<LayeredTypeDto>();
        public List<LayeredTypeDto> FloorTypes = new List<LayeredTypeDto>();
        /// <summary>
        /// Unlike its neighbours, SlabEdges has no initializer and is null on a fresh CamModel, so
        /// readers must check it before iterating.
        /// </summary>
        public List<SlabEdgeDto> SlabEdges;
        public List<WallDto> Walls = new List<WallDto>();
        public List<FloorDto> Floors = new List<FloorDto>();
        public List<LayeredTypeDto> CeilingTypes = new List<LayeredTypeDto>();
        public List<LayeredTypeDto> RoofTypes = new List<LayeredTypeDto>();
        public List<CeilingDto> Ceilings = new List<CeilingDto>();
        public List<RoofDto> Roofs = new List<RoofDto>();
        public List<OpeningDto> Openings = new List<OpeningDto>();
        public List<RoomDto> Rooms = new List<RoomDto>();
        public List<CurtainWallDto> CurtainWalls = new List<CurtainWallDto>();
        public List<MullionTypeDto> MullionTypes = new List<MullionTypeDto>();
        public PartsDto Parts;
        public List<MemberDto> Members = new List<MemberDto>();
        public List<ToposolidDto> Toposolids = new List<ToposolidDto>();
        public List<ToposolidDto> Topographies = new List<ToposolidDto>();
        public List<StairsDto> Stairs = new List<StairsDto>();
        public List<RailingDto> Railings = new List<RailingDto>();
        /// <summary>
        /// Starts at -1 rather than the int default of 0.
        /// </summary>
        public int RoomBoundary = -1;
        public List<LayeredTypeDto> ToposolidTypes = new List<LayeredTypeDto>();
        public List<RoomLineDto> RoomLines = new List<RoomLineDto>();

        public List<ShapeDto> Shapes = new List<ShapeDto>();
        public List<MaterialDto> Materials = new List<MaterialDto>();
        /// <summary>
        /// Keys use the default string comparer, so lookups are case-sensitive and "a" and "A" are
        /// separate entries.
        /// </summary>
        public Dictionary<string, ShapeDto> Defs = new Dictionary<string, ShapeDto>();
        /// <summary>
        /// Each string key maps to one CategoryCount, whose three counters start at 0 and must be
        /// incremented in place on the stored instance.
        /// </summary>
        public Dictionary<string, CategoryCount> Found = new Dictionary<string, CategoryCount>();
        public List<SweepDto> Sweeps = new List<SweepDto>();
    }

    public class SweepDto
    {
        public long Id;
        public bool Reveal;
        public bool Vertical;
        public bool Flipped;
        public bool CutsWall;
        public bool CutByInserts;
        public string Type;
        public string ProfileFamily, ProfileType;
        public string Material;
        public List<long> Hosts = new List<long>();
        public double Distance;
        public double WallOffset;
        public double DefaultSetback;
        public int MeasuredFrom;
        public int Side;
        public P Min, Max;
        /// <summary>
        /// Nested lists: each inner list is one group of curves, and the outer list holds any
        /// number of such groups, starting empty.
        /// </summary>
        public List<List<CurveDto>> Profile = new List<List<CurveDto>>();
    }

    /// <summary>
    /// Three independent integer tallies with no shared total. Their sum is not kept anywhere and
    /// has to be computed if needed.
    /// </summary>
    public class CategoryCount
    {
        public int Native;
        public int Shape;
        public int Skipped;
    }

    public class FamParamDto
    {
        public string Name, Spec, Group, Value;
        public bool Instance;
    }

    public class RoomDto
    {
        public long Id;
        public string Name;
        public string Number;
        public string Department;
        public long LevelId;
        public P Point;
        public double UpperOffset;
        /// <summary>
        /// Defaults to -1 rather than 0, the same convention used by TopLevelId in WallDto and
        /// CurtainWallDto.
        /// </summary>
        public long UpperLevelId = -1;
        public double BaseOffset;
        public double Area;
        /// <summary>
        /// Left null here, while ToposolidDto, FloorDto and CeilingDto initialize the same nested
        /// type to an empty list, so room code has to test for null.
        /// </summary>
        public List<List<CurveDto>> Loops;
    }

    public class RoomLineDto
    {
        public long LevelId;
        public CurveDto Curve;
    }

    public class ToposolidDto
    {
        public long Id;
        public string Type;
        public long LevelId;
        public List<List<CurveDto>> Loops = new List<List<CurveDto>>();
        public P Min, Max;
        public List<P> Points = new List<P>();
        public long HostId;
    }

    public class CurtainWallDto
    {
        public long Id;
        public string Type;
        public CurveDto Curve;
        public long LevelId;
        public bool Flipped;
        public double BaseOffset;
        public double Height;
        public double TopOffset;
        public long TopLevelId = -1;
        public bool RoomBounding = true;
        public P Min, Max;
        /// <summary>
        /// Null until assigned. WallDto.Shape behaves the same way.
        /// </summary>
        public Dictionary<string, string> Shape;
        public int EmptyPanels;
        public string Border1H, Border2H, Border1V, Border2V;
        public List<GridLineDto> Lines = new List<GridLineDto>();
        public List<PanelDto> Panels = new List<PanelDto>();
        public List<MullionDto> Mullions = new List<MullionDto>();
    }

    public class GridLineDto
    {
        public P Start, End, Mid;
        public List<P> SegmentMids = new List<P>();
        /// <summary>
        /// Defaults to -1, while SegmentMids starts as an empty list.
        /// </summary>
        public int AllSegments = -1;
    }

    public class PanelDto
    {
        public long Id;
        public P Center;
        public string Kind;
        public string Type;
        public string Material;
        public P Min;
        public P Max;
    }

    public class MullionDto
    {
        public long Id;
        public P Mid, Start, End;
        public string Type;
        public bool Border;
    }

    public class MullionTypeDto
    {
        public string Name;
        public double Width1, Width2, Thick, Radius;
        public bool Circular;
        public string Material;
    }

    /// <summary>
    /// A reference type, so assigning one P to two fields shares a single instance, and changing X,
    /// Y or Z through one field is seen through the other. The parameterless constructor leaves all
    /// three coordinates at 0.
    /// </summary>
    public class P
    {
        public double X, Y, Z;
        public P() { }
        public P(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    public class CurveDto
    {
        public P Start, End, Mid;
    }

    public class LevelDto
    {
        public long Id;
        public string Name;
        public double Elevation;
    }

    public class GridDto
    {
        public long Id;
        public string Name;
        public CurveDto Curve;
    }

    public class MaterialDto
    {
        public string Name;
        /// <summary>
        /// With no assignment a material is the grey (200, 200, 200). Each channel is a byte, so
        /// values are limited to 0–255, and Transparency starts at 0.
        /// </summary>
        public byte R = 200, G = 200, B = 200;
        public int Transparency;
    }

    public class LayerDto
    {
        public string Function;
        public double Width;
        public string Material;
    }

    public class LayeredTypeDto
    {
        public string Name;
        public string Kind;
        public double Width;
        public List<LayerDto> Layers = new List<LayerDto>();
    }

    public class WallDto
    {
        public long Id;
        public string Type;
        public CurveDto Curve;
        public long LevelId;
        public long TopLevelId = -1;
        public double BaseOffset;
        public double Height;
        public double TopOffset;
        public bool Flipped;
        public bool Structural;
        public int LocationLine;
        public P Min, Max;
        public List<CurveDto> Profile;
        /// <summary>
        /// Both join flags, and RoomBounding below, start true, so a WallDto built without setting
        /// them reports joins at both ends and room bounding.
        /// </summary>
        public bool JoinStart = true;
        public bool JoinEnd = true;
        public bool TopAttached;
        public bool BaseAttached;
        public bool RoomBounding = true;
        public Dictionary<string, string> Shape;
    }

    public class FloorDto
    {
        public long Id;
        public string Type;
        public long LevelId;
        public double Offset;
        public bool Structural;
        public P Min, Max;
        /// <summary>
        /// Null until assigned, unlike Loops below, which starts empty.
        /// </summary>
        public List<P> ShapePoints;
        public List<List<CurveDto>> Loops = new List<List<CurveDto>>();
    }

    public class CeilingDto
    {
        public long Id;
        public string Type;
        public long LevelId;
        public double Offset;
        public P Min, Max;
        public List<List<CurveDto>> Loops = new List<List<CurveDto>>();
    }

    public class RoofDto
    {
        public long Id;
        public string Type;
        public long LevelId;
        public double Offset;
        public P Min, Max;
        public List<CurveDto> Loop = new List<CurveDto>();
        public List<bool> Slopes = new List<bool>();
        public List<double> SlopeValues = new List<double>();
        public List<double> Overhangs = new List<double>();
    }

    public class OpeningDto
    {
        public long Id;
        public string Category;
        public string Family;
        public string Type;
        public double Width;
        public double Height;
        public long HostWallId;
        public P Point;
        public long LevelId;
        public double Sill;
        public bool FacingFlipped;
        public bool HandFlipped;
        public P CutBottom;
        public double CutWidth, CutHeight;
        public ShapeDto Look;
        public List<FamParamDto> FamParams;
    }

    public class ShapeDto
    {
        public long Id;
        public string Category;
        public string Name;
        public string Material;
        public string Family;
        public string Def;
        /// <summary>
        /// Tf and FamParams start null, while V and T start as empty lists.
        /// </summary>
        public List<double> Tf;
        public long Owner;
        public List<FamParamDto> FamParams;
        /// <summary>
        /// V holds doubles and T holds ints, and the class keeps no count linking their lengths.
        /// Any such relation is left to the code that fills them.
        /// </summary>
        public List<double> V = new List<double>();
        public List<int> T = new List<int>();
        public long LevelId = -1;
    }

    /// <summary>
    /// Holds five path or mode strings, all null until set. Nothing in it refers to CamModel.
    /// </summary>
    public class JobFile
    {
        public string Mode;
        public string Input;
        public string Output;
        public string Template;
        public string Report;
    }
}
