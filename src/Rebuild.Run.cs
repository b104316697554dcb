/*
 * Rebuilds a Revit project from a JSON model file. It opens a new document from a template, clears
 * the template's views, and then creates levels, types, coordinates, grids, walls, floors,
 * ceilings, site surfaces, roofs, curtain walls, openings, rooms, stairs, families and free shapes
 * in a fixed order, each stage inside its own transactions. Later stages find earlier results
 * through shared maps such as levels, walls and the static NewIds table, which maps source ids to
 * new element ids, so the stage order matters. Every outcome is counted in named Tally rows, and
 * bounding-box checks against the source move counts from Made to Lossy. The document is saved to
 * the job's output path, as a central model when worksets are listed, and is then closed without a
 * further save.
 */
namespace Cam.Downgrade
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Linq;
    using Autodesk.Revit.ApplicationServices;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Architecture;
    using Autodesk.Revit.DB.Structure;
    using Newtonsoft.Json;

    public static partial class Rebuild
    {
        /// <summary>
        /// An exception that no stage catches ends Run: inside the main try the finally still
        /// closes the unsaved document, while errors earlier (reading or parsing the input,
        /// creating the document, clearing the template views) leave without that close.
        /// </summary>
        public static void Run(Application app, JobFile job)
        {
            // The whole input file is read and deserialized at once, so a missing file or
            // malformed JSON throws here, before any document exists.
            var m = JsonConvert.DeserializeObject<CamModel>(File.ReadAllText(job.Input));
            // Progress planning is optional: a failure is only logged and the rebuild goes on
            // without it.
            try { PlanProgress(m); } catch (Exception ex) { Log.Add("progress plan: " + ex.Message); }
            // PickTemplate's answer is used only if it names an existing file; otherwise Revit's
            // default project template is tried, and any exception while reading that default is
            // swallowed, leaving tpl as it was.
            string tpl = PickTemplate(app.VersionNumber, m, job.Template);
            if (string.IsNullOrEmpty(tpl) || !File.Exists(tpl))
            {
                try { string dflt = app.DefaultProjectTemplate; if (!string.IsNullOrEmpty(dflt) && File.Exists(dflt)) tpl = dflt; }
                catch { }
            }
            Document doc;
            // With no usable template the project starts from Revit's empty document in the
            // model's unit system, and the log records the places that were searched.
            if (!string.IsNullOrEmpty(tpl) && File.Exists(tpl))
            {
                Log.Add("template: " + tpl);
                doc = app.NewProjectDocument(tpl);
            }
            else
            {
                Log.Add("template: NONE FOUND (looked in C:\\ProgramData\\Autodesk\\RVT " + app.VersionNumber
                    + "\\Templates, '" + job.Template + "' and Revit's default); started from Revit's empty "
                    + (m.Imperial ? "imperial" : "metric") + " project");
                doc = app.NewProjectDocument(m.Imperial ? UnitSystem.Imperial : UnitSystem.Metric);
            }
            // Every non-template view is deleted (sheets and schedules are views too), together
            // with elevation markers, so the rebuilt project carries only the views made later
            // from the model.
            using (var tp = new Transaction(doc, "CAM clear template views"))
            {
                tp.Start(); Preprocessor.Attach(tp);
                int del = 0;
                var stale = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                    .Where(v => !v.IsTemplate)
                    .Select(v => v.Id).ToList();
                stale.AddRange(new FilteredElementCollector(doc).OfClass(typeof(ElevationMarker)).ToElementIds());
                // Deleting one element can remove others with it, such as a marker's elevation
                // views, so each id is fetched again before deletion; only deletions that actually
                // ran are counted, and refusals are skipped.
                foreach (var id in stale) { try { if (doc.GetElement(id) != null) { doc.Delete(id); del++; } } catch { } }
                Log.Add("template views, sheets and schedules cleared: " + del);
                tp.Commit();
            }
            // Topping up tag families from the template is best-effort; a failure only writes a
            // log line.
            try { TopUpTags(app, doc, tpl); } catch (Exception ex) { Log.Add("tag families not topped up: " + ex.Message); }
            var tally = new Dictionary<string, Tally>();
            // Returns the tally row for a name and creates it on first use, so any stage can
            // report under a new row name without setup; repeated names get the same object, so
            // counts from different stages add up.
            Tally Row(string name)
            {
                if (!tally.TryGetValue(name, out var found)) { found = new Tally(); tally[name] = found; }
                return found;
            }
            // This try has only a finally: an exception escaping a stage ends Run, and the
            // document is closed either way.
            try
            {
                // These maps carry results between stages: levels by source id for every
                // placement, types by name for walls, floors, ceilings and roofs, and new walls
                // and floors by source id for hosting openings and for the later deviation checks.
                var levels = new Dictionary<long, Level>();
                var mats = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
                var wallTypes = new Dictionary<string, WallType>();
                var floorTypes = new Dictionary<string, FloorType>();
                var walls = new Dictionary<long, Wall>();
                var floors = new List<Tuple<FloorDto, Floor>>();
                // Each entry holds the new element, the source box minimum and maximum, the report
                // row name and the source id, and is compared after the big transaction
                // regenerates.
                var checks = new List<Tuple<Element, P, P, string, long>>();
                var ceilingTypes = new Dictionary<string, CeilingType>();
                var roofTypes = new Dictionary<string, RoofType>();
                // Walls whose source cross-section is not upright are collected here and get their
                // slant or taper only after the main geometry transaction has committed.
                var slanted = new List<Tuple<WallDto, Wall>>();
                Log.Stage("levels and types");
                using (var tl = new Transaction(doc, "CAM levels and types"))
                {
                    tl.Start(); Preprocessor.Attach(tl);
                    // Existing levels are read once, before any are made, so template levels can
                    // be reused by name and the unmatched ones removed afterwards.
                    var oldLevels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList();
                    var planType = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                        .FirstOrDefault(x => x.ViewFamily == ViewFamily.FloorPlan);
                    // Source levels are handled from lowest to highest elevation. A template level
                    // with the same name is reused and moved to the source elevation; otherwise a
                    // new level is made and renamed, and a refused rename leaves the name Revit
                    // gave it.
                    foreach (var ld in m.Levels.OrderBy(x => x.Elevation))
                    {
                        var lvl = oldLevels.FirstOrDefault(x => x.Name == ld.Name);
                        if (lvl == null)
                        {
                            lvl = Level.Create(doc, ld.Elevation);
                            try { lvl.Name = ld.Name; } catch { }
                        }
                        else lvl.Elevation = ld.Elevation;
                        if (planType != null)
                        {
                            // Each level gets a floor plan (the template's were cleared above),
                            // because room lines and room outlines later need a plan on their level.
                            try { ViewPlan.Create(doc, planType.Id, lvl.Id); } catch { }
                        }
                        // Both maps record the level under its source id; walls, floors, ceilings,
                        // roofs, rooms and openings later look their level up by that id.
                        levels[ld.Id] = lvl;
                        NewIds[ld.Id] = lvl.Id;
                        Row("Levels").Made++;
                    }
                    // Template levels not matched by any source level are deleted; one that Revit
                    // refuses to delete stays in the project.
                    var keep = new HashSet<ElementId>(levels.Values.Select(x => x.Id));
                    foreach (var old in oldLevels.Where(x => !keep.Contains(x.Id)))
                    {
                        try { doc.Delete(old.Id); } catch { }
                    }
                    // Materials are matched by exact name among those already in the document; a
                    // new one gets the source colour and transparency. If creating or setting it
                    // throws, the material is skipped and is absent from mats for the later type
                    // layers.
                    foreach (var mt in m.Materials)
                    {
                        var mat = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().FirstOrDefault(x => x.Name == mt.Name);
                        if (mat == null)
                        {
                            try
                            {
                                mat = doc.GetElement(Material.Create(doc, mt.Name)) as Material;
                                mat.Color = new Color(mt.R, mt.G, mt.B);
                                mat.Transparency = mt.Transparency;
                            }
                            catch { continue; }
                        }
                        mats[mt.Name] = mat.Id;
                    }
                    // A basic wall type must exist in the document: First throws otherwise, and
                    // that exception ends Run. Each source wall type reuses a same-named type or
                    // duplicates the basic one, then gets its layers from SetLayers, and Made
                    // rises whether the type was reused or new.
                    var baseWall = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().First(x => x.Kind == WallKind.Basic);
                    foreach (var wt in m.WallTypes)
                    {
                        var type = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().FirstOrDefault(x => x.Name == wt.Name);
                        if (type == null) type = (WallType)baseWall.Duplicate(wt.Name);
                        SetLayers(type, wt, mats, Row("Wall types"));
                        wallTypes[wt.Name] = type;
                        Row("Wall types").Made++;
                    }
                    // Floor types follow the same pattern, duplicating the first floor type that
                    // is not a foundation slab, which also must exist.
                    var baseFloor = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>().First(x => !x.IsFoundationSlab);
                    foreach (var ft in m.FloorTypes)
                    {
                        var type = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>().FirstOrDefault(x => x.Name == ft.Name);
                        if (type == null) type = (FloorType)baseFloor.Duplicate(ft.Name);
                        SetLayers(type, ft, mats, Row("Floor types"));
                        floorTypes[ft.Name] = type;
                        Row("Floor types").Made++;
                    }
                    // Ceiling types are made only when some existing type has a compound structure
                    // to duplicate; with none, ceilingTypes stays empty and every ceiling later
                    // fails with "no level or type". Roof types below behave the same way.
                    var baseCeiling = new FilteredElementCollector(doc).OfClass(typeof(CeilingType)).Cast<CeilingType>().FirstOrDefault(x => x.GetCompoundStructure() != null);
                    if (baseCeiling != null)
                    {
                        foreach (var ct in m.CeilingTypes)
                        {
                            var type = new FilteredElementCollector(doc).OfClass(typeof(CeilingType)).Cast<CeilingType>().FirstOrDefault(x => x.Name == ct.Name);
                            if (type == null) type = (CeilingType)baseCeiling.Duplicate(ct.Name);
                            SetLayers(type, ct, mats, Row("Ceiling types"));
                            ceilingTypes[ct.Name] = type;
                            Row("Ceiling types").Made++;
                        }
                    }
                    var baseRoof = new FilteredElementCollector(doc).OfClass(typeof(RoofType)).Cast<RoofType>().FirstOrDefault(x => x.GetCompoundStructure() != null);
                    if (baseRoof != null)
                    {
                        foreach (var rt in m.RoofTypes)
                        {
                            var type = new FilteredElementCollector(doc).OfClass(typeof(RoofType)).Cast<RoofType>().FirstOrDefault(x => x.Name == rt.Name);
                            if (type == null) type = (RoofType)baseRoof.Duplicate(rt.Name);
                            SetLayers(type, rt, mats, Row("Roof types"));
                            roofTypes[rt.Name] = type;
                            Row("Roof types").Made++;
                        }
                    }
                    Preprocessor.Commit(tl);
                }
                // Coordinates are touched only when the model carries a position. The shared
                // position is set at the internal origin from the east-west, north-south,
                // elevation and angle values, and each of the three steps is counted or failed on
                // its own under Coordinates.
                if (m.HasPosition)
                {
                    using (var tc = new Transaction(doc, "CAM coordinates"))
                    {
                        tc.Start(); Preprocessor.Attach(tc);
                        try
                        {
                            doc.ActiveProjectLocation.SetProjectPosition(XYZ.Zero, new ProjectPosition(m.EastWest, m.NorthSouth, m.SharedElevation, m.Angle));
                            Row("Coordinates").Made++;
                        }
                        catch (Exception ex) { Row("Coordinates").Fail("shared position: " + ex.Message); }
                        MovePoint(doc, BasePoint.GetProjectBasePoint(doc), m.BasePoint, "base point", Row);
                        MovePoint(doc, BasePoint.GetSurveyPoint(doc), m.SurveyPoint, "survey point", Row);
                        Preprocessor.Commit(tc);
                    }
                }
                Log.Stage("grids, walls, floors, roofs");
                using (var tg = new Transaction(doc, "CAM grids, walls, floors"))
                {
                    tg.Start(); Preprocessor.Attach(tg);
                    // A grid whose curve is an arc becomes an arc grid; any other curve is cast to
                    // Line, so a curve of another kind throws and counts as a failed grid. A grid
                    // with source id 0 is built but not entered in NewIds, and a refused name
                    // keeps Revit's.
                    foreach (var gd in m.Grids)
                    {
                        try
                        {
                            var crv = C(gd.Curve);
                            var arc = crv as Arc;
                            var grid = arc != null ? Grid.Create(doc, arc) : Grid.Create(doc, (Line)crv);
                            try { grid.Name = gd.Name; } catch { }
                            if (gd.Id != 0) NewIds[gd.Id] = grid.Id;
                            Row("Grids").Made++;
                        }
                        catch (Exception ex) { Row("Grids").Fail(ex.Message); }
                    }
                    int tick = 0;
                    foreach (var wd in m.Walls)
                    {
                        // The progress tick counts walls against the combined number of walls and
                        // floors.
                        Log.Tick(tick++, m.Walls.Count + m.Floors.Count);
                        try
                        {
                            // A wall whose level was not rebuilt fails; a type name missing from
                            // wallTypes throws KeyNotFoundException, which lands in this wall's
                            // catch and also counts as a failure.
                            if (!levels.TryGetValue(wd.LevelId, out var lvl)) { Row("Walls").Fail("no level"); continue; }
                            Wall wall = null;
                            // A wall with an edited profile of at least three curves is first
                            // built from that profile and flipped to match. If that throws, any
                            // partly made wall is deleted and the wall falls back to a plain one
                            // on its location curve, with the reason kept among the first 20 notes
                            // of the Walls row.
                            if (wd.Profile != null && wd.Profile.Count >= 3)
                            {
                                try
                                {
                                    wall = Wall.Create(doc, wd.Profile.Select(cv => C(cv)).ToList(), wallTypes[wd.Type].Id, lvl.Id, wd.Structural);
                                    if (wall.Flipped != wd.Flipped) wall.Flip();
                                }
                                catch (Exception ex)
                                {
                                    if (wall != null) try { doc.Delete(wall.Id); } catch { }
                                    wall = null;
                                    if (Row("Walls").Why.Count < 20)
                                        Row("Walls").Why.Add(string.Format("wall {0}: edited profile not rebuilt ({1}), plain wall used", wd.Id, ex.Message));
                                }
                            }
                            // A plain wall gets the source height, raised to Tolerance when it is
                            // zero or negative, plus base offset, flip and structural flag.
                            if (wall == null)
                                wall = Wall.Create(doc, C(wd.Curve), wallTypes[wd.Type].Id, lvl.Id, Math.Max(wd.Height, Tolerance), wd.BaseOffset, wd.Flipped, wd.Structural);
                            if (!wd.RoomBounding) wall.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING)?.Set(0);
                            // The cross-section value is read from the Shape dictionary, keyed by
                            // the parameter's integer id written as text; any value other than
                            // "i:1" queues the wall for the slant or taper pass.
                            if (wd.Shape != null && wd.Shape.TryGetValue(((int)BuiltInParameter.WALL_CROSS_SECTION).ToString(), out var cross) && cross != "i:1")
                                slanted.Add(Tuple.Create(wd, wall));
                            // End 0 is the wall's start and end 1 its end; disallowing a join is
                            // best-effort and a refusal is ignored.
                            if (!wd.JoinStart)
                            {
                                try { WallUtils.DisallowWallJoinAtEnd(wall, 0); } catch { }
                            }
                            if (!wd.JoinEnd)
                            {
                                try { WallUtils.DisallowWallJoinAtEnd(wall, 1); } catch { }
                            }
                            // Only walls without a profile whose top level was rebuilt get a top
                            // constraint, which replaces the height given at creation by the top
                            // level plus the top offset.
                            if (wd.Profile == null && wd.TopLevelId > 0 && levels.TryGetValue(wd.TopLevelId, out var top))
                            {
                                wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.Set(top.Id);
                                wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.Set(wd.TopOffset);
                            }
                            wall.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM)?.Set(wd.LocationLine);
                            walls[wd.Id] = wall;
                            NewIds[wd.Id] = wall.Id;
                            Row("Walls").Made++;
                        }
                        catch (Exception ex) { Row("Walls").Fail(ex.Message); }
                    }
                    // Each source loop becomes a CurveLoop, and the floor is made on its level
                    // with the type looked up by name, so a missing type throws and counts as a
                    // failed floor; the offset from the level is set afterwards.
                    foreach (var fd in m.Floors)
                    {
                        try
                        {
                            if (!levels.TryGetValue(fd.LevelId, out var lvl)) { Row("Floors").Fail("no level"); continue; }
                            var loops = fd.Loops.Select(lp => CurveLoop.Create(lp.Select(cv => C(cv)).ToList())).ToList();
                            var floor = Floor.Create(doc, loops, floorTypes[fd.Type].Id, lvl.Id, fd.Structural, null, 0d);
                            floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.Set(fd.Offset);
                            // For a shape-edited floor the document is regenerated first so the
                            // slab shape editor sees the new floor. Source points already matching
                            // a vertex within 0.01 ft in both X and Y are skipped, so only new
                            // points are drawn.
                            if (fd.ShapePoints != null && fd.ShapePoints.Count > 0)
                            {
                                try
                                {
                                    doc.Regenerate();
                                    var ed = RevitCompat.GetSlabShapeEditor(floor);
                                    ed.Enable();
                                    var have = ed.SlabShapeVertices.Cast<SlabShapeVertex>().Select(vx => vx.Position).ToList();
                                    var pts = fd.ShapePoints
                                        .Where(sp => !have.Any(h => Math.Abs(h.X - sp.X) < 0.01 && Math.Abs(h.Y - sp.Y) < 0.01))
                                        .Select(sp => X(sp)).ToList();
                                    if (pts.Count > 0)
                                    {
                                        int refused = 0;
                                        // mid is the centroid of the points still to draw; for
                                        // points (0,0), (10,0) and (10,10) it is (6.67, 3.33).
                                        XYZ mid = pts.Aggregate(XYZ.Zero, (sum, next) => sum + next) / pts.Count;
                                        foreach (var pt in pts)
                                        {
                                            // A point Revit refuses is tried once more, moved
                                            // 0.0033 ft (about 1 mm) toward the centroid in plan;
                                            // a point lying at the centroid is retried unmoved.
                                            // Only a second refusal counts as refused and is
                                            // logged.
                                            try { ed.DrawPoint(pt); continue; } catch { }
                                            var inward = new XYZ(mid.X - pt.X, mid.Y - pt.Y, 0d);
                                            var nudged = inward.GetLength() > 1e-06 ? pt + inward.Normalize() * 0.0033 : pt;
                                            try { ed.DrawPoint(nudged); }
                                            catch (Exception ex)
                                            {
                                                refused++;
                                                Log.Add(string.Format("diag floor {0}: point {1:0.00},{2:0.00},{3:0.00} refused: {4}", fd.Id, pt.X, pt.Y, pt.Z, ex.Message));
                                            }
                                        }
                                        // The Floors row keeps at most 20 notes; later refusals
                                        // reach only the log.
                                        if (refused > 0 && Row("Floors").Why.Count < 20)
                                            Row("Floors").Why.Add(string.Format("floor {0}: {1} of {2} shape points refused", fd.Id, refused, pts.Count));
                                    }
                                    // After regenerating, each vertex matched in plan to a source
                                    // point within 0.01 ft and more than 0.001 ft off in Z is
                                    // given a height relative to the level elevation plus the
                                    // floor offset: with level 10, offset 0.5 and a wanted Z of
                                    // 11.2 the vertex is set to 0.7.
                                    doc.Regenerate();
                                    double baseZ = lvl.ProjectElevation + fd.Offset;
                                    foreach (SlabShapeVertex sv in ed.SlabShapeVertices)
                                    {
                                        var want = fd.ShapePoints.FirstOrDefault(sp => Math.Abs(sp.X - sv.Position.X) < 0.01 && Math.Abs(sp.Y - sv.Position.Y) < 0.01);
                                        if (want != null && Math.Abs(sv.Position.Z - want.Z) > 0.001)
                                            ed.ModifySubElement(sv, want.Z - baseZ);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    if (Row("Floors").Why.Count < 20)
                                        Row("Floors").Why.Add(string.Format("floor {0}: shape points not set ({1})", fd.Id, ex.Message));
                                }
                            }
                            // Built floors are kept with their source data for the bounding-box
                            // check at the end of this transaction.
                            floors.Add(Tuple.Create(fd, floor));
                            NewIds[fd.Id] = floor.Id;
                            Row("Floors").Made++;
                        }
                        catch (Exception ex) { Row("Floors").Fail(ex.Message); }
                    }
                    // A ceiling needs both its level and its type; a missing one is reported as a
                    // failure without throwing. Built ceilings join the deviation checks.
                    foreach (var cl in m.Ceilings)
                    {
                        try
                        {
                            if (!levels.TryGetValue(cl.LevelId, out var lvl) || !ceilingTypes.TryGetValue(cl.Type, out var ctype))
                            {
                                Row("Ceilings").Fail("no level or type");
                                continue;
                            }
                            var loops = cl.Loops.Select(lp => CurveLoop.Create(lp.Select(cv => C(cv)).ToList())).ToList();
                            var ceiling = Ceiling.Create(doc, loops, ctype.Id, lvl.Id);
                            ceiling.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM)?.Set(cl.Offset);
                            checks.Add(Tuple.Create<Element, P, P, string, long>(ceiling, cl.Min, cl.Max, "Ceilings", cl.Id));
                            NewIds[cl.Id] = ceiling.Id;
                            Row("Ceilings").Made++;
                        }
                        catch (Exception ex) { Row("Ceilings").Fail(ex.Message); }
                    }
                    // Toposolids become topography surfaces. Sorting puts whole solids (HostId 0
                    // or less) before subdivisions so each subdivision finds its host in NewIds;
                    // OrderBy is stable, so source order holds within each group.
                    foreach (var ts in m.Toposolids.OrderBy(x => x.HostId > 0 ? 1 : 0))
                    {
                        try
                        {
                            if (ts.HostId > 0)
                            {
                                if (!NewIds.TryGetValue(ts.HostId, out var host))
                                {
                                    Row("Toposolids").Fail(string.Format("toposolid {0}: subdivision whose toposolid was not rebuilt", ts.Id));
                                    continue;
                                }
                                // A subdivision becomes a site subregion of its host surface, and
                                // NewIds maps the subdivision to the subregion's topography
                                // surface. It is counted as lossy, not made.
                                var subLoops = ts.Loops.Select(lp => CurveLoop.Create(lp.Select(cv => C(cv)).ToList())).ToList();
                                var sub = SiteSubRegion.Create(doc, subLoops, host);
                                NewIds[ts.Id] = sub.TopographySurface.Id;
                                Row("Toposolids").Lossy(string.Format("toposolid {0}: subdivision rebuilt as a subregion of the topography surface (Revit {1} has no toposolids)", ts.Id, app.VersionNumber));
                                continue;
                            }
                            // Surface points are the solid's own points, or when it has none the
                            // start point of each loop curve. They are thinned on a 0.01 ft plan
                            // grid: X values 1.004 and 1.006 give keys 100 and 101 and both stay,
                            // while 1.004 and 1.0049 both give 100 and only the first stays.
                            var seen = new HashSet<string>();
                            var pts = new List<XYZ>();
                            var source = ts.Points.Count > 0
                                ? ts.Points
                                : ts.Loops.SelectMany(lp => lp).Select(cv => { var e = C(cv).GetEndPoint(0); return new P { X = e.X, Y = e.Y, Z = e.Z }; }).ToList();
                            foreach (var pt in source)
                            {
                                if (seen.Add(Math.Round(pt.X / 0.01) + "|" + Math.Round(pt.Y / 0.01))) pts.Add(X(pt));
                            }
                            // A topography surface needs at least three distinct points, so fewer
                            // is a failure for this solid.
                            if (pts.Count < 3)
                            {
                                Row("Toposolids").Fail(string.Format("toposolid {0}: too few surface points for a topography surface", ts.Id));
                                continue;
                            }
                            // A whole toposolid is counted only as lossy, with the reason that
                            // thickness and layers are lost, and is not added to the deviation
                            // checks.
                            var surface = TopographySurface.Create(doc, pts);
                            NewIds[ts.Id] = surface.Id;
                            Row("Toposolids").Lossy(string.Format("toposolid {0}: rebuilt as a topography surface (Revit {1} has no toposolids): same top surface, no thickness or layers", ts.Id, app.VersionNumber));
                        }
                        catch (Exception ex) { Row("Toposolids").Fail(string.Format("toposolid {0}: {1}", ts.Id, ex.Message)); }
                    }
                    // Topographies may be null in the model. They use the same hosts-first order,
                    // but their points are used as given with no thinning, and whole surfaces join
                    // the deviation checks.
                    foreach (var topo in (m.Topographies ?? new List<ToposolidDto>()).OrderBy(x => x.HostId > 0 ? 1 : 0))
                    {
                        try
                        {
                            if (topo.HostId > 0)
                            {
                                if (!NewIds.TryGetValue(topo.HostId, out var host))
                                {
                                    Row("Topography").Fail(string.Format("topography {0}: subregion whose surface was not rebuilt", topo.Id));
                                    continue;
                                }
                                var sub = SiteSubRegion.Create(doc, topo.Loops.Select(lp => CurveLoop.Create(lp.Select(cv => C(cv)).ToList())).ToList(), host);
                                NewIds[topo.Id] = sub.TopographySurface.Id;
                                Row("Topography").Made++;
                                continue;
                            }
                            var surface = TopographySurface.Create(doc, topo.Points.Select(pt => X(pt)).ToList());
                            NewIds[topo.Id] = surface.Id;
                            checks.Add(Tuple.Create<Element, P, P, string, long>(surface, topo.Min, topo.Max, "Topography", topo.Id));
                            Row("Topography").Made++;
                        }
                        catch (Exception ex) { Row("Topography").Fail(string.Format("topography {0}: {1}", topo.Id, ex.Message)); }
                    }
                    // A roof needs its level and a roof type made earlier. Each footprint curve is
                    // moved vertically so its start point sits at the level's elevation, which
                    // puts the outline on the level whatever height the source curves had.
                    foreach (var rd in m.Roofs)
                    {
                        try
                        {
                            if (!levels.TryGetValue(rd.LevelId, out var lvl) || !roofTypes.TryGetValue(rd.Type, out var rtype))
                            {
                                Row("Roofs").Fail("no level or type");
                                continue;
                            }
                            var outline = new CurveArray();
                            foreach (var seg in rd.Loop)
                            {
                                var crv = C(seg);
                                outline.Append(crv.CreateTransformed(Transform.CreateTranslation(new XYZ(0d, 0d, lvl.ProjectElevation - crv.GetEndPoint(0).Z))));
                            }
                            var edges = new ModelCurveArray();
                            // Revit returns the model curves of the footprint edges through edges;
                            // a null roof or edge array counts as a failed roof.
                            var roof = doc.Create.NewFootPrintRoof(outline, lvl, rtype, out edges);
                            if (roof == null || edges == null)
                            {
                                Row("Roofs").Fail("Revit did not make the roof");
                                continue;
                            }
                            roof.get_Parameter(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM)?.Set(rd.Offset);
                            // Edges are paired with the source slope, slope angle and overhang
                            // lists by position, stopping at the length of the slope list. An
                            // overhang is set only when larger than 1e-06 in size, and a refusal
                            // is ignored.
                            int i = 0;
                            foreach (ModelCurve edge in edges)
                            {
                                if (i >= rd.Slopes.Count) break;
                                roof.set_DefinesSlope(edge, rd.Slopes[i]);
                                if (rd.Slopes[i]) roof.set_SlopeAngle(edge, rd.SlopeValues[i]);
                                if (Math.Abs(rd.Overhangs[i]) > 1e-06)
                                {
                                    try { roof.set_Overhang(edge, rd.Overhangs[i]); } catch { }
                                }
                                i++;
                            }
                            // Built roofs join the deviation checks.
                            checks.Add(Tuple.Create<Element, P, P, string, long>(roof, rd.Min, rd.Max, "Roofs", rd.Id));
                            NewIds[rd.Id] = roof.Id;
                            Row("Roofs").Made++;
                        }
                        catch (Exception ex)
                        {
                            Row("Roofs").Fail(ex.Message);
                            // The full exception text, with its stack trace, is logged only while
                            // the Roofs row's Failed count is 1.
                            if (Row("Roofs").Failed == 1) Log.Add("roof failed: " + ex);
                        }
                    }
                    // After regenerating, every checked element still valid is compared with its
                    // source box by Dev; beyond Tolerance its count moves from Made to lossy with
                    // a note in centimetres (30.48 per foot). The row name becomes the noun:
                    // "Ceilings" gives "ceiling", "Roofs" gives "roof".
                    doc.Regenerate();
                    // Walls queued for slanting are left out of the wall check here because their
                    // shape changes afterwards; the slant pass checks them itself.
                    var slantedIds = new HashSet<long>(slanted.Select(x => x.Item1.Id));
                    foreach (var ck in checks)
                    {
                        if (ck.Item1.IsValidObject)
                        {
                            double dev = Dev(ck.Item2, ck.Item3, ck.Item1);
                            if (dev > Tolerance)
                            {
                                Row(ck.Item4).Made--;
                                Row(ck.Item4).Lossy(string.Format("{0} {1} differs by {2:0} cm", ck.Item4.ToLower().TrimEnd('s'), ck.Item5, dev * 30.48));
                            }
                        }
                    }
                    foreach (var wd in m.Walls)
                    {
                        if (walls.TryGetValue(wd.Id, out var wall) && wall.IsValidObject && wd.Min != null && !slantedIds.Contains(wd.Id))
                        {
                            var box = wall.get_BoundingBox(null);
                            if (box != null)
                            {
                                // dz is the larger of the bottom and top differences. A profile
                                // wall whose height already matches within Tolerance is moved as a
                                // whole so its bottom meets the source: a source box 0..10 and a
                                // new box 2..12 give dz 2, equal heights, a move of -2 and a
                                // recomputed dz near 0.
                                double dz = Math.Max(Math.Abs(box.Min.Z - wd.Min.Z), Math.Abs(box.Max.Z - wd.Max.Z));
                                if (dz > Tolerance && wd.Profile != null && Math.Abs(box.Max.Z - box.Min.Z - (wd.Max.Z - wd.Min.Z)) < Tolerance)
                                {
                                    try
                                    {
                                        ElementTransformUtils.MoveElement(doc, wall.Id, new XYZ(0d, 0d, wd.Min.Z - box.Min.Z));
                                        doc.Regenerate();
                                        box = wall.get_BoundingBox(null) ?? box;
                                        dz = Math.Max(Math.Abs(box.Min.Z - wd.Min.Z), Math.Abs(box.Max.Z - wd.Max.Z));
                                    }
                                    catch (Exception ex) { Log.Add(string.Format("diag wall {0}: could not move to its height ({1})", wd.Id, ex.Message)); }
                                }
                                // dxy is the largest plan difference of the box corners. The
                                // allowance is the wall width plus 0.05 ft, or Tolerance if that
                                // is larger, so a difference of about one wall thickness is
                                // treated as a change in end joins rather than a loss.
                                double dxy = new[] { box.Min.X - wd.Min.X, box.Min.Y - wd.Min.Y, box.Max.X - wd.Max.X, box.Max.Y - wd.Max.Y }.Select(dd => Math.Abs(dd)).Max();
                                double allowed = Math.Max(Tolerance, wall.Width + 0.05);
                                // A wall attached at its top in the source, without a profile and
                                // still off in height, is made unconnected with its height set
                                // from the source top down to the level elevation plus base
                                // offset: level 10, base offset 1 and a source top of 22 give 11.
                                // It still counts as lossy, and also under the attached-walls row.
                                if (dz > Tolerance && wd.TopAttached && wd.Profile == null && levels.TryGetValue(wd.LevelId, out var baseLevel))
                                {
                                    wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.Set(ElementId.InvalidElementId);
                                    wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.Set(Math.Max(Tolerance, wd.Max.Z - (baseLevel.ProjectElevation + wd.BaseOffset)));
                                    Row("Walls").Made--;
                                    Row("Walls").Lossy(string.Format("wall {0} height differs by {1:0} cm (attached to a roof or floor in the source)", wd.Id, dz * 30.48));
                                    Row("Walls attached in source (top made flat at the same height)").Made++;
                                }
                                else if (dz > Tolerance)
                                {
                                    Row("Walls").Made--;
                                    Row("Walls").Lossy(string.Format("wall {0} height differs by {1:0} cm", wd.Id, dz * 30.48)
                                        + (wd.TopAttached || wd.BaseAttached ? " (attached to a roof or floor in the source)" : ""));
                                    Log.Add(string.Format("diag wall {0}: src z {1:0.00}..{2:0.00} new z {3:0.00}..{4:0.00} profile={5} topAtt={6} baseAtt={7} topLevel={8} h={9:0.00} baseOff={10:0.00} topOff={11:0.00}",
                                        wd.Id, wd.Min.Z, wd.Max.Z, box.Min.Z, box.Max.Z, wd.Profile != null, wd.TopAttached, wd.BaseAttached, wd.TopLevelId, wd.Height, wd.BaseOffset, wd.TopOffset));
                                }
                                else if (dxy > allowed)
                                {
                                    Row("Walls").Made--;
                                    Row("Walls").Lossy(string.Format("wall {0} plan differs by {1:0} cm", wd.Id, dxy * 30.48));
                                }
                                else if (dxy > Tolerance)
                                {
                                    Row("Wall ends joined differently").Made++;
                                }
                            }
                        }
                    }
                    // Floors are checked the same way as the elements in checks.
                    foreach (var fl in floors)
                    {
                        if (fl.Item2.IsValidObject)
                        {
                            double dev = Dev(fl.Item1.Min, fl.Item1.Max, fl.Item2);
                            if (dev > Tolerance)
                            {
                                Row("Floors").Made--;
                                Row("Floors").Lossy(string.Format("floor {0} differs by {1:0} cm", fl.Item1.Id, dev * 30.48));
                            }
                        }
                    }
                    // A commit that does not end Committed is logged as a rollback of this whole
                    // stage.
                    if (tg.Commit() != TransactionStatus.Committed) Log.Add("ROLLED BACK: grids, walls, floors, roofs");
                }
                // Each slanted wall gets its own transaction, so Revit refusing one rolls back
                // only that wall, which stays upright. Walls no longer valid are skipped.
                foreach (var sw in slanted)
                {
                    WallDto wd = sw.Item1;
                    Wall wall = sw.Item2;
                    if (wall.IsValidObject)
                    {
                        // The indexer reads the same key tested earlier, so it is present for
                        // every queued wall; the value "i:2" selects the taper branch.
                        bool tapered = wd.Shape[((int)BuiltInParameter.WALL_CROSS_SECTION).ToString()] == "i:2";
                        using (var tw = new Transaction(doc, "CAM slanted wall"))
                        {
                            tw.Start(); Preprocessor.Attach(tw);
                            if (tapered)
                            {
                                // A tapered wall needs a type with a variable layer. The type
                                // named after the wall's current type plus " (tapered)" is reused
                                // or duplicated, and on a new type the variable layer is the first
                                // core layer, or index 0 when there is no core; a refusal is
                                // logged and the type is kept as is.
                                string tname = wall.WallType.Name + " (tapered)";
                                var ttype = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().FirstOrDefault(x => x.Name == tname);
                                if (ttype == null)
                                {
                                    ttype = (WallType)wall.WallType.Duplicate(tname);
                                    var cs = ttype.GetCompoundStructure();
                                    if (cs != null)
                                    {
                                        int core = cs.GetFirstCoreLayerIndex();
                                        try
                                        {
                                            cs.VariableLayerIndex = core >= 0 ? core : 0;
                                            ttype.SetCompoundStructure(cs);
                                        }
                                        catch (Exception ex) { Log.Add("diag tapered type " + tname + ": " + ex.Message); }
                                    }
                                }
                                try { wall.WallType = ttype; } catch { }
                            }
                            // The source values are copied before one entry is overwritten for
                            // tapered walls, so the model's Shape dictionary stays unchanged.
                            // Slanted walls apply only cross-section and slant angle; tapered
                            // walls apply the full Params.WallShape list. A non-null result from
                            // ApplyBips is taken as an error message.
                            var values = new Dictionary<string, string>(wd.Shape);
                            if (tapered) values["-1019110"] = "i:1";
                            string err = Params.ApplyBips(wall, values, tapered
                                ? Params.WallShape
                                : new[] { BuiltInParameter.WALL_CROSS_SECTION, BuiltInParameter.WALL_SINGLE_SLANT_ANGLE_FROM_VERTICAL });
                            // Only a committed transaction with no error reaches the check, whose
                            // allowance matches the plan check; within it the wall counts as
                            // slanted or tapered, in addition to its Walls count.
                            if (tw.Commit() == TransactionStatus.Committed && err == null)
                            {
                                double dev = Dev(wd.Min, wd.Max, wall);
                                if (dev > Math.Max(Tolerance, wall.Width + 0.05))
                                {
                                    Row("Walls").Made--;
                                    Row("Walls").Lossy(string.Format("slanted wall {0} differs by {1:0} cm", wd.Id, dev * 30.48));
                                    continue;
                                }
                                Row(tapered ? "Tapered walls" : "Slanted walls").Made++;
                                continue;
                            }
                            // A failed commit or an error counts the wall as lossy and kept
                            // upright, with Revit's refusal named when ApplyBips gave no message.
                            Row("Walls").Made--;
                            Row("Walls").Lossy(string.Format("wall {0}: {1} not accepted ({2}); kept upright", wd.Id, tapered ? "taper" : "slant", err ?? "Revit refused"));
                        }
                    }
                }
                // MullionTally is given its row before curtain walls are built. Panel families are
                // built only when curtain walls exist, written next to the output file, and a
                // failure there leaves panelLooks empty.
                Log.Stage("curtain walls");
                MullionTally = Row("Curtain mullions (real)");
                var panelLooks = new Dictionary<long, FamilySymbol>();
                if (m.CurtainWalls.Count > 0)
                {
                    try { panelLooks = BuildPanelLooks(app, doc, m, mats, Row("Curtain panel families (frozen shape)"), Path.GetDirectoryName(job.Output)); }
                    catch (Exception ex) { Row("Curtain panel families (frozen shape)").Fail(ex.Message); }
                }
                // Reasons gathered in CappedLooks so far are moved into "Shape reasons" rows, at
                // most 20 notes each, and the list is cleared so the pass after real families
                // reports only its own entries.
                foreach (var cap in CappedLooks)
                {
                    var t = Row("Shape reasons: " + cap.Item1);
                    if (t.Why.Count < 20) t.Why.Add(cap.Item2);
                }
                CappedLooks.Clear();
                if (m.CurtainWalls.Count > 0)
                    CurtainWalls(doc, m, levels, mats, panelLooks, Row("Curtain walls"), Row("Curtain panels"));
                Log.Stage("wall sweeps");
                // Sweeps and slab edges are built only when present. A failure is logged and their
                // id sets stay empty, so the shapes they would replace are made later as plain
                // shapes.
                if (m.Sweeps.Count > 0)
                {
                    try { Sweeps(app, doc, m, walls, mats, Row, Path.GetDirectoryName(job.Output)); }
                    catch (Exception ex) { Log.Add("wall sweeps: " + ex.Message + " (their looks are kept as shapes)"); }
                }
                var slabEdgeIds = new HashSet<long>();
                if (m.SlabEdges != null && m.SlabEdges.Count > 0)
                {
                    try { slabEdgeIds = SlabEdges.Build(app, doc, m, mats, Row, Path.GetDirectoryName(job.Output)); }
                    catch (Exception ex) { Log.Add("slab edges: " + ex.Message + " (their looks are kept as shapes)"); }
                }
                Log.Stage("door/window families");
                var openingTypes = new Dictionary<string, FamilySymbol>();
                // On failure openingTypes stays empty and every opening falls back to a loaded
                // symbol, a hole or a shape.
                try { openingTypes = OpeningFamilies.Build(app, doc, m, mats, Row("Door/window families"), Path.GetDirectoryName(job.Output)); }
                catch (Exception ex) { Row("Door/window families").Fail(ex.Message); }
                Log.Stage("doors and windows");
                var builtOpenings = new List<Tuple<OpeningDto, FamilyInstance>>();
                using (var to = new Transaction(doc, "CAM doors and windows"))
                {
                    to.Start(); Preprocessor.Attach(to);
                    // Door and window symbols already in the document are collected once; a symbol
                    // loaded later by the loop would not appear here.
                    var symbols = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                        .Where(x => x.Category != null
                                    && (x.Category.Id.IntegerValue == (int)BuiltInCategory.OST_Doors || x.Category.Id.IntegerValue == (int)BuiltInCategory.OST_Windows))
                        .ToList();
                    foreach (var od in m.Openings)
                    {
                        // The row name is the category plus "s", giving "Doors" or "Windows"; any
                        // category other than "Door" is placed as a window.
                        string row = od.Category + "s";
                        try
                        {
                            if (!walls.TryGetValue(od.HostWallId, out var host)) { Row(row).Fail("host wall not rebuilt"); continue; }
                            var bic = od.Category == "Door" ? BuiltInCategory.OST_Doors : BuiltInCategory.OST_Windows;
                            var sym = symbols.FirstOrDefault(x => x.Category.Id.IntegerValue == (int)bic && x.FamilyName == od.Family && x.Name == od.Type);
                            bool built = false;
                            // A family built from the source look, found by OpeningFamilies.Key,
                            // replaces any loaded symbol with the same family and type names.
                            if (openingTypes.TryGetValue(OpeningFamilies.Key(od), out var own))
                            {
                                sym = own;
                                built = true;
                            }
                            if (sym != null)
                            {
                                // A symbol must be active before an instance can be placed, and
                                // the regeneration makes the activation take effect.
                                if (!sym.IsActive) { sym.Activate(); doc.Regenerate(); }
                                // The opening's own level is used when rebuilt, otherwise the host
                                // wall's level.
                                var lvl = levels.TryGetValue(od.LevelId, out var ol) ? ol : (Level)doc.GetElement(host.LevelId);
                                var fi = doc.Create.NewFamilyInstance(X(od.Point), sym, host, lvl, StructuralType.NonStructural);
                                fi.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM)?.Set(od.Sill);
                                if (fi.FacingFlipped != od.FacingFlipped) fi.flipFacing();
                                if (fi.HandFlipped != od.HandFlipped) fi.flipHand();
                                NewIds[od.Id] = fi.Id;
                                // Counting depends on how the look is carried: a built family with
                                // looks as shapes and no source look counts plainly; with a look,
                                // the look is also made as a shape beside it and counted under a
                                // Changed row carrying one explanation; otherwise it counts
                                // plainly, and built ones are queued for the box check below.
                                if (built && OpeningFamilies.LookAsShape && od.Look == null)
                                {
                                    Row(row).Made += 1;
                                }
                                else if (built && OpeningFamilies.LookAsShape)
                                {
                                    if (od.Look != null)
                                    {
                                        od.Look.Category = bic.ToString();
                                        MakeShape(doc, od.Look, m, mats, Row(row + " looks as shapes"));
                                    }
                                    NewIds[od.Id] = fi.Id;
                                    var changed = Row("Changed: " + row);
                                    changed.Made++;
                                    if (changed.Why.Count == 0)
                                        changed.Why.Add(row + ": real " + row.ToLowerInvariant() + " (cut, family, type and sizes), but their exact look is a shape beside them");
                                }
                                else
                                {
                                    if (built) builtOpenings.Add(Tuple.Create(od, fi));
                                    Row(row).Made += 1;
                                }
                                if (built) Row(row + " as real families").Made++;
                                continue;
                            }
                            // Without any symbol a rectangular hole is cut when both sizes are
                            // positive, centred on CutBottom along the wall's tangent at that
                            // point: width 3 and height 7 at (10,0,0) on a wall along X give
                            // corners (8.5,0,0) and (11.5,0,7).
                            bool cut = false;
                            if (od.CutWidth > 0d && od.CutHeight > 0d)
                            {
                                var lc = host.Location as LocationCurve;
                                if (lc != null)
                                {
                                    XYZ dir = lc.Curve.ComputeDerivatives(lc.Curve.Project(X(od.CutBottom)).Parameter, false).BasisX.Normalize();
                                    XYZ bottom = X(od.CutBottom);
                                    XYZ lo = bottom - dir * (od.CutWidth / 2d);
                                    XYZ hi = bottom + dir * (od.CutWidth / 2d) + XYZ.BasisZ * od.CutHeight;
                                    try
                                    {
                                        var hole = doc.Create.NewOpening(host, lo, hi);
                                        cut = true;
                                        if (hole != null) NewIds[od.Id] = hole.Id;
                                    }
                                    catch (Exception ex) { Row(row).Why.Add("hole not cut: " + ex.Message); }
                                }
                            }
                            // A source look is made as a shape and counted under its own row; a
                            // hole alone counts as made with a note, and an opening with neither
                            // fails.
                            if (od.Look != null)
                            {
                                od.Look.Category = bic.ToString();
                                MakeShape(doc, od.Look, m, mats, Row(row + " kept as shapes"));
                            }
                            else if (cut)
                            {
                                Row(row).Made++;
                                if (Row(row).Why.Count < 20)
                                    Row(row).Why.Add(string.Format("{0} {1} '{2}' is a hole only: hole cut", od.Category.ToLower(), od.Id, od.Family));
                            }
                            else Row(row).Fail("no geometry and no hole");
                        }
                        catch (Exception ex) { Row(row).Fail(ex.Message); }
                    }
                    Preprocessor.Commit(to);
                }
                // After commit, each opening placed from a built family is compared with its
                // source look: the world box from the definition and transform against the drawn
                // box, taking the largest corner difference. Beyond Tolerance it becomes lossy,
                // and diagnostics are logged while the row's Loss count is at most 10.
                foreach (var bo in builtOpenings)
                {
                    OpeningDto od = bo.Item1;
                    FamilyInstance fi = bo.Item2;
                    if (fi.IsValidObject && od.Look != null && m.Defs.TryGetValue(od.Look.Def, out var def))
                    {
                        var want = OpeningFamilies.WorldBox(def, od.Look.Tf);
                        var got = OpeningFamilies.DrawnBox(fi);
                        if (want != null && got != null)
                        {
                            var box = new BoundingBoxXYZ { Min = got.Item1, Max = got.Item2 };
                            double off = new[]
                            {
                                box.Min.X - want.Item1.X, box.Min.Y - want.Item1.Y, box.Min.Z - want.Item1.Z,
                                box.Max.X - want.Item2.X, box.Max.Y - want.Item2.Y, box.Max.Z - want.Item2.Z
                            }.Select(dd => Math.Abs(dd)).Max();
                            string row = od.Category + "s";
                            if (off > Tolerance)
                            {
                                Row(row).Made--;
                                Row(row).Lossy(string.Format("{0} {1} '{2}' sits {3:0} cm off its source look", od.Category.ToLower(), od.Id, od.Family, off * 30.48));
                                if (Row(row).Loss <= 10)
                                    Log.Add(string.Format("diag {0} {1} {2}/{3}: want {4:0.00},{5:0.00},{6:0.00}..{7:0.00},{8:0.00},{9:0.00} got {10:0.00},{11:0.00},{12:0.00}..{13:0.00},{14:0.00},{15:0.00} facingFlip={16} handFlip={17}",
                                        od.Category, od.Id, od.Family, od.Type,
                                        want.Item1.X, want.Item1.Y, want.Item1.Z, want.Item2.X, want.Item2.Y, want.Item2.Z,
                                        box.Min.X, box.Min.Y, box.Min.Z, box.Max.X, box.Max.Y, box.Max.Z,
                                        od.FacingFlipped, od.HandFlipped));
                            }
                        }
                    }
                }
                Log.Stage("rooms");
                // Rooms are handled only when the model has rooms or room lines.
                if (m.Rooms.Count > 0 || m.RoomLines.Count > 0)
                {
                    using (var tr = new Transaction(doc, "CAM rooms"))
                    {
                        tr.Start(); Preprocessor.Attach(tr);
                        // A negative RoomBoundary leaves the document setting alone; any other
                        // value is cast straight to the boundary-location enum, and a refusal is
                        // noted.
                        if (m.RoomBoundary >= 0)
                        {
                            try
                            {
                                AreaVolumeSettings.GetAreaVolumeSettings(doc).SetSpatialElementBoundaryLocation((SpatialElementBoundaryLocation)m.RoomBoundary, SpatialElementType.Room);
                            }
                            catch (Exception ex) { Row("Rooms").Why.Add("room area setting not copied: " + ex.Message); }
                        }
                        // Plan views come from the level stage, which made one per level; room
                        // lines need a plan on their level.
                        var plans = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                            .Where(x => !x.IsTemplate && x.ViewType == ViewType.FloorPlan).ToList();
                        // Room lines are grouped by level, and each curve is moved vertically so
                        // its start point sits at the level elevation. A level without a rebuilt
                        // entry or a plan fails for the group; Made rises by the number of lines
                        // Revit made.
                        foreach (var group in m.RoomLines.GroupBy(x => x.LevelId))
                        {
                            try
                            {
                                if (!levels.TryGetValue(group.Key, out var lvl)) { Row("Room lines").Fail("no level"); continue; }
                                var plan = plans.FirstOrDefault(x => x.GenLevel != null && x.GenLevel.Id == lvl.Id);
                                if (plan == null) { Row("Room lines").Fail("no plan view for " + lvl.Name); continue; }
                                var sketch = SketchPlane.Create(doc, lvl.Id);
                                var lines = new CurveArray();
                                foreach (var rl in group)
                                {
                                    var crv = C(rl.Curve);
                                    var move = Transform.CreateTranslation(new XYZ(0d, 0d, lvl.ProjectElevation - crv.GetEndPoint(0).Z));
                                    lines.Append(crv.CreateTransformed(move));
                                }
                                var made = doc.Create.NewRoomBoundaryLines(sketch, lines, plan);
                                Row("Room lines").Made += made.Size;
                            }
                            catch (Exception ex) { Row("Room lines").Fail(ex.Message); }
                        }
                        // The regeneration lets the new walls and room lines bound the rooms
                        // placed next.
                        doc.Regenerate();
                        var rooms = new List<Tuple<RoomDto, Room>>();
                        // Each room is placed at its source point on its level. A refused number
                        // is ignored, the upper level is set only if it was rebuilt, and both
                        // offsets are always set.
                        foreach (var rd in m.Rooms)
                        {
                            try
                            {
                                if (!levels.TryGetValue(rd.LevelId, out var lvl)) { Row("Rooms").Fail("no level"); continue; }
                                var room = doc.Create.NewRoom(lvl, new UV(rd.Point.X, rd.Point.Y));
                                room.Name = rd.Name;
                                try { room.Number = rd.Number; } catch { }
                                if (!string.IsNullOrEmpty(rd.Department)) room.get_Parameter(BuiltInParameter.ROOM_DEPARTMENT)?.Set(rd.Department);
                                if (rd.UpperLevelId > 0 && levels.TryGetValue(rd.UpperLevelId, out var upper)) room.UpperLimit = upper;
                                room.LimitOffset = rd.UpperOffset;
                                room.BaseOffset = rd.BaseOffset;
                                rooms.Add(Tuple.Create(rd, room));
                                NewIds[rd.Id] = room.Id;
                                Row("Rooms").Made++;
                            }
                            catch (Exception ex) { Row("Rooms").Fail(ex.Message); }
                        }
                        // Plans are read again for the outline pass, after the rooms and lines of
                        // this transaction exist.
                        doc.Regenerate();
                        var roomPlans = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                            .Where(x => !x.IsTemplate && x.ViewType == ViewType.FloorPlan).ToList();
                        for (int ri = 0; ri < rooms.Count; ri++)
                        {
                            var pair = rooms[ri];
                            // A room whose area differs and that has source loops gets separation
                            // lines drawn along those loops at its level's elevation; the index
                            // wraps so the last point joins the first, and segments of 0.01 ft or
                            // less are dropped. The old room is then deleted and placed again with
                            // the same data, replacing its entry in rooms and NewIds.
                            if (AreaDiffers(pair.Item1, pair.Item2) && pair.Item1.Loops != null && pair.Item1.Loops.Count != 0)
                            {
                                try
                                {
                                    if (!levels.TryGetValue(pair.Item1.LevelId, out var lvl)) continue;
                                    var plan = roomPlans.FirstOrDefault(x => x.GenLevel != null && x.GenLevel.Id == lvl.Id);
                                    if (plan == null) continue;
                                    var lines = new CurveArray();
                                    foreach (var loop in pair.Item1.Loops)
                                    {
                                        List<P> pts = Spatial.Closed(loop);
                                        for (int pi = 0; pi < pts.Count; pi++)
                                        {
                                            var from = new XYZ(pts[pi].X, pts[pi].Y, lvl.ProjectElevation);
                                            var next = new XYZ(pts[(pi + 1) % pts.Count].X, pts[(pi + 1) % pts.Count].Y, lvl.ProjectElevation);
                                            if (from.DistanceTo(next) > 0.01) lines.Append(Line.CreateBound(from, next));
                                        }
                                    }
                                    // With no usable segment the room is left as first placed.
                                    if (lines.Size == 0) continue;
                                    doc.Create.NewRoomBoundaryLines(SketchPlane.Create(doc, lvl.Id), lines, plan);
                                    doc.Delete(pair.Item2.Id);
                                    doc.Regenerate();
                                    var room = doc.Create.NewRoom(lvl, new UV(pair.Item1.Point.X, pair.Item1.Point.Y));
                                    room.Name = pair.Item1.Name;
                                    try { room.Number = pair.Item1.Number; } catch { }
                                    if (!string.IsNullOrEmpty(pair.Item1.Department)) room.get_Parameter(BuiltInParameter.ROOM_DEPARTMENT)?.Set(pair.Item1.Department);
                                    if (pair.Item1.UpperLevelId > 0 && levels.TryGetValue(pair.Item1.UpperLevelId, out var upper)) room.UpperLimit = upper;
                                    room.LimitOffset = pair.Item1.UpperOffset;
                                    room.BaseOffset = pair.Item1.BaseOffset;
                                    rooms[ri] = Tuple.Create(pair.Item1, room);
                                    NewIds[pair.Item1.Id] = room.Id;
                                    Row("Room outlines added (separation lines)").Made++;
                                }
                                catch (Exception ex) { Row("Room outlines added (separation lines)").Fail(ex.Message); }
                            }
                        }
                        // Final area check: zero or negative area means not enclosed; otherwise
                        // the allowed difference is 2 percent of the source area or 1 square foot,
                        // whichever is larger, so 200 sq ft allows 4 and 30 sq ft allows 1. The
                        // notes convert square feet to square metres by 0.0929.
                        doc.Regenerate();
                        foreach (var pair in rooms)
                        {
                            // A room deleted for its outline and not placed again is counted
                            // failed under the outline row.
                            if (!pair.Item2.IsValidObject) { Row("Rooms").Made--; continue; }
                            double area = pair.Item2.Area;
                            if (area <= 0d)
                            {
                                Row("Rooms").Made--;
                                Row("Rooms").Lossy("room " + pair.Item1.Number + " '" + pair.Item1.Name + "' is not enclosed");
                            }
                            else if (Math.Abs(area - pair.Item1.Area) > Math.Max(0.02 * pair.Item1.Area, 1d))
                            {
                                Row("Rooms").Made--;
                                Row("Rooms").Lossy(string.Format("room {0} '{1}' area {2:0.0} m2, was {3:0.0} m2", pair.Item1.Number, pair.Item1.Name, area * 0.0929, pair.Item1.Area * 0.0929));
                            }
                        }
                        Preprocessor.Commit(tr);
                    }
                }
                Log.Stage("stairs and railings");
                // Owners listed here have real replacements, so the shapes they own are skipped
                // later; the set starts from mullionWalls and gains the owners StairsRail.Build
                // returns.
                var replacedOwners = new HashSet<long>(mullionWalls);
                try { replacedOwners.UnionWith(StairsRail.Build(doc, m, levels, Row)); }
                catch (Exception ex) { Row("Stairs (real)").Fail(ex.Message); }
                // Beams and parts return the ids of shapes they replaced; on failure the sets stay
                // empty and those shapes are made as plain shapes.
                var beamIds = new HashSet<long>();
                try { beamIds = Structure.Build(app, doc, m, levels, Row, Path.GetDirectoryName(job.Output)); }
                catch (Exception ex) { Row("Structural beams (real)").Fail(ex.Message); }
                Log.Stage("parts");
                var partIds = new HashSet<long>();
                try { partIds = Parts.Build(doc, m, mats, Row); }
                catch (Exception ex) { Log.Add("parts: " + ex.Message + " (their looks are kept as shapes)"); }
                Log.Stage("real families");
                // Family placements are planned before the families are built, and familyTypes
                // maps each definition to the family type made for it.
                PlanFamilyPlacements(m);
                var placed = new List<ShapeDto>();
                var familyTypes = BuildFamilies(app, doc, m, mats, Row("Real families (frozen shape)"), Path.GetDirectoryName(job.Output), null, null, null);
                // Reasons from family building are moved into "Shape reasons" rows; a name
                // starting with "OST_" is a category and goes through ShapeRow to get its row
                // name.
                foreach (var cap in CappedLooks)
                {
                    var t = Row("Shape reasons: " + (cap.Item1.StartsWith("OST_") ? ShapeRow(doc, cap.Item1) : cap.Item1));
                    if (t.Why.Count < 20) t.Why.Add(cap.Item2);
                }
                CappedLooks.Clear();
                var stairRailIds = new HashSet<long>(m.Stairs.Select(x => x.Id).Concat(m.Railings.Select(x => x.Id)));
                // Levels sorted upward are handed to Place, and the ids of stairs and railings
                // mark the shapes that are their pieces.
                var levelsUp = levels.Values.OrderBy(x => x.Elevation).ToList();
                Log.Stage("shapes");
                var missingLooks = new Dictionary<string, int>();
                // Counts looks of real elements, or of pieces kept whole, that could not be made,
                // per report row.
                void Missing(string name)
                {
                    missingLooks.TryGetValue(name, out int count);
                    missingLooks[name] = count + 1;
                }
                // Shapes are handled in batches of 200 by position: 450 shapes make batches 0, 1
                // and 2 of 200, 200 and 50, each in its own transaction, so Revit refusing one
                // batch loses only that batch.
                foreach (var batch in m.Shapes.Select((s, i) => new { s, i }).GroupBy(x => x.i / 200))
                {
                    Log.Tick(batch.Key * 200, m.Shapes.Count);
                    // Counts for placed and made shapes are gathered here and applied only once
                    // the batch commits, because a rolled-back batch leaves none of them in the
                    // model.
                    var counts = new List<string>();
                    var placedHere = new List<ShapeDto>();
                    var notCarried = new List<Tuple<string, string>>();
                    var madeHere = new List<Tuple<ShapeDto, string>>();
                    var freeRows = new HashSet<string>();
                    var piecesHere = new List<Tuple<ShapeDto, string>>();
                    TransactionStatus status;
                    using (var tsh = new Transaction(doc, "CAM shapes"))
                    {
                        tsh.Start(); Preprocessor.Attach(tsh);
                        foreach (var sh in batch.Select(x => x.s))
                        {
                            string row = ShapeRow(doc, sh.Category);
                            // A shape becomes a family instance when a placement was planned, its
                            // type was built and Place succeeds; Place's own tally is thrown away.
                            // Free placements are counted as changed, the rest as placed families.
                            if (famPlace.TryGetValue(sh.Id, out var fp) && familyTypes.TryGetValue(fp.Def, out var fs) && Place(doc, sh, fs, fp.Angle, levelsUp, new Tally()))
                            {
                                if (fp.Free)
                                {
                                    counts.Add("Changed: " + row);
                                    freeRows.Add(row);
                                }
                                else
                                {
                                    counts.Add("Placed as families");
                                    counts.Add("Placed as families: " + row);
                                }
                                placedHere.Add(sh);
                                madeHere.Add(Tuple.Create(sh, row));
                            }
                            else if (sh.Owner != 0 && replacedOwners.Contains(sh.Owner)) Row("Stair/railing pieces replaced by real ones").Made++;
                            else if (realMullionIds.Contains(sh.Id)) Row("Mullion shapes replaced by real mullions").Made++;
                            else if (realPanelIds.Contains(sh.Id)) Row("Panel shapes replaced by real panels").Made++;
                            else if (realSweepIds.Contains(sh.Id)) Row("Sweep shapes replaced by real sweeps").Made++;
                            else if (beamIds.Contains(sh.Id)) Row("Beam/column shapes replaced by real ones").Made++;
                            else if (partIds.Contains(sh.Id)) Row("Part shapes replaced by real parts").Made++;
                            else if (slabEdgeIds.Contains(sh.Id)) Row("Slab edge shapes replaced by real ones").Made++;
                            else
                            {
                                // Otherwise the shape is made as a free shape. Structural member
                                // looks and pieces of stairs or railings count in their own rows
                                // and are kept in piecesHere under their owner's row; other shapes
                                // go in madeHere.
                                bool structural = Structure.LookOnly.Contains(sh.Id);
                                bool piece = sh.Owner != 0 && stairRailIds.Contains(sh.Owner);
                                var made = new Tally();
                                MakeShape(doc, sh, m, mats, made);
                                if (made.Made > 0)
                                {
                                    counts.Add("Kept as shapes");
                                    counts.Add(structural ? "Structural member looks as shapes" : piece ? "Pieces of stairs/railings kept as shapes" : "Kept as shapes: " + row);
                                    if (!structural && !piece) madeHere.Add(Tuple.Create(sh, row));
                                    else piecesHere.Add(Tuple.Create(sh, structural ? row : OwnerRow(doc, m, sh)));
                                }
                                else if (!structural && !piece)
                                {
                                    notCarried.Add(Tuple.Create(row, row + ": a shape was not made (" + made.Why.FirstOrDefault() + ")"));
                                }
                                else Missing(structural ? row : OwnerRow(doc, m, sh));
                            }
                        }
                        status = Preprocessor.Commit(tsh);
                    }
                    // On commit the gathered counts are applied, and each row with free placements
                    // gets its explanation once.
                    if (status == TransactionStatus.Committed)
                    {
                        foreach (var c in counts) Row(c).Made++;
                        foreach (var fr in freeRows)
                        {
                            var t = Row("Changed: " + fr);
                            string why = fr + ": real, with their exact look, but cut or joined in the source, so each look is a family type of its own";
                            if (!t.Why.Contains(why) && t.Why.Count < 20) t.Why.Add(why);
                        }
                        placed.AddRange(placedHere);
                    }
                    else
                    {
                        foreach (var mh in madeHere)
                        {
                            NewIds.Remove(mh.Item1.Id);
                            notCarried.Add(Tuple.Create(mh.Item2, mh.Item2 + ": Revit refused the batch of shapes it was in"));
                        }
                        foreach (var ph in piecesHere)
                        {
                            NewIds.Remove(ph.Item1.Id);
                            Missing(ph.Item2);
                        }
                        foreach (var key in defTypes.Keys.ToList())
                        {
                            if (doc.GetElement(defTypes[key]) == null) defTypes.Remove(key);
                        }
                        Log.Add(string.Format("diag shapes batch {0}: {1}, {2} not carried", batch.Key, status, madeHere.Count));
                    }
                    // Not-carried rows keep at most 20 notes each.
                    foreach (var nc in notCarried)
                    {
                        var t = Row("Not carried: " + nc.Item1);
                        t.Made++;
                        if (t.Why.Count < 20) t.Why.Add(nc.Item2);
                    }
                }
                // Each missing-looks row gets one note, with singular or plural wording: 1 gives
                // "1 look ... so it is missing", 3 gives "3 looks ... so they are missing".
                foreach (var ml in missingLooks)
                {
                    Row("Notes: " + ml.Key).Why.Add(string.Format("{0} {1} of real elements (or of pieces kept whole) could not be made, so {2} missing in the model",
                        ml.Value, ml.Value == 1 ? "look" : "looks", ml.Value == 1 ? "it is" : "they are"));
                    Log.Add(string.Format("diag looks missing in {0}: {1}", ml.Key, ml.Value));
                }
                // Placed family instances are moved so their location point sits on the source
                // insertion point when the shift exceeds 0.003 ft; elements without a point
                // location, and failures, are skipped.
                if (placed.Count > 0)
                {
                    int moved = 0;
                    using (var tm = new Transaction(doc, "CAM families to their place"))
                    {
                        tm.Start(); Preprocessor.Attach(tm);
                        foreach (var sh in placed)
                        {
                            try
                            {
                                if (!NewIds.TryGetValue(sh.Id, out var id)) continue;
                                var loc = doc.GetElement(id)?.Location as LocationPoint;
                                if (loc == null) continue;
                                XYZ shift = PlaceOrigin(sh) - loc.Point;
                                if (shift.GetLength() > 0.003)
                                {
                                    ElementTransformUtils.MoveElement(doc, id, shift);
                                    moved++;
                                }
                            }
                            catch { }
                        }
                        if (Preprocessor.Commit(tm) == TransactionStatus.Committed && moved > 0)
                            Log.Add(string.Format("families moved to their source insertion point: {0}", moved));
                    }
                    // Each placed family's solid box is compared with its source shape box; one
                    // that cannot be measured gets double.MaxValue. A difference above 0.15 ft
                    // (about 4.6 cm) marks a stray, and the first 12 strays are logged.
                    var strays = new List<ShapeDto>();
                    var opts = new Options();
                    foreach (var sh in placed)
                    {
                        double dev = double.MaxValue;
                        Tuple<XYZ, XYZ> want = null;
                        BoundingBoxXYZ got = null;
                        try
                        {
                            want = ShapeBox(m, sh);
                            got = NewIds.TryGetValue(sh.Id, out var id) ? SolidBox(doc.GetElement(id)?.get_Geometry(opts), Transform.Identity) : null;
                            if (want != null && got != null)
                            {
                                dev = new[]
                                {
                                    got.Min.X - want.Item1.X, got.Min.Y - want.Item1.Y, got.Min.Z - want.Item1.Z,
                                    got.Max.X - want.Item2.X, got.Max.Y - want.Item2.Y, got.Max.Z - want.Item2.Z
                                }.Select(dd => Math.Abs(dd)).Max();
                            }
                        }
                        catch { dev = double.MaxValue; }
                        if (dev > 0.15)
                        {
                            strays.Add(sh);
                            if (strays.Count <= 12)
                                Log.Add(string.Format("diag family {0} {1}: {2}; kept as a shape", sh.Id, sh.Family,
                                    want == null || got == null ? "not checked" : string.Format("{0:0} cm off its look", dev * 30.48)));
                        }
                    }
                    Log.Add(string.Format("families placed with their look: {0}, {1} not where the look was or not checked (kept as shapes instead)", placed.Count, strays.Count));
                    // Strays are deleted and made again as shapes in one transaction, remembering
                    // their old ids in case it rolls back.
                    if (strays.Count > 0)
                    {
                        var redone = new List<Tuple<ShapeDto, string, bool>>();
                        var oldIds = new Dictionary<long, ElementId>();
                        TransactionStatus back;
                        using (var tb = new Transaction(doc, "CAM families back to shapes"))
                        {
                            tb.Start(); Preprocessor.Attach(tb);
                            foreach (var sh in strays)
                            {
                                string row = ShapeRow(doc, sh.Category);
                                if (NewIds.TryGetValue(sh.Id, out var id))
                                {
                                    oldIds[sh.Id] = id;
                                    try { doc.Delete(id); } catch { }
                                    NewIds.Remove(sh.Id);
                                }
                                var made = new Tally();
                                MakeShape(doc, sh, m, mats, made);
                                redone.Add(Tuple.Create(sh, row, made.Made > 0));
                            }
                            back = Preprocessor.Commit(tb);
                        }
                        // After a rollback the old instance ids are restored, as the deletions
                        // were undone; after a commit a failed shape loses its id. Each stray's
                        // placement count is taken back from the row it was added to, then it
                        // counts as kept as a shape, as not carried, or, on rollback, as a changed
                        // family sitting off its look.
                        foreach (var rd in redone)
                        {
                            if (back != TransactionStatus.Committed)
                            {
                                if (oldIds.TryGetValue(rd.Item1.Id, out var oldId)) NewIds[rd.Item1.Id] = oldId;
                                else NewIds.Remove(rd.Item1.Id);
                            }
                            else if (!rd.Item3) NewIds.Remove(rd.Item1.Id);
                            if (famPlace.TryGetValue(rd.Item1.Id, out var fp) && fp.Free)
                            {
                                Row("Changed: " + rd.Item2).Made--;
                            }
                            else
                            {
                                Row("Placed as families").Made--;
                                Row("Placed as families: " + rd.Item2).Made--;
                            }
                            if (back == TransactionStatus.Committed && rd.Item3)
                            {
                                Row("Kept as shapes").Made++;
                                Row("Kept as shapes: " + rd.Item2).Made++;
                            }
                            else if (back == TransactionStatus.Committed)
                            {
                                var t = Row("Not carried: " + rd.Item2);
                                t.Made++;
                                if (t.Why.Count < 20) t.Why.Add(rd.Item2 + ": a shape was not made");
                            }
                            else
                            {
                                var t = Row("Changed: " + rd.Item2);
                                t.Made++;
                                if (t.Why.Count < 20) t.Why.Add(rd.Item2 + ": a family placed with its look sits off where the look was");
                            }
                        }
                    }
                }
                // Curtain walls the model marks as kept as shapes are counted from its own total.
                if (m.CurtainWallsAsShapes > 0) Row("Curtain walls kept as shapes").Made += m.CurtainWallsAsShapes;
                Log.Stage("parameters");
                // Parameters and views with sheets are each best-effort; a failure is counted in
                // one row and the save still happens.
                try { Params.Build(app, doc, m.Params, Row); }
                catch (Exception ex) { Row("Project parameters").Fail("parameters: " + ex.Message); }
                Log.Stage("views, sheets, notes");
                try { Docs.Build(doc, m.Docs, levels, Row); }
                catch (Exception ex) { Row("Sheets").Fail("views and sheets: " + ex.Message); }
                Log.Stage("purge");
                // Purge returns the number of unused template items it removed.
                Row("Purged (unused template items)").Made += Purge(doc);
                // The save overwrites an existing file, compacts it and keeps at most one backup.
                var save = new SaveAsOptions { OverwriteExistingFile = true, Compact = true, MaximumBackups = 1 };
                if (m.Worksets != null && m.Worksets.Count > 0)
                {
                    try
                    {
                        // Worksharing is enabled with the first listed workset as the default user
                        // workset. Existing user worksets are mapped by name and missing ones
                        // created, so Made is the number of user worksets known by name, not only
                        // new ones.
                        doc.EnableWorksharing("Shared Levels and Grids", m.Worksets[0]);
                        var wsRow = Row("Worksets");
                        var wsIds = new Dictionary<string, WorksetId>();
                        using (var tws = new Transaction(doc, "CAM worksets"))
                        {
                            tws.Start(); Preprocessor.Attach(tws);
                            foreach (Workset ws in new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset))
                                wsIds[ws.Name] = ws.Id;
                            foreach (string wsName in m.Worksets)
                            {
                                if (!wsIds.ContainsKey(wsName))
                                {
                                    try { wsIds[wsName] = Workset.Create(doc, wsName).Id; }
                                    catch (Exception ex) { wsRow.Fail(wsName + ": " + ex.Message); }
                                }
                            }
                            wsRow.Made = wsIds.Count;
                            var onWorkset = Row("Elements put on their workset");
                            // Elements are moved by setting their workset parameter to the
                            // workset's integer id; elements not rebuilt or worksets not known are
                            // skipped, and a read-only or refused parameter counts as Loss.
                            foreach (var kv in m.WorksetOf ?? new Dictionary<long, string>())
                            {
                                if (NewIds.TryGetValue(kv.Key, out var eid) && wsIds.TryGetValue(kv.Value, out var wid))
                                {
                                    var prm = doc.GetElement(eid)?.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                                    if (prm != null && !prm.IsReadOnly && prm.Set(wid.IntegerValue)) onWorkset.Made++;
                                    else onWorkset.Loss++;
                                }
                            }
                            Preprocessor.Commit(tws);
                        }
                        // The central save option is set only when enabling and creating worksets
                        // did not throw; any exception skips it and saves a plain file.
                        save.SetWorksharingOptions(new WorksharingSaveAsOptions { SaveAsCentral = true });
                    }
                    catch (Exception ex) { Row("Worksets").Fail(ex.Message); }
                }
                Log.Stage("save");
                // The model is saved here, and the stage callback is cleared so nothing later
                // reports a stage.
                doc.SaveAs(job.Output, save);
                Log.OnStage = null;
                // The 25 most frequent reasons from Docs.Why are logged with their counts.
                foreach (var kv in Docs.Why.OrderByDescending(x => x.Value).Take(25))
                    Log.Add(string.Format("why {0}x {1}", kv.Value, kv.Key));
                Log.Add("looks: " + LooksSummary + string.Format("; door/window looks {0} solids / {1} other (totals)", OpeningFamilies.SolidLooks, OpeningFamilies.NestedLooks));
                // Shape ids are grouped by owner so WhyIds can turn a note about an owner into the
                // ids of its shapes.
                var owners = m.Shapes.Where(x => x.Owner != 0).ToLookup(x => x.Owner, x => x.Id);
                // The live element ids of each Why, in order.
                List<long[]> TallyIds(Tally t, ILookup<long, long> own) => t.Why.Select(w => WhyIds(w, m, own)).ToList();
                // The extra report holds the Revit version and, per row, the counts, notes and the
                // element ids found for each note.
                Log.Extra = new
                {
                    version = app.VersionNumber,
                    tally = tally.ToDictionary(x => x.Key, x => new
                    {
                        Made = x.Value.Made,
                        Failed = x.Value.Failed,
                        Loss = x.Value.Loss,
                        Why = x.Value.Why,
                        Ids = TallyIds(x.Value, owners)
                    })
                };
            }
            finally { doc.Close(false); }
        }

        // Moves the project base point or the survey point to its source position, counted under
        // the Coordinates row.
        private static void MovePoint(Document doc, BasePoint bp, P at, string what, Func<string, Tally> row)
        {
            // The point is moved by the difference between its target and current position: a
            // target of (100,50,0) from (0,0,0) moves it by (100,50,0). A refusal is counted under
            // Coordinates with the point's name.
            try
            {
                ElementTransformUtils.MoveElement(doc, bp.Id, X(at) - bp.Position);
                row("Coordinates").Made++;
            }
            catch (Exception ex) { row("Coordinates").Fail(what + ": " + ex.Message); }
        }

        // The report row of a piece's owner: Stairs for a stair's pieces, Railings for a railing's.
        private static string OwnerRow(Document doc, CamModel m, ShapeDto s)
        {
            // Only an owner among the stairs gives the stairs row; every other owner, including
            // one found among neither list, is reported under railings.
            return ShapeRow(doc, m.Stairs.Any(x => x.Id == s.Owner) ? "OST_Stairs" : "OST_StairsRailing");
        }
    }
}
