/*
 * Wires a Revit add-in's startup to its ribbon code and supplies the shared plumbing its commands
 * lean on. Transactions get a failures preprocessor through Preprocessor.Attach, and
 * Preprocessor.Commit records rollbacks; both report into the static Log. Log collects timestamped
 * lines, pushes stage, plan and progress strings to optional callbacks, and saves itself as JSON.
 * JsonResolve must hook assembly resolution before any JsonConvert call, so the App static
 * constructor runs it first. The DTO classes at the end are plain serializable shapes for views,
 * sheets, annotations and areas.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Cam.Downgrade.Ui;
using Newtonsoft.Json;

namespace Cam.Downgrade
{
    public class App : IExternalApplication
    {
        /// <summary>
        /// Runs once before the host first touches App, so Newtonsoft resolution is hooked before
        /// any logging or saving can serialize.
        /// </summary>
        static App() { JsonResolve.Register(); }

        public Result OnStartup(UIControlledApplication ui)
        {
            // A ribbon failure is logged rather than returned, so the add-in still reports a
            // successful startup.
            try { RevitUi.Startup(ui); }
            catch (Exception e) { Log.Add("ribbon: " + e.Message); }
            return Result.Succeeded;
        }
        public Result OnShutdown(UIControlledApplication ui) { return Result.Succeeded; }
    }

    // Warnings are deleted. Errors are resolved where they can be, otherwise
    // the failing elements are deleted.
    public class Preprocessor : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
        {
            // Set when at least one error was resolved or had its elements deleted; only then is
            // the commit forced forward.
            var any = false;
            foreach (var m in a.GetFailureMessages())
            {
                if (m.GetSeverity() == FailureSeverity.Warning)
                {
                    a.DeleteWarning(m);
                    continue;
                }
                Log.Add("fixed: " + m.GetDescriptionText());
                if (m.HasResolutions()) { a.ResolveFailure(m); any = true; }
                else
                {
                    try
                    {
                        // DeleteElements takes an IList, so the failing ids are reused when they
                        // already are one and copied into a List otherwise.
                        var ids = m.GetFailingElementIds() as IList<ElementId>
                            ?? new List<ElementId>(m.GetFailingElementIds());
                        a.DeleteElements(ids);
                        any = true;
                    }
                    catch { }
                }
            }
            // Continue lets the host carry on its normal handling when every message was a warning
            // or every deletion failed.
            return any ? FailureProcessingResult.ProceedWithCommit
                 : FailureProcessingResult.Continue;
        }

        public static TransactionStatus Commit(Transaction t)
        {
            // Any status other than Committed, such as RolledBack, is logged with the transaction
            // name and still returned to the caller.
            var s = t.Commit();
            if (s != TransactionStatus.Committed)
                Log.Add("ROLLED BACK: " + t.GetName() + " (" + s + ")");
            return s;
        }

        /// <summary>
        /// Call before Start so the options apply: failures go to a new Preprocessor, no modal
        /// dialog is forced, and failures are cleared if the transaction rolls back.
        /// </summary>
        public static void Attach(Transaction t)
        {
            var o = t.GetFailureHandlingOptions();
            o.SetFailuresPreprocessor(new Preprocessor());
            o.SetForcedModalHandling(false);
            o.SetClearAfterRollback(true);
            t.SetFailureHandlingOptions(o);
        }
    }

    public static class Failures
    {
        /// <summary>
        /// Handler for the application-wide failures event, covering transactions without an
        /// attached Preprocessor; it drops warnings and logs errors but leaves the processing
        /// result unchanged.
        /// </summary>
        public static void Handle(object sender,
            Autodesk.Revit.DB.Events.FailuresProcessingEventArgs e)
        {
            var fa = e.GetFailuresAccessor();
            foreach (var m in fa.GetFailureMessages())
            {
                if (m.GetSeverity() == FailureSeverity.Warning)
                {
                    fa.DeleteWarning(m);
                    continue;
                }
                Log.Add("failure: " + m.GetDescriptionText());
            }
        }
    }

    public static class Log
    {
        /// <summary>
        /// Add stops appending after 2000 lines, while Stage appends without that check.
        /// </summary>
        public static readonly List<string> Lines = new List<string>();
        public static bool Ok;
        public static double Seconds;
        /// <summary>
        /// Serialized as the result member by Save.
        /// </summary>
        public static object Extra;
        /// <summary>
        /// Target file for the automatic save after each stage; null or empty disables it.
        /// </summary>
        public static string Path;

        // Stages are written to the file as they happen.
        public static Action<string> OnStage;

        public static Action<string> OnProgress;

        // Checked before each stage; when it returns true the stage throws
        // and the pass stops.
        public static Func<bool> CancelRequested;

        public static void Add(string s)
        {
            // Entries are stamped with local time of day, for example "14:03:27 fixed: ...".
            if (Lines.Count < 2000) Lines.Add(DateTime.Now.ToString("HH:mm:ss ") + s);
        }
        private const bool LogProgress = false;

        public static void Stage(string s)
        {
            // The cancel check comes first, so a cancelled stage is neither reported nor logged.
            if (CancelRequested != null && CancelRequested()) throw new OperationCanceledException("cancelled before " + s);
            // Each callback is guarded so a broken listener cannot stop the pass.
            try { OnStage?.Invoke(s); } catch { }
            try { OnProgress?.Invoke(s); } catch { }
            Lines.Add(DateTime.Now.ToString("HH:mm:ss ") + "stage: " + s);
            try { Save(Path); } catch { }
        }

        // Names and relative weights of a known set of steps, sent once.
        public static void Plan(IEnumerable<KeyValuePair<string, double>> stages)
        {
            // Weights are floored at 0.1 and printed with invariant culture, so stages export=2
            // and import=0 give "plan|export=2;import=0.1".
            var s = "plan|" + string.Join(";", stages.Select(kv =>
                kv.Key + "="
                + Math.Max(0.1, kv.Value).ToString("0.###",
                    CultureInfo.InvariantCulture)));
            try { OnProgress?.Invoke(s); } catch { }
        }

        private static DateTime lastTick = DateTime.MinValue, lastTickLog = DateTime.MinValue;
        /// <summary>
        /// Reports i out of n as a fraction; without listeners or with n of 0 or less it does
        /// nothing.
        /// </summary>
        public static void Tick(int i, int n)
        {
            if (n <= 0 || OnProgress == null) return;
            var now = DateTime.UtcNow;
            // Throttles to one message per 200 ms, but a final tick with i at or past n always
            // gets through.
            if ((now - lastTick).TotalMilliseconds < 200 && i < n) return;
            lastTick = now;
            // Clamped to 0 through 1 with four decimals, so i=3, n=8 sends "at|0.3750".
            var s = "at|" + Math.Min(1, Math.Max(0, (double)i / n))
                .ToString("0.0000", CultureInfo.InvariantCulture);
            try { OnProgress?.Invoke(s); } catch { }
        }

        public static void Save(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            // The JSON has members ok, seconds, result and log, indented.
            System.IO.File.WriteAllText(path,
                JsonConvert.SerializeObject(new { ok = Ok, seconds = Seconds, result = Extra, log = Lines }, Formatting.Indented));
        }
    }

    public static class RevitCompat
    {
        public const bool HasToposolids = false;
        /// <summary>
        /// The checked cast throws OverflowException for ids outside the int range rather than
        /// wrapping.
        /// </summary>
        public static ElementId Id(long v) { return new ElementId(checked((int)v)); }

        /// <summary>
        /// Builds a ForgeTypeId from a spec or group id, preferring the catalogue entry with the
        /// same id minus its version.
        /// </summary>
        public static ForgeTypeId Forge(string typeId)
        {
            var s = new ForgeTypeId(typeId);
            // Matches the id onto the current catalogue, ignoring the trailing
            // -NNNN version suffix.
            try
            {
                var want = StripVersion(typeId);
                var hit = SpecUtils.GetAllSpecs().Concat(ParameterUtils.GetAllBuiltInGroups())
                    .FirstOrDefault(x => StripVersion(x.TypeId) == want);
                if (hit != null) return hit;
            }
            catch { }
            // When the catalogue lookup throws or finds nothing, the id is used exactly as given.
            return s;
        }

        /// <summary>
        /// Cuts at the last hyphen, so "a:b-2.0.0" becomes "a:b"; with no hyphen, a leading one
        /// only, or null, the input comes back unchanged.
        /// </summary>
        internal static string StripVersion(string s)
        {
            var i = (s ?? "").LastIndexOf('-');
            return i > 0 ? s.Substring(0, i) : s;
        }

        /// <summary>
        /// The int IntegerValue is widened to long, matching the long ids used in the DTOs.
        /// </summary>
        public static long get_Value(ElementId id) { return id.IntegerValue; }
        public static long Value(ElementId id) { return get_Value(id); }
        public static SlabShapeEditor GetSlabShapeEditor(this Floor f) { return f.SlabShapeEditor; }
    }

    // Newtonsoft is pulled in as a dependency and the host carries its own
    // copy, so whichever assembly the host resolves first wins. Register
    // before anything calls JsonConvert.
    public static class JsonResolve
    {
        private static bool registered;
        public static void Register()
        {
            // The flag makes repeat calls no-ops, so the handler is added at most once.
            if (registered) return;
            registered = true;
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                try
                {
                    var want = new System.Reflection.AssemblyName(e.Name).Name;
                    // Returning null for other names leaves their resolution to other handlers.
                    if (!string.Equals(want, "Newtonsoft.Json", StringComparison.OrdinalIgnoreCase)) return null;
                    // Any Newtonsoft.Json already in the domain is returned, whatever its version.
                    var loaded = AppDomain.CurrentDomain.GetAssemblies()
                        .FirstOrDefault(a => string.Equals(a.GetName().Name, "Newtonsoft.Json", StringComparison.OrdinalIgnoreCase));
                    if (loaded != null) return loaded;
                    // Otherwise it looks for the DLL beside the assembly that defines Element.
                    var d = System.IO.Path.GetDirectoryName(typeof(Element).Assembly.Location) ?? "";
                    var path = System.IO.Path.Combine(d, "Newtonsoft.Json.dll");
                    return System.IO.File.Exists(path) ? System.Reflection.Assembly.LoadFrom(path) : null;
                }
                catch { return null; }
            };
        }
    }
    
    public class BoxDto
{
    /// <summary>
    /// Min and Max are the box corners; Tf holds extra numbers kept with the box.
    /// </summary>
    public P Min;
    public P Max;
    public List<double> Tf;
}

public class ViewDto
{
    public long Id;
    public string Name;
    public string Kind;
    public int Detail;
    public bool CropOn;
    public BoxDto Crop;
    public P Eye;
    public P Up;
    public P Forward;
    public bool Perspective;

    public BoxDto SectionBox;
    public long CategoryId;
    public P ViewDir;
    public string ScheduleKind;

    /// <summary>
    /// LevelId, Style, PartsVis, TemplateId and FarClip start at -1 and Scale at 100, so an unset
    /// field keeps that value after deserializing.
    /// </summary>
    public long LevelId = -1;
    public int Scale = 100;
    // Hidden categories, by category id.
    public List<long> Hidden = new List<long>();

    public int Style = -1;
    public string Scheme;
    public int PartsVis = -1;       // ViewPartsVisibility
    public long TemplateId = -1;
    public bool IsTemplate;
    public double FarClip = -1;

    public List<string> Fields = new List<string>();
    public List<long> FieldIds = new List<long>();
    public List<NoteDto> Notes = new List<NoteDto>();
    public List<TagDto> Tags = new List<TagDto>();
 
    public List<DimDto> Dims = new List<DimDto>();
        /// <summary>
        /// A count of dimensions not kept in Dims.
        /// </summary>
        public int DimsSkipped;
    public List<DetailLineDto> Lines = new List<DetailLineDto>();
    public List<RegionDto> Regions = new List<RegionDto>();
    public List<TravelDto> Travel = new List<TravelDto>();
}

public class NoteDto
{
    public string Text;
    public string Type;
    public P Point;
    public double Width;
}

public class DimDto
{
    public P A;
    public P B;

    public List<long> Refs = new List<long>();
    public string Type;
    public string Kind;
    public P Bend;
   public P Origin, End;

    public bool Leader = false;

    public List<P> FaceN = new List<P>(), FaceP = new List<P>();
    public List<int> FiRef = new List<int>();
    public List<string> Stable = new List<string>();
        /// <summary>
        /// Unlike the other lists here, Values and ValueText start as null, so readers need a null
        /// check.
        /// </summary>
        public List<double> Values = null;
        public string ValueText = null;
        public List<P> At = new List<P>();
}

public class TagDto
{
    /// <summary>
    /// Id of the tagged element; Room marks it as a room tag.
    /// </summary>
    public long Target;
    public bool Room;
    public P Head;
    public bool Leader;
    public bool Vertical;
    public string Cat;
}

public class PlacedDto
{
    /// <summary>
    /// Refers to a ViewDto by its Id, and Point is its place on the sheet.
    /// </summary>
    public long ViewId;
    public P Point;
}

public class SheetDto
{
    public string Number;
    public string Name;
    public List<PlacedDto> Views = new List<PlacedDto>();
    public List<PlacedDto> Schedules = new List<PlacedDto>();
}

public class DocsDto
{
    public List<ViewDto> Views = new List<ViewDto>();
    public List<SheetDto> Sheets = new List<SheetDto>();

    public List<RefPlaneDto> RefPlanes = new List<RefPlaneDto>();

    public List<LineStyleDto> LineStyles = new List<LineStyleDto>();
    public List<AreaDto> Areas = new List<AreaDto>();
    public List<AreaLineDto> AreaLines = new List<AreaLineDto>();

    public List<ViewDto> Templates = new List<ViewDto>();
}

public class RefPlaneDto
{
    public long Id;
    public string Name;
    public P Bubble, Free;
    public P Cut;
}

public class LineStyleDto
{
    public string Name, Pattern;
    public byte R, G, B;
    public int Weight;
}

public class AreaDto
{
    public long Id;
    public string Scheme, Name, Number;
    public long LevelId;
    public P Point;
    public double Area;
    public int AreaType = -1;
    /// <summary>
    /// Each inner list is one closed boundary loop of curves.
    /// </summary>
    public List<List<CurveDto>> Loops = new List<List<CurveDto>>();
}

public class AreaLineDto
{
    public string Scheme;
    public long LevelId;
    /// <summary>
    /// One boundary curve, linked to its area by scheme name and level id.
    /// </summary>
    public CurveDto Curve;
}

public class DetailLineDto
{
    public long Id;          // Revit element id of the detail curve
    public CurveDto Curve;
    public string Style;     // line style name
}

public class RegionDto
{
    public string Type;
    public List<List<CurveDto>> Loops = new List<List<CurveDto>>();
}

public class TravelDto
{
    public long Id;
    public P Start, End;
    /// <summary>
    /// Intermediate points between Start and End, in list order.
    /// </summary>
    public List<P> Waypoints = new List<P>();
}
}
