/*
 * Reads an open Revit document into one CamModel and writes it as JSON to the job's output path.
 * Read works through one kind of element at a time: materials, levels, grids, basic and curtain
 * walls, floors, ceilings, topography, footprint roofs, doors and windows, then rooms. Each
 * supported element becomes a DTO, and its id goes into a shared set of carried ids. The readers
 * for sweeps, slab edges, stairs, structure, parts and views each run in their own try block, so a
 * failure there only adds a log line. A final pass meshes every model element that was not
 * carried. Parameters and worksets are then collected for the exported ids before the file is
 * written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Newtonsoft.Json;

namespace Cam.Downgrade {
  public static partial class Extract {
    /// <summary>
    /// The order of steps matters here. The shape pass skips any id in carried, so every native
    /// reader must run before it. The door and window pass builds hostWalls from m.Walls, so walls
    /// must be read first. Each Log.Stage name matches a key that PlanProgress gives to Log.Plan.
    /// </summary>
    public static void Read(Application app, Document doc, JobFile job) {
      // SourceVersion comes from the running application's version string, parsed as an integer,
      // and not from the file being read.
      var m = new CamModel { SourceVersion = int.Parse(app.VersionNumber), Title = doc.Title };
      // Language and the unit system are optional. If either read throws, the field keeps its
      // default and nothing is logged.
      try { m.Language = BasicFileInfo.Extract(job.Input).LanguageWhenSaved.ToString(); } catch { }
      try { m.Imperial = doc.DisplayUnitSystem == DisplayUnit.IMPERIAL; } catch { }
      try {
        // Shared coordinates are taken at the internal origin. HasPosition is set only after the
        // four position values are read. A throw at the base or survey point therefore leaves
        // HasPosition true with those points unset.
        var pos = doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
        m.EastWest = pos.EastWest; m.NorthSouth = pos.NorthSouth; m.SharedElevation = pos.Elevation; m.Angle = pos.Angle;
        m.HasPosition = true;
        m.BasePoint = Pt(BasePoint.GetProjectBasePoint(doc).Position);
        m.SurveyPoint = Pt(BasePoint.GetSurveyPoint(doc).Position);
      } catch (Exception ex) { Log.Add("coordinates: " + ex.Message); }
      // carried holds the id of every element written as a native DTO. The shape pass uses it so
      // that no element is exported a second time as a mesh.
      var carried = new HashSet<long>();
      // If planning the progress weights throws, the error is logged and reading carries on.
      try { PlanProgress(doc); } catch (Exception ex) { Log.Add("progress plan: " + ex.Message); }
      foreach (Material mat in new FilteredElementCollector(doc).OfClass(typeof(Material))) {
        // A material with an invalid color is written as 200,200,200 for red, green and blue.
        var col = mat.Color;
        m.Materials.Add(new MaterialDto {
          Name = mat.Name, R = col.IsValid ? col.Red : (byte)200, G = col.IsValid ? col.Green : (byte)200,
          B = col.IsValid ? col.Blue : (byte)200, Transparency = mat.Transparency
        });
      }

      Log.Stage("read levels");
      foreach (Level lv in new FilteredElementCollector(doc).OfClass(typeof(Level))) {
        m.Levels.Add(new LevelDto { Id = Id(lv.Id), Name = lv.Name, Elevation = lv.ProjectElevation });
        carried.Add(Id(lv.Id));
      }
      // A grid whose curve is not a bound line or arc gets null from Cv. Such a grid is dropped
      // and not carried.
      foreach (Grid gr in new FilteredElementCollector(doc).OfClass(typeof(Grid))) {
        var gc = Cv(gr.Curve);
        if (gc == null) continue;
        m.Grids.Add(new GridDto { Id = Id(gr.Id), Name = gr.Name, Curve = gc });
        carried.Add(Id(gr.Id));
      }
      // wallTypes removes duplicate names, so each basic wall type's layer list is added to
      // m.WallTypes once, the first time a wall of that type is read.
      var wallTypes = new HashSet<string>();
      foreach (Wall w in new FilteredElementCollector(doc).OfClass(typeof(Wall))) {
        var wt = w.WallType;
        // Only basic walls whose location is a bound line or arc are read here. Curtain walls have
        // their own pass below. Other kinds and other curves are not carried, so they reach the
        // shape pass.
        if (wt.Kind != WallKind.Basic) continue;
        var lc = w.Location as LocationCurve;
        if (lc == null) continue;
        var cv = Cv(lc.Curve);
        if (cv == null) continue;
        if (wallTypes.Add(wt.Name)) m.WallTypes.Add(Layers(doc, wt, "Basic"));
        var wd = new WallDto {
          Id = Id(w.Id), Type = wt.Name, Curve = cv, LevelId = Id(w.LevelId), Flipped = w.Flipped,
          BaseOffset = w.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0,
          Height = w.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 10,
          TopLevelId = Id(w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.AsElementId()),
          TopOffset = w.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.AsDouble() ?? 0,
          Structural = (w.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT)?.AsInteger() ?? 0) == 1,
          LocationLine = w.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM)?.AsInteger() ?? 0
        };
        var bb = w.get_BoundingBox(null);
        if (bb != null) { wd.Min = Pt(bb.Min); wd.Max = Pt(bb.Max); }
        // End 0 is the start and end 1 is the end. If the second call throws, JoinStart keeps the
        // value already read and JoinEnd keeps its default.
        try { wd.JoinStart = WallUtils.IsWallJoinAllowedAtEnd(w, 0); wd.JoinEnd = WallUtils.IsWallJoinAllowedAtEnd(w, 1); } catch { }
        // Room bounding defaults to true when the parameter is missing. The attached flags default
        // to false.
        wd.RoomBounding = (w.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING)?.AsInteger() ?? 1) == 1;
        wd.Shape = Params.ReadBips(w, Params.WallShape);
        wd.TopAttached = (w.get_Parameter(BuiltInParameter.WALL_TOP_IS_ATTACHED)?.AsInteger() ?? 0) == 1;
        wd.BaseAttached = (w.get_Parameter(BuiltInParameter.WALL_BOTTOM_IS_ATTACHED)?.AsInteger() ?? 0) == 1;
        // A wall with an edited profile has a sketch. Its profile is stored only when the sketch
        // has exactly one loop. If any curve in that loop is unsupported, Profile becomes null and
        // no partial profile is kept.
        if (w.SketchId != ElementId.InvalidElementId) {
          var sk = doc.GetElement(w.SketchId) as Sketch;
          if (sk != null && sk.Profile.Size == 1) {
            var prof = new List<CurveDto>();
            foreach (Curve c in sk.Profile[0]) {
              var d = Cv(c);
              if (d == null) { prof = null; break; }
              prof.Add(d);
            }
            wd.Profile = prof;
          }
        }
        m.Walls.Add(wd);
        carried.Add(wd.Id);
        Count(m, w, "native");
      }

      Log.Stage("read curtain walls");
      // The curtain walls are put into a list first, so that curtains.Count can serve as the total
      // for Log.Tick.
      var curtains = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>().Where(x => x.WallType.Kind == WallKind.Curtain).ToList();
      int done = 0;
      foreach (var w in curtains) {
        Log.Tick(done++, curtains.Count);
        try {
          // A curtain wall with no curtain grid, or whose location curve is not a line or arc, is
          // only counted in CurtainWallsAsShapes. It is not carried, so the shape pass meshes it.
          var lc = w.CurtainGrid != null ? w.Location as LocationCurve : null;
          if (lc == null || !(lc.Curve is Line || lc.Curve is Arc)) { m.CurtainWallsAsShapes++; continue; }
          var wall = new CurtainWallDto {
            Id = Id(w.Id), Type = w.WallType.Name, Curve = Cv(lc.Curve), LevelId = Id(w.LevelId), Flipped = w.Flipped,
            BaseOffset = w.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0,
            Height = w.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 10,
            TopLevelId = Id(w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.AsElementId()),
            TopOffset = w.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.AsDouble() ?? 0,
            RoomBounding = (w.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING)?.AsInteger() ?? 1) == 1,
            Shape = Params.ReadBips(w, Params.WallShape)
          };
          var grid = w.CurtainGrid;
          // U and V grid lines go into one list. Each line keeps its full curve's ends, a midpoint
          // when it is an arc, the midpoint of each segment that exists, and the total number of
          // segments. Comparing SegmentMids.Count with AllSegments shows how many segments exist
          // out of the total.
          foreach (ElementId gid in grid.GetUGridLineIds().Concat(grid.GetVGridLineIds())) {
            var gl = doc.GetElement(gid) as CurtainGridLine;
            if (gl == null || gl.FullCurve == null) continue;
            var ld = new GridLineDto { Start = Pt(gl.FullCurve.GetEndPoint(0)), End = Pt(gl.FullCurve.GetEndPoint(1)) };
            if (gl.FullCurve is Arc) ld.Mid = Pt(gl.FullCurve.Evaluate(0.5, true));
            foreach (Curve sc in gl.ExistingSegmentCurves) ld.SegmentMids.Add(Pt(sc.Evaluate(0.5, true)));
            ld.AllSegments = gl.AllSegmentCurves.Size;
            wall.Lines.Add(ld);
            carried.Add(Id(gid));
          }
          // A panel id whose element exists but has no bounding box is counted as empty and
          // carried. Panels that have a box get one of four kinds: other, empty, glazed or solid.
          foreach (ElementId pid in grid.GetPanelIds()) {
            var pe = doc.GetElement(pid);
            var pb = pe?.get_BoundingBox(null);
            if (pb == null) {
              if (pe != null) { wall.EmptyPanels++; carried.Add(Id(pid)); }
              continue;
            }
            string kind = "other";
            string mat = null;
            var panel = pe as Panel;
            // Panels are sorted by their geometry only when their family is not editable. Panels
            // from editable families keep the kind "other" and are not carried. The shape pass
            // meshes them later.
            if (panel != null && panel.Symbol?.Family != null && !panel.Symbol.Family.IsEditable) {
              var solids = new List<Solid>();
              try {
                foreach (GeometryObject go in pe.get_Geometry(new Options()) ?? Enumerable.Empty<GeometryObject>()) {
                  // Solids with near-zero volume are dropped. Solids inside nested geometry
                  // instances are added too.
                  if (go is Solid so && so.Volume > 1e-9) solids.Add(so);
                  else if (go is GeometryInstance gi) solids.AddRange(gi.GetInstanceGeometry().OfType<Solid>().Where(s1 => s1.Volume > 1e-9));
                }
              } catch { }
              if (solids.Count == 0) kind = "empty";
              else {
                // The first face that has a material decides the panel's material. Transparency of
                // 30 or more makes the panel glazed. Anything else, including a panel with no
                // material, is solid.
                var mid = solids.SelectMany(s2 => s2.Faces.Cast<Face>()).Select(f2 => f2.MaterialElementId).FirstOrDefault(x => x != ElementId.InvalidElementId);
                var pm = doc.GetElement(mid ?? ElementId.InvalidElementId) as Material;
                kind = pm != null && pm.Transparency >= 30 ? "glazed" : "solid";
                mat = pm?.Name;
              }
            }
            // The panel's box center, min and max are always stored. The panel type name is stored
            // only for glazed and solid panels.
            wall.Panels.Add(new PanelDto {
              Id = Id(pid), Center = Pt((pb.Min + pb.Max) / 2), Min = Pt(pb.Min), Max = Pt(pb.Max), Kind = kind,
              Type = kind == "glazed" || kind == "solid" ? (pe as Panel)?.Symbol?.Name : null, Material = mat
            });
            // Empty panels that have a bounding box are carried too, because only the kind "other"
            // is left for the shape pass.
            if (kind != "other") { carried.Add(Id(pid)); Count(m, pe, "native"); }
          }
          var bb = w.get_BoundingBox(null);
          if (bb != null) { wall.Min = Pt(bb.Min); wall.Max = Pt(bb.Max); }
          // BorderType is a local function declared below. C# allows it to be called before its
          // declaration.
          wall.Border1H = BorderType(BuiltInParameter.AUTO_MULLION_BORDER1_GRID2);
          wall.Border2H = BorderType(BuiltInParameter.AUTO_MULLION_BORDER2_GRID2);
          wall.Border1V = BorderType(BuiltInParameter.AUTO_MULLION_BORDER1_GRID1);
          wall.Border2V = BorderType(BuiltInParameter.AUTO_MULLION_BORDER2_GRID1);
          var wallCurve = lc.Curve;
          double length = wallCurve.Length;
          // This reads a mullion type id from the wall type. It returns null when the parameter is
          // missing or does not name a MullionType.
          string BorderType(BuiltInParameter bp) {
            var id = w.WallType.get_Parameter(bp)?.AsElementId();
            var mt = id != null ? doc.GetElement(id) as MullionType : null;
            if (mt == null) return null;
            AddMullionType(m, mt);
            return mt.Name;
          }
          foreach (ElementId mid in grid.GetMullionIds()) {
            var mu = doc.GetElement(mid) as Mullion;
            if (mu == null) continue;
            var mc = mu.LocationCurve;
            if (mc == null) continue;
            var at = mc.Evaluate(0.5, true);
            // A mullion counts as a border when its midpoint is within 0.1 of either wall end
            // along the curve, or within 0.15 of the wall box's bottom or top. For example, on a
            // straight wall of length 20, a midpoint at along 19.95 is a border because 19.95 >
            // 19.9.
            double along = Along(wallCurve, at);
            bool border = along < 0.1 || along > length - 0.1
              || (bb != null && (Math.Abs(at.Z - bb.Min.Z) < 0.15 || Math.Abs(at.Z - bb.Max.Z) < 0.15));
            var mt = mu.MullionType;
            if (mt != null) AddMullionType(m, mt);
            wall.Mullions.Add(new MullionDto { Id = Id(mid), Mid = Pt(at), Start = Pt(mc.GetEndPoint(0)), End = Pt(mc.GetEndPoint(1)), Type = mt?.Name, Border = border });
            // Mullions are not carried. The shape pass meshes them and uses MullionOwner to set
            // each mesh's Owner to this wall's id.
            MullionOwner[Id(mid)] = wall.Id;
          }
          m.CurtainWalls.Add(wall);
          carried.Add(wall.Id);
          Count(m, w, "native");
        } catch (Exception ex) { Log.Add("curtain wall " + w.Id + ": " + ex.Message); }
      }

      Log.Stage("read floors");
      var floorTypes = new HashSet<string>();
      foreach (Floor fl in new FilteredElementCollector(doc).OfClass(typeof(Floor))) {
        var sk = doc.GetElement(fl.SketchId) as Sketch;
        if (sk == null) continue;
        var fd = new FloorDto {
          Id = Id(fl.Id), Type = fl.FloorType.Name, LevelId = Id(fl.LevelId),
          Offset = fl.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.AsDouble() ?? 0,
          Structural = (fl.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)?.AsInteger() ?? 0) == 1
        };
        // If any curve in any loop is unsupported, ok becomes false and the floor is skipped. A
        // floor with no loops is skipped as well.
        bool ok = true;
        foreach (CurveArray ca in sk.Profile) {
          var loop = new List<CurveDto>();
          foreach (Curve c in ca) {
            var d = Cv(c);
            if (d == null) { ok = false; break; }
            loop.Add(d);
          }
          fd.Loops.Add(loop);
        }
        if (!ok || fd.Loops.Count == 0) continue;
        // A floor type's layers are recorded once, the first time its name is seen.
        if (floorTypes.Add(fd.Type)) m.FloorTypes.Add(Layers(doc, fl.FloorType, "Floor"));
        var bb = fl.get_BoundingBox(null);
        if (bb != null) { fd.Min = Pt(bb.Min); fd.Max = Pt(bb.Max); }
        try {
          // For shape-edited floors, the slab shape vertex positions are kept. ShapePoints stays
          // null when there is no editor or the editor is not enabled.
          var editor = RevitCompat.GetSlabShapeEditor(fl);
          if (editor != null && editor.IsEnabled) {
            fd.ShapePoints = new List<P>();
            foreach (SlabShapeVertex sv in editor.SlabShapeVertices) fd.ShapePoints.Add(Pt(sv.Position));
          }
        } catch { }
        m.Floors.Add(fd);
        carried.Add(fd.Id);
        Count(m, fl, "native");
      }
      var ceilingTypes = new HashSet<string>();
      // Ceilings take their type from GetTypeId and their loops from Loops. A ceiling is dropped
      // when the type is not a CeilingType or when Loops fails.
      foreach (Ceiling ce in new FilteredElementCollector(doc).OfClass(typeof(Ceiling))) {
        var sk = doc.GetElement(ce.SketchId) as Sketch;
        if (sk == null) continue;
        var ct = doc.GetElement(ce.GetTypeId()) as CeilingType;
        if (ct == null) continue;
        var cd = new CeilingDto {
          Id = Id(ce.Id), Type = ct.Name, LevelId = Id(ce.LevelId),
          Offset = ce.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM)?.AsDouble() ?? 0
        };
        if (!Loops(sk, cd.Loops)) continue;
        if (ceilingTypes.Add(ct.Name)) m.CeilingTypes.Add(Layers(doc, ct, "Ceiling"));
        var bb = ce.get_BoundingBox(null);
        if (bb != null) { cd.Min = Pt(bb.Min); cd.Max = Pt(bb.Max); }
        m.Ceilings.Add(cd);
        carried.Add(cd.Id);
        Count(m, ce, "native");
      }

      Log.Stage("read toposolids, roofs");
      foreach (TopographySurface ts in new FilteredElementCollector(doc).OfClass(typeof(TopographySurface)).Cast<TopographySurface>()) {
        try {
          // HostId -1 marks a surface that is not a sub-region.
          var td = new ToposolidDto { Id = Id(ts.Id), Type = ts.Name, HostId = -1 };
          // A sub-region keeps its host id and its boundary loops. Any other surface keeps its
          // points and needs at least three of them.
          if (ts.IsSiteSubRegion) {
            var sub = ts.AsSiteSubRegion();
            td.HostId = Id(sub.HostId);
            bool ok = true;
            foreach (CurveLoop cl in sub.GetBoundary()) {
              var loop = new List<CurveDto>();
              foreach (Curve c in cl) {
                var d = Cv(c);
                if (d == null) { ok = false; break; }
                loop.Add(d);
              }
              // When a curve is unsupported, this breaks out of the outer loop too, and the whole
              // surface is skipped.
              if (!ok) break;
              td.Loops.Add(loop);
            }
            if (!ok || td.Loops.Count == 0) continue;
          } else {
            foreach (XYZ pt in ts.GetPoints()) td.Points.Add(Pt(pt));
            if (td.Points.Count < 3) continue;
          }
          var bb = ts.get_BoundingBox(null);
          if (bb != null) { td.Min = Pt(bb.Min); td.Max = Pt(bb.Max); }
          m.Topographies.Add(td);
          carried.Add(td.Id);
          Count(m, ts, "native");
        } catch (Exception ex) { Log.Add("topography " + ts.Id + ": " + ex.Message); }
      }
      var roofTypes = new HashSet<string>();
      foreach (FootPrintRoof rf in new FilteredElementCollector(doc).OfClass(typeof(FootPrintRoof))) {
        try {
          var profiles = rf.GetProfiles();
          // Only footprint roofs with exactly one profile loop are read.
          if (profiles.Size != 1) continue;
          var rd = new RoofDto {
            Id = Id(rf.Id), Type = rf.RoofType.Name, LevelId = Id(rf.LevelId),
            Offset = rf.get_Parameter(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM)?.AsDouble() ?? 0
          };
          bool ok = true;
          // Each edge adds its curve, its slope flag, its slope angle and its overhang at the same
          // index, so the four lists stay the same length. The angle is 0 when the edge defines no
          // slope, and the overhang is 0 when it cannot be read.
          foreach (ModelCurve mc in profiles[0]) {
            var d = Cv(mc.GeometryCurve);
            if (d == null) { ok = false; break; }
            rd.Loop.Add(d);
            bool slope = rf.get_DefinesSlope(mc);
            rd.Slopes.Add(slope);
            rd.SlopeValues.Add(slope ? rf.get_SlopeAngle(mc) : 0);
            double overhang = 0;
            try { overhang = rf.get_Overhang(mc); } catch { }
            rd.Overhangs.Add(overhang);
          }
          // A roof needs at least three edges, and every edge must be a supported curve.
          if (!ok || rd.Loop.Count < 3) continue;
          if (roofTypes.Add(rd.Type)) m.RoofTypes.Add(Layers(doc, rf.RoofType, "Roof"));
          var bb = rf.get_BoundingBox(null);
          if (bb != null) { rd.Min = Pt(bb.Min); rd.Max = Pt(bb.Max); }
          m.Roofs.Add(rd);
          carried.Add(rd.Id);
          Count(m, rf, "native");
        } catch (Exception ex) { Log.Add("roof " + rf.Id + ": " + ex.Message); }
      }

      Log.Stage("read doors and windows");
      // Doors and windows are kept only when their host is a basic wall read above. Those in other
      // hosts are not carried and go to the shape pass.
      var hostWalls = new HashSet<long>(m.Walls.Select(x => x.Id));
      // The same geometry options, at fine detail with no references and no hidden objects, serve
      // the opening meshes and the shape pass.
      var gopt = new Options { DetailLevel = ViewDetailLevel.Fine, ComputeReferences = false, IncludeNonVisibleObjects = false };
      foreach (var bic in new[] { BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows }) {
        foreach (FamilyInstance fi in new FilteredElementCollector(doc).OfCategory(bic).OfClass(typeof(FamilyInstance))) {
          if (fi.Host == null || !hostWalls.Contains(Id(fi.Host.Id))) continue;
          var loc = fi.Location as LocationPoint;
          if (loc == null) continue;
          var sym = fi.Symbol;
          var op = new OpeningDto {
            Id = Id(fi.Id), Category = bic == BuiltInCategory.OST_Doors ? "Door" : "Window",
            Family = sym.FamilyName, Type = sym.Name, HostWallId = Id(fi.Host.Id),
            Point = Pt(loc.Point), LevelId = Id(fi.LevelId), FacingFlipped = fi.FacingFlipped, HandFlipped = fi.HandFlipped,
            Width = bic == BuiltInCategory.OST_Doors ? P(BuiltInParameter.DOOR_WIDTH) : P(BuiltInParameter.WINDOW_WIDTH),
            Height = bic == BuiltInCategory.OST_Doors ? P(BuiltInParameter.DOOR_HEIGHT) : P(BuiltInParameter.WINDOW_HEIGHT),
            Sill = fi.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM)?.AsDouble() ?? 0
          };
          // When the built-in width or height is missing or not positive, a parameter named Width
          // or Height is tried, on the instance first and then on the type. It is used only if it
          // stores a double.
          if (op.Width <= 0) op.Width = Num("Width");
          if (op.Height <= 0) op.Height = Num("Height");
          // Cut sets the cut size from the rough size parameters. If a size is still not positive
          // and the host wall is straight, the bounding box is projected onto the wall direction.
          // For example, box extents (4, 0.5, 7) on a wall along X give CutWidth 4·1 + 0.5·0 = 4
          // and CutHeight 7.
          Cut(fi, (Wall)fi.Host, op);
          if (op.CutWidth <= 0 || op.CutHeight <= 0) {
            var bb = fi.get_BoundingBox(null);
            if (bb != null && fi.Host is Wall hw && hw.Location is LocationCurve lc && lc.Curve is Line hl) {
              var dir = hl.Direction.Normalize();
              var ext = bb.Max - bb.Min;
              op.CutWidth = Math.Abs(ext.X * dir.X) + Math.Abs(ext.Y * dir.Y);
              op.CutHeight = ext.Z;
              op.CutBottom = new P(loc.Point.X, loc.Point.Y, bb.Min.Z);
            }
          }
          // Look holds the opening's own mesh. Calling Shape can also add a definition to m.Defs.
          op.Look = Shape(doc, fi, gopt, m);
          // projectNames is computed on first use and kept in a static field until ResetForPanel
          // clears it.
          try { op.FamParams = Params.FamilyParams(fi, projectNames ?? (projectNames = Params.ProjectNames(doc))); } catch { }
          m.Openings.Add(op);
          carried.Add(op.Id);
          Count(m, fi, "native");
          // P reads a built-in parameter from the instance, then from the type, and gives 0 when
          // neither has it.
          double P(BuiltInParameter p) { var q = fi.get_Parameter(p); return q != null ? q.AsDouble() : (sym.get_Parameter(p)?.AsDouble() ?? 0); }
          double Num(string n) { var q = fi.LookupParameter(n) ?? sym.LookupParameter(n); return q != null && q.StorageType == StorageType.Double ? q.AsDouble() : 0; }
        }
      }

      Log.Stage("read rooms");
      // The room boundary location is stored as the enum's integer value. It keeps its default if
      // reading it throws.
      try { m.RoomBoundary = (int)AreaVolumeSettings.GetAreaVolumeSettings(doc).GetSpatialElementBoundaryLocation(SpatialElementType.Room); } catch { }
      // Room separation lines that are bound lines or arcs are carried with their level.
      foreach (Element e in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_RoomSeparationLines).WhereElementIsNotElementType()) {
        var ce = e as CurveElement;
        if (ce == null || ce.GeometryCurve == null) continue;
        var d = Cv(ce.GeometryCurve);
        if (d == null) continue;
        m.RoomLines.Add(new RoomLineDto { LevelId = Id(e.LevelId), Curve = d });
        carried.Add(Id(e.Id));
        Count(m, e, "native");
      }
      foreach (Element e in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType()) {
        var room = e as Room;
        // Rooms with no area, or without a point location, are skipped.
        if (room == null || room.Area <= 0) continue;
        var lp = room.Location as LocationPoint;
        if (lp == null) continue;
        var loops = new List<List<CurveDto>>();
        try {
          // Boundary segments with unsupported curves are left out of their loop, so a loop can
          // have gaps. If GetBoundarySegments throws, loops stays empty.
          foreach (IList<BoundarySegment> segs in room.GetBoundarySegments(new SpatialElementBoundaryOptions())) {
            var loop = new List<CurveDto>();
            foreach (BoundarySegment bs in segs) {
              var d = Cv(bs.GetCurve());
              if (d != null) loop.Add(d);
            }
            if (loop.Count > 0) loops.Add(loop);
          }
        } catch { }
        // When Spatial.InsidePoint gives null, the room's location point is used instead.
        var inside = Spatial.InsidePoint(loops, Pt(lp.Point)) ?? Pt(lp.Point);
        m.Rooms.Add(new RoomDto {
          Id = Id(room.Id), Name = room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? "", Number = room.Number,
          Department = room.get_Parameter(BuiltInParameter.ROOM_DEPARTMENT)?.AsString(), LevelId = Id(room.LevelId),
          Point = inside, Area = room.Area, Loops = loops,
          UpperLevelId = room.UpperLimit != null ? Id(room.UpperLimit.Id) : -1, UpperOffset = room.LimitOffset, BaseOffset = room.BaseOffset
        });
        carried.Add(Id(room.Id));
        Count(m, room, "native");
      }
      // ReadSweeps runs after the walls are read, because it keeps only sweeps whose hosts are in
      // m.Walls.
      try { ReadSweeps(doc, m); } catch (Exception ex) { Log.Add("wall sweeps: " + ex.Message); }
      try { m.SlabEdges = SlabEdges.Read(doc, m); } catch (Exception ex) { Log.Add("slab edges: " + ex.Message); }

      Log.Stage("read stairs and railings");
      var stairOwner = new Dictionary<long, long>();
      // stairOwner stays empty if StairsRail.Read throws. Stair and railing parts then get no
      // Owner in the shape pass.
      try { stairOwner = StairsRail.Read(doc, m); } catch (Exception ex) { Log.Add("stairs/railings: " + ex.Message); }
      try { Structure.Read(doc, m); } catch (Exception ex) { Log.Add("structure: " + ex.Message); }
      try { m.Parts = Parts.Read(doc); } catch (Exception ex) { Log.Add("parts: " + ex.Message); }

      Log.Stage("read shapes");
      int seen = 0;
      // total counts every non-type element, the same set the loop below goes through, and is used
      // for progress ticks.
      int total = new FilteredElementCollector(doc).WhereElementIsNotElementType().GetElementCount();
      foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType()) {
        Log.Tick(seen++, total);
        var cat = e.Category;
        // Only elements in a model category that no reader carried are meshed. Nested family
        // instances, those with a SuperComponent, are skipped without being counted.
        if (cat == null || cat.CategoryType != CategoryType.Model || carried.Contains(Id(e.Id))) continue;
        var fi = e as FamilyInstance;
        if (fi != null && fi.SuperComponent != null) continue;
        if (e is CurveElement || e is SpatialElement || e is Level || e is Grid || e is View) { Count(m, e, "skip"); continue; }
        var s = Shape(doc, e, gopt, m);
        if (s == null) { Count(m, e, "skip"); continue; }
        long owner;
        // An owner is found in this order: the stair map first, then the mullion map, then a
        // railing that hosts the instance.
        if (stairOwner.TryGetValue(Id(e.Id), out owner)) s.Owner = owner;
        else if (MullionOwner.TryGetValue(Id(e.Id), out owner)) s.Owner = owner;
        else if (fi != null && fi.Host is Railing rl) s.Owner = Id(rl.Id);
        m.Shapes.Add(s);
        Count(m, e, "shape");
      }

      Log.Stage("read views and sheets");
      try { m.Docs = Docs.Read(doc); } catch (Exception ex) { Log.Add("views and sheets: " + ex.Message); }
      // Docs.SkipWhy is logged as key=count pairs, with the largest count first.
      if (Docs.SkipWhy.Count > 0)
        Log.Add("dimensions not carried, by what they point at: " + string.Join(", ", Docs.SkipWhy.OrderByDescending(x => x.Value).Select(x => x.Key + "=" + x.Value)));
      try {
        Log.Stage("read parameters");
        // ids is a deferred query. It is evaluated once for Params.Read and again for the workset
        // loop.
        var ids = m.Walls.Select(x => x.Id).Concat(m.Floors.Select(x => x.Id)).Concat(m.Ceilings.Select(x => x.Id))
          .Concat(m.Roofs.Select(x => x.Id)).Concat(m.Rooms.Select(x => x.Id)).Concat(m.Openings.Select(x => x.Id))
          .Concat(m.CurtainWalls.Select(x => x.Id)).Concat(m.Shapes.Select(x => x.Id));
        m.Params = Params.Read(doc, ids.Distinct());
        // Worksets are read only for workshared documents. Only user worksets are listed, and an
        // element in any other kind of workset gets no entry in WorksetOf.
        if (doc.IsWorkshared) {
          var table = doc.GetWorksetTable();
          m.Worksets = new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).Select(ws => ws.Name).ToList();
          m.WorksetOf = new Dictionary<long, string>();
          foreach (long id in ids.Distinct()) {
            var wid = doc.GetWorksetId(RevitCompat.Id(id));
            if (wid == WorksetId.InvalidWorksetId) continue;
            var ws = table.GetWorkset(wid);
            if (ws != null && ws.Kind == WorksetKind.UserWorkset) m.WorksetOf[id] = ws.Name;
          }
        }
      } catch (Exception ex) { Log.Add("parameters/worksets: " + ex.Message); }

      Log.Stage("read write");
      // The JSON is written before Log.Extra is set. Extra only summarises counts. Triangles is
      // the index count divided by three, summed over the shapes and the definitions.
      File.WriteAllText(job.Output, JsonConvert.SerializeObject(m));
      Log.Extra = new {
        Version = m.SourceVersion, Levels = m.Levels.Count, Grids = m.Grids.Count, Walls = m.Walls.Count,
        Floors = m.Floors.Count, Openings = m.Openings.Count, Ceilings = m.Ceilings.Count, Roofs = m.Roofs.Count,
        Rooms = m.Rooms.Count, Stairs = m.Stairs.Count,
        StraightStairs = m.Stairs.Count(x => x.Runs.Count > 0 && x.Runs.All(r => r.Straight)),
        Railings = m.Railings.Count, Toposolids = m.Toposolids.Count, CurtainWalls = m.CurtainWalls.Count,
        GridLines = m.CurtainWalls.Sum(x => x.Lines.Count), RoomLines = m.RoomLines.Count,
        Views = m.Docs?.Views.Count, Sheets = m.Docs?.Sheets.Count,
        ParamDefs = m.Params?.Defs.Count, ParamValues = m.Params?.Values.Count,
        Shapes = m.Shapes.Count, Instances = m.Shapes.Count(x => x.Def != null), Defs = m.Defs.Count,
        Triangles = m.Shapes.Sum(x => x.T.Count / 3) + m.Defs.Values.Sum(x => x.T.Count / 3),
        Found = m.Found
      };
    }

    // Rough opening size where the family has one, else the opening's own size
    static void Cut(FamilyInstance fi, Wall wall, OpeningDto d) {
      double P(BuiltInParameter bp) { var q = fi.get_Parameter(bp); return q != null ? q.AsDouble() : (fi.Symbol.get_Parameter(bp)?.AsDouble() ?? 0); }
      double cw = P(BuiltInParameter.FAMILY_ROUGH_WIDTH_PARAM), ch = P(BuiltInParameter.FAMILY_ROUGH_HEIGHT_PARAM);
      d.CutWidth = cw > 0 ? cw : d.Width;
      d.CutHeight = ch > 0 ? ch : d.Height;
      var p = ((LocationPoint)fi.Location).Point;
      var lvl = fi.Document.GetElement(fi.LevelId) as Level;
      // The bottom is the level elevation plus the sill height, at the insertion point's X and Y.
      // Without a level, the insertion point's own Z is the base. For example, a level at 10 with
      // a sill of 3 gives a bottom of 13.
      double bottom = (lvl != null ? lvl.ProjectElevation : p.Z) + d.Sill;
      d.CutBottom = new P(p.X, p.Y, bottom);
    }

    /// <summary>
    /// Returns null when the geometry cannot be read or meshes to nothing. Callers treat null as a
    /// skip.
    /// </summary>
    static ShapeDto Shape(Document doc, Element e, Options gopt, CamModel m) {
      GeometryElement ge;
      try { ge = e.get_Geometry(gopt); } catch { return null; }
      if (ge == null) return null;
      // Category is the name of the BuiltInCategory that matches the element's category id.
      var d = new ShapeDto { Id = Id(e.Id), Category = ((BuiltInCategory)(int)RevitCompat.Value(e.Category.Id)).ToString(), Name = e.Name };
      var fi = e as FamilyInstance;
      if (fi != null) { d.Family = fi.Symbol?.FamilyName; d.LevelId = Id(fi.LevelId); }
      // A single instance becomes a shared definition placed by its transform
      var list = ge.ToList();
      // The symbol geometry is meshed in family coordinates using the identity transform, then
      // hashed. The instance keeps only the hash, the definition's material and 12 numbers: the
      // origin, then BasisX, BasisY and BasisZ.
      if (list.Count == 1 && list[0] is GeometryInstance soleGi) {
        var h = new ShapeDto { Category = d.Category, Name = fi?.Symbol?.Name ?? e.Name, Family = d.Family };
        if (fi != null) { try { h.FamParams = Params.FamilyParams(fi, projectNames ?? (projectNames = Params.ProjectNames(doc))); } catch { } }
        Tessellate(doc, soleGi.GetSymbolGeometry(), Transform.Identity, h);
        if (h.T.Count == 0) return null;
        string hash = Hash(h);
        // The first definition stored under a hash is kept. Later instances with the same hash
        // reuse its name and FamParams.
        if (!m.Defs.ContainsKey(hash)) m.Defs[hash] = h;
        var gtf = soleGi.Transform;
        d.Def = hash; d.Material = h.Material;
        d.Tf = new List<double> { gtf.Origin.X, gtf.Origin.Y, gtf.Origin.Z, gtf.BasisX.X, gtf.BasisX.Y, gtf.BasisX.Z, gtf.BasisY.X, gtf.BasisY.Y, gtf.BasisY.Z, gtf.BasisZ.X, gtf.BasisZ.Y, gtf.BasisZ.Z };
        return d;
      }
      // Any other geometry is meshed in world coordinates directly into the shape.
      Tessellate(doc, ge, Transform.Identity, d);
      return d.T.Count == 0 ? null : d;
    }


    // A definition's identity is its mesh and category, so one box is one
    // definition rather than a new one for every placement
    static string Hash(ShapeDto d) {
      // This is FNV-1a over 64 bits. Each value's eight bytes are mixed in lowest byte first: XOR,
      // then multiply by the FNV prime.
      ulong h = 1469598103934665603ul;
      void Mix(long v) { for (int i = 0; i < 8; i++) { h = h ^ (byte)(v >> (8 * i)); h *= 1099511628211ul; } }
      // Each coordinate is scaled by 100000 and rounded, so meshes that agree to five decimals
      // hash the same.
      foreach (double x in d.V) Mix((long)Math.Round(x * 100000));
      foreach (int i in d.T) Mix(i);
      foreach (char c in d.Category) Mix(c);
      return h.ToString("x16");
    }
  }
}
