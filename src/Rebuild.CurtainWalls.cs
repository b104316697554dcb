/*
 * Rebuilds the source model's curtain walls in a Revit document. A first transaction prepares the
 * shared types: a base curtain wall type, glazed, solid and empty panel symbols from the template
 * (an empty one is made when the template lacks it), mullion types, one panel symbol per distinct
 * look, and one wall type per source type name. Each curtain wall is then built in its own
 * transaction, in this order: the wall, its grid lines, its border and segment mullions, panel
 * types matched to the source panels, and a check of special panels against their source shapes.
 * The tallies, NewIds, realMullionIds and realPanelIds record what was carried. When a wall's
 * transaction does not commit, all of these are wound back for that wall. The local functions
 * PanelTypeFor and WallTypeFor cache into dictionaries declared before their first call, so those
 * declarations must stay ahead of the calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;

namespace Cam.Downgrade
{
    public static partial class Rebuild
    {
        /// <summary>
        /// levels maps a source level id to a Level, mats maps a source material name to a material
        /// id, and panelLooks maps a source panel id to the symbol for an "other" panel. walls and
        /// panels count results. The method only returns early when the template has no curtain
        /// wall type.
        /// </summary>
        static void CurtainWalls(Document doc, CamModel m, Dictionary<long, Level> levels, Dictionary<string, ElementId> mats, Dictionary<long, FamilySymbol> panelLooks, Tally walls, Tally panels)
        {
            // Every panel type, wall type and mullion type is made first, in
            // one short transaction; each curtain wall then gets its own.
            using (var tr = new Transaction(doc, "CAM curtain walls"))
            {
                tr.Start();
                Preprocessor.Attach(tr);

                // The first curtain-kind wall type in collector order becomes the base that every
                // new curtain wall type is duplicated from.
                var baseType = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().FirstOrDefault(x => x.Kind == WallKind.Curtain);
                if (baseType == null)
                {
                    // With no base type nothing can be built, so the type transaction is undone
                    // and no wall is attempted.
                    walls.Fail("no curtain wall type in the template");
                    tr.RollBack();
                    return;
                }

                // Symbols without a category are dropped before the id comparison. This list is
                // also searched later when PanelTypeFor reuses a same-named type.
                var panelSyms = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().Where(s => s.Category != null && s.Category.Id.Value == -2000170L).ToList();
                // The glazed type is chosen in order: a "System Panel" type whose name contains
                // "Glaz", then any type whose names say glazed or glass, then a system panel whose
                // material PanelIsGlass accepts. It can still end up null.
                FamilySymbol glazed = panelSyms.FirstOrDefault(s => s.FamilyName == "System Panel" && s.Name.IndexOf("Glaz", StringComparison.OrdinalIgnoreCase) >= 0)
                    ?? panelSyms.FirstOrDefault(NamedGlazed)
                    ?? panelSyms.FirstOrDefault(s => IsSystemPanel(s) && PanelIsGlass(s));
                // The match is case-insensitive on either the family name or the type name.
                FamilySymbol empty = panelSyms.FirstOrDefault(s => s.FamilyName.IndexOf("Empty", StringComparison.OrdinalIgnoreCase) >= 0 || s.Name.IndexOf("Empty", StringComparison.OrdinalIgnoreCase) >= 0);

                // The solid type falls back to any opaque panel and then to the glazed one, so it
                // is null only when glazed is null too.
                FamilySymbol solidPanel = panelSyms.FirstOrDefault(s => s.FamilyName == "System Panel" && s.Name.IndexOf("Solid", StringComparison.OrdinalIgnoreCase) >= 0)
                    ?? panelSyms.FirstOrDefault(IsOpaque) ?? glazed;

                // The template may have no empty panel type while source
                // panels need one: make it by copying a glazed panel, thinning
                // it and giving it an invisible material.
                if (empty == null && glazed != null
                    && m.CurtainWalls.Any(c => c.Panels.Any(p => p.Kind == "empty" || p.Kind == "other")))
                {
                    // A failure here is only noted in walls.Why. empty then stays null, and open
                    // cells later fail with "no empty panel type".
                    try
                    {
                        // The copy stays in the glazed family, so it can replace a glazed panel in
                        // any cell.
                        var e = (FamilySymbol)glazed.Duplicate("Empty (converted)");
                        e.get_Parameter(BuiltInParameter.CURTAIN_WALL_SYSPANEL_THICKNESS)?.Set(0.0033);
                        // An existing material of this name is reused, so repeated runs share one
                        // material.
                        var invisible = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().FirstOrDefault(x => x.Name == "CAM Empty Panel")?.Id;
                        // A transparency of 100 makes the material fully see-through.
                        if (invisible == null) { invisible = Material.Create(doc, "CAM Empty Panel"); ((Material)doc.GetElement(invisible)).Transparency = 100; }
                        e.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM)?.Set(invisible);
                        empty = e;
                    }
                    catch (Exception ex) { walls.Why.Add("empty panel type not made: " + ex.Message); }
                }

                // Make the mullion types once, shared.
                var mtypes = new Dictionary<string, MullionType>();
                // Collected once. Types duplicated in the loop below are not added to this list.
                var allMullionTypes = new FilteredElementCollector(doc).OfClass(typeof(MullionType)).Cast<MullionType>().ToList();
                var stdRect = allMullionTypes.FirstOrDefault(NameStandardRect);
                // The circular base falls back to the rectangular one, so only rectStd being null
                // leaves both without a base.
                var stdCirc = allMullionTypes.FirstOrDefault(NameStandardCircle) ?? stdRect;
                foreach (var md in m.MullionTypes)
                {
                    try
                    {
                        var existingM = allMullionTypes.FirstOrDefault(x => x.Name == md.Name);
                        // SetD writes a dimension only when it is positive and the parameter
                        // exists and is writable, and it swallows any error. A zero or missing
                        // source dimension therefore keeps the value of the type it was copied
                        // from. It reads existingM when called, so it acts on the duplicate
                        // assigned below.
                        void SetD(BuiltInParameter bip, double vv) { var pp = existingM.get_Parameter(bip); if (pp != null && !pp.IsReadOnly && vv > 0) try { pp.Set(vv); } catch { } }
                        MullionType baseM = md.Circular ? stdCirc : stdRect;
                        if (existingM == null && baseM != null) existingM = (MullionType)baseM.Duplicate(md.Name);
                        // A source type with no template match and no base to copy is skipped. It
                        // never enters mtypes, so borders and mullions that name it get none.
                        if (existingM == null) continue;
                        // All four dimensions are tried whatever the profile. A parameter the type
                        // lacks returns null and is skipped by SetD.
                        SetD(BuiltInParameter.RECT_MULLION_WIDTH1, md.Width1);
                        SetD(BuiltInParameter.RECT_MULLION_WIDTH2, md.Width2);
                        SetD(BuiltInParameter.RECT_MULLION_THICK, md.Thick);
                        SetD(BuiltInParameter.CIRC_MULLION_RADIUS, md.Radius);
                        // The material comes through too, or the mullions read
                        // as the template's bare default.
                        if (md.Material != null && mats.TryGetValue(md.Material, out var mm))
                            try { existingM.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM)?.Set(mm); } catch { }
                        // Keyed by source name. A later definition with the same name overwrites
                        // the earlier entry.
                        mtypes[md.Name] = existingM;
                    }
                    catch (Exception ex) { MullionTally.Fail("mullion type '" + md.Name + "' not made: " + ex.Message); }
                }

                // One FamilySymbol per distinct panel look.
                var panelTypes = new Dictionary<string, FamilySymbol>();
                // Panels with equal LookKey share one symbol, and only the first of each group is
                // passed. Calling PanelTypeFor here puts every Duplicate inside the type
                // transaction rather than in a wall's.
                foreach (var p in m.CurtainWalls.SelectMany(c => c.Panels).GroupBy(LookKey).Select(g => g.First()))
                    PanelTypeFor(p);

                // Built before any WallTypeFor call, because WallTypeFor reads mainPanel to set
                // the automatic panel.
                var mainPanel = m.CurtainWalls.GroupBy(c => c.Type).ToDictionary(g => g.Key, g => MainPanelFor(g));

                var types = new Dictionary<string, WallType>();
                // A type that threw is only logged and left out of types. WallTypeFor is called
                // again when that wall is built, inside the wall's own transaction.
                foreach (var c in m.CurtainWalls)
                    try { WallTypeFor(c); } catch (Exception ex) { Log.Add("diag curtain type " + c.Type + ": " + ex.Message); }

                // The template's glazed, solid or empty type, duplicated under the source type's
                // name with its material, once per look. Open and "other" cells take the empty
                // type.
                FamilySymbol PanelTypeFor(PanelDto p)
                {
                    // The cache also returns a stored null, so a look with no usable type is not
                    // resolved twice.
                    if (panelTypes.TryGetValue(LookKey(p), out var have)) return have;
                    // Any kind other than "glazed" or "solid", including "empty" and "other",
                    // takes the empty symbol, which may be null.
                    var sym = p.Kind == "glazed" ? glazed : p.Kind == "solid" ? solidPanel : empty;
                    // Only glazed and solid looks that name a type get their own symbol. A
                    // same-named symbol of the same family, from the template or already made, is
                    // reused instead of duplicating again. Two looks naming the same type
                    // therefore share one symbol, and the material set last stays on it.
                    if (sym != null && (p.Kind == "glazed" || p.Kind == "solid") && !string.IsNullOrEmpty(p.Type))
                    {
                        var basis = sym;
                        sym = panelSyms.Concat(panelTypes.Values).FirstOrDefault(x => x != null && x.Name == p.Type && x.FamilyName == basis.FamilyName)
                            ?? (FamilySymbol)basis.Duplicate(p.Type);
                        if (p.Material != null && mats.TryGetValue(p.Material, out var pm)) sym.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM)?.Set(pm);
                    }
                    // The result is stored even when it is null.
                    return panelTypes[LookKey(p)] = sym;
                }
                // The type of the look most panels of these walls have; glazed when they have none.
                FamilySymbol MainPanelFor(IGrouping<string, CurtainWallDto> g)
                {
                    // Picks the look with the most panels. OrderByDescending is stable, so a tie
                    // goes to the look seen first. When the walls have no panels, or the top look
                    // has no type, glazed is used.
                    return g.SelectMany(c => c.Panels).GroupBy(LookKey).OrderByDescending(x => x.Count()).Select(x => PanelTypeFor(x.First())).FirstOrDefault() ?? glazed;
                }
                // A curtain wall type by the source name, taken from the template or duplicated
                // from the base type, with its main panel and border mullions.
                WallType WallTypeFor(CurtainWallDto c)
                {
                    // A template curtain type with the source name is reused, and its automatic
                    // panel and borders are overwritten below.
                    if (types.TryGetValue(c.Type, out var have)) return have;
                    var t = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().FirstOrDefault(x => x.Kind == WallKind.Curtain && x.Name == c.Type)
                        ?? (WallType)baseType.Duplicate(c.Type);
                    // mp is null only when both the main look and glazed have no type; the panel
                    // setting is then left as it was.
                    if (mainPanel.TryGetValue(c.Type, out var mp) && mp != null) t.get_Parameter(BuiltInParameter.AUTO_PANEL_WALL)?.Set(mp.Id);
                    // A border the source has no mullion on gets none.
                    void Border(BuiltInParameter bip, string name) => t.get_Parameter(bip)?.Set(name != null && mtypes.TryGetValue(name, out var mt) ? mt.Id : ElementId.InvalidElementId);
                    // Horizontal borders go to the GRID2 parameters and vertical borders to GRID1.
                    // A null name, or a name missing from mtypes, writes InvalidElementId, which
                    // clears that border.
                    Border(BuiltInParameter.AUTO_MULLION_BORDER1_GRID2, c.Border1H);
                    Border(BuiltInParameter.AUTO_MULLION_BORDER2_GRID2, c.Border2H);
                    Border(BuiltInParameter.AUTO_MULLION_BORDER1_GRID1, c.Border1V);
                    Border(BuiltInParameter.AUTO_MULLION_BORDER2_GRID1, c.Border2V);
                    return types[c.Type] = t;
                }

                // The types are committed before any wall is built, so a wall that fails later
                // does not undo them.
                Preprocessor.Commit(tr);

                // One light failure must not roll back the whole pass.
                int count = 0, diag = 0;
                // Filled lazily on the first special-panel check, then kept for every later wall.
                Dictionary<long, ShapeDto> shapeById = null;
                var cwTime = new Dictionary<string, double>();
                var cwClock = Stopwatch.StartNew();
                // Adds the time since the last phase to this phase's total.
                void Phase(string name) { cwTime.TryGetValue(name, out var sum); cwTime[name] = sum + cwClock.Elapsed.TotalSeconds; cwClock.Restart(); }
                foreach (var c in m.CurtainWalls)
                {
                    // Restarting here keeps the loop overhead and the previous wall's tail out of
                    // this wall's "wall" phase.
                    cwClock.Restart();
                    Log.Tick(count++, m.CurtainWalls.Count);
                    using (var wallTr = new Transaction(doc, "CAM curtain wall"))
                    {
                        wallTr.Start();
                        Preprocessor.Attach(wallTr);
                        // Tally snapshot, restored when this wall's transaction does not commit.
                        int made0 = walls.Made, loss0 = walls.Loss, panelsMade0 = panels.Made, panelsLoss0 = panels.Loss, mulMade0 = MullionTally.Made;
                        bool broke = false;
                        try
                        {
                            // The continue leaves through the using block and skips the commit
                            // step below, so the failure already counted stands.
                            if (!levels.TryGetValue(c.LevelId, out var level)) { walls.Fail("no level"); continue; }
                            var baseCurve = C(c.Curve);
                            // A source curve with a Mid point is an arc.
                            bool arcWall = c.Curve.Mid != null;
                            // wd is the plan direction from start to end. On an arc wall this is
                            // the chord direction.
                            var wd = (X(c.Curve.End) - X(c.Curve.Start)).Normalize();
                            // On an arc wall the horizontal lines are arcs; on a straight one they
                            // run along the wall.
                            bool Horizontal(GridLineDto g) => arcWall ? g.Mid != null : Math.Abs((X(g.End) - X(g.Start)).Normalize().DotProduct(wd)) > 0.9;
                            // A box's extent along the wall (its four plan corners on wd) and in
                            // height.
                            Tuple<double, double, double, double> BoundsOf(XYZ a, XYZ b)
                            {
                                // All four plan corners are projected onto wd, so the result holds
                                // the full along-wall extent even for a box lying skewed to the
                                // wall. With wd = (1,0,0), along is a.X, a.X, b.X, b.X, giving min
                                // and max of the X values.
                                var along = new[] { a.X * wd.X + a.Y * wd.Y, a.X * wd.X + b.Y * wd.Y, b.X * wd.X + a.Y * wd.Y, b.X * wd.X + b.Y * wd.Y };
                                return Tuple.Create(along.Min(), along.Max(), Math.Min(a.Z, b.Z), Math.Max(a.Z, b.Z));
                            }

                            // The height is raised to at least Tolerance so that a zero-height
                            // source wall can still be created.
                            var wall = Wall.Create(doc, baseCurve, WallTypeFor(c).Id, level.Id, Math.Max(c.Height, Tolerance), c.BaseOffset, c.Flipped, false);
                            if (!c.RoomBounding) wall.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING)?.Set(0);      // non-room-bounding
                            // The cross-section and slant angle are copied from the source shape.
                            // A non-null return is a note on what could not be set.
                            var slantNote = Params.ApplyBips(wall, c.Shape, new[] { BuiltInParameter.WALL_CROSS_SECTION, BuiltInParameter.WALL_SINGLE_SLANT_ANGLE_FROM_VERTICAL });
                            if (slantNote != null) Log.Add($"diag curtain {c.Id}: slant not set ({slantNote})");
                            // Recorded now, and removed again in the commit step if the wall does
                            // not commit.
                            NewIds[c.Id] = wall.Id;
                            // With a known top level the wall is bound to it, and the top offset
                            // replaces the unconnected height.
                            if (c.TopLevelId > 0 && levels.TryGetValue(c.TopLevelId, out var topLevel))
                            {
                                wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.Set(topLevel.Id);
                                wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.Set(c.TopOffset);
                            }
                            Phase("wall");
                            // The regeneration lets CurtainGrid reflect the new wall before lines
                            // are added.
                            doc.Regenerate();

                            var grid = wall.CurtainGrid;
                            int seenLines = 0;
                            // Vertical lines are placed first, then horizontal ones.
                            foreach (var ln in c.Lines.Where(x => !Horizontal(x)).Concat(c.Lines.Where(Horizontal)))
                            {
                                var a = X(ln.Start); var b = X(ln.End);
                                var lineD = (b - a).Normalize();
                                bool hrz = Horizontal(ln);
                                // A horizontal line is probed at its first segment's midpoint and
                                // added as that one segment, because the last AddGridLine argument
                                // is hrz. A vertical line is probed at its arc midpoint or at the
                                // middle of its two ends.
                                var probe = hrz ? X(ln.SegmentMids[0]) : (ln.Mid != null ? X(ln.Mid) : (a + b) / 2);
                                CurtainGridLine made = null;
                                string sawErr = null;
                                // Vertical: ask the orientation we believe the wall has, try the other
                                // if Revit refused that one, and keep the first that lands.
                                var preferHoriz = Math.Abs(lineD.Z) > 0.9;
                                // When the source line runs nearly vertical (|Z| over 0.9), false
                                // is tried before true; otherwise true goes first.
                                foreach (var axis in preferHoriz ? new[] { false, true } : new[] { true, false })
                                {
                                    try
                                    {
                                        var g = grid.AddGridLine(axis, probe, hrz);
                                        var mc = g?.FullCurve;
                                        // Keep the line only if it runs the way the source line
                                        // does; otherwise undo it and try the other axis.
                                        bool same = ln.Mid != null ? (mc is Arc && Math.Abs(mc.GetEndPoint(0).Z - a.Z) < 0.05 && Math.Abs(mc.GetEndPoint(1).Z - a.Z) < 0.05)
                                                        : (mc is Line mLn && Math.Abs(mLn.Direction.DotProduct(lineD)) > 0.99);
                                        if (same) { made = g; break; }
                                        // A line running the wrong way is deleted before the other
                                        // axis is tried, so no stray line is left behind.
                                        if (g != null) doc.Delete(g.Id);
                                    }
                                    catch (Exception ex) { sawErr = ex.Message; }
                                }
                                // sawErr holds the last exception message. It is null when both
                                // tries placed a line that ran the wrong way.
                                if (made == null)
                                    Log.Add($"diag curtain {c.Id}: line {a.X:0.00},{a.Y:0.00},{a.Z:0.00} -> {b.X:0.00},{b.Y:0.00},{b.Z:0.00} not placed: {sawErr}");
                                // Skipped lines are counted against seenLines. Only the first 20
                                // reasons across all walls are kept.
                                if (made == null) { if (walls.Why.Count < 20) walls.Why.Add($"curtain wall {c.Id}: a grid line was not placed"); continue; }
                                seenLines++;
                                // The other pieces of a multi-piece horizontal line are found
                                // among AllSegmentCurves by midpoint within Tolerance and then
                                // added. The regeneration makes the new line's segments readable
                                // first.
                                if (hrz && ln.SegmentMids.Count > 1)
                                {
                                    doc.Regenerate();
                                    foreach (var m2 in ln.SegmentMids.Skip(1))
                                    {
                                        Curve match = null;
                                        foreach (Curve sc in made.AllSegmentCurves) if (Near(sc.Evaluate(0.5, true), m2, Tolerance)) { match = sc; break; }
                                        if (match == null) Log.Add($"diag curtain {c.Id}: piece at {m2.X:0.00},{m2.Y:0.00},{m2.Z:0.00} not found");
                                        else try { made.AddSegment(match); } catch (Exception ex) { Log.Add($"diag curtain {c.Id}: piece not added: {ex.Message}"); }
                                    }
                                }
                            }

                            // The regeneration makes the automatic border mullions and the new
                            // grid segments readable.
                            doc.Regenerate();
                            Phase("grid lines");
                            // Border mullions Revit took when the wall came
                            // into existence are kept, whenever their
                            // position still shows in the source.
                            if (c.Border1H != null || c.Border2H != null || c.Border1V != null || c.Border2V != null)
                            {
                                // Each source border mullion can claim only one built mullion, the
                                // nearest one within 0.3.
                                var spare = c.Mullions.Where(x => x.Border).ToList();
                                foreach (var mid in grid.GetMullionIds())
                                {
                                    if (!(doc.GetElement(mid) is Mullion mu)) continue; var mc = mu.LocationCurve;
                                    if (mc == null) continue;
                                    var mp = mc.Evaluate(0.5, true);
                                    var md = spare.Where(x => X(x.Mid).DistanceTo(mp) < 0.3).OrderBy(x => X(x.Mid).DistanceTo(mp)).FirstOrDefault();
                                    if (md != null) { spare.Remove(md); realMullionIds.Add(md.Id); MullionTally.Made++; }
                                    else try { if (mu.Pinned) mu.Pinned = false; doc.Delete(mid); } catch { }
                                }
                            }

                            // Mullions on the grid line segments, matched to
                            // the source mullions.
                            var extraMullions = c.Mullions.Where(x => !x.Border && x.Type != null).ToList();
                            if (extraMullions.Count > 0)
                            {
                                // Each source mullion is matched to grid segments by the segment
                                // midpoint, on U and V lines alike.
                                foreach (var gl in grid.GetUGridLineIds().Concat(grid.GetVGridLineIds()))
                                {
                                    if (!(doc.GetElement(gl) is CurtainGridLine gridLine)) continue;
                                    var pieces = new List<Tuple<Curve, MullionDto, MullionType>>();
                                    foreach (Curve curve in gridLine.ExistingSegmentCurves)
                                    {
                                        var sm = curve.Evaluate(0.5, true);
                                        // Only a source mullion whose two ends share a plan
                                        // position, that is a vertical one, can match. The segment
                                        // midpoint must lie within its plan box and strictly
                                        // inside its height range, with 1e-4 slack. Among several
                                        // matches, the one whose mid-height is nearest wins.
                                        var md = extraMullions.Where(mm =>
                                            { var ma = X(mm.Start); var mb = X(mm.End);
                                              return Math.Abs(ma.X - mb.X) < 1e-4 && Math.Abs(ma.Y - mb.Y) < 1e-4
                                                  && sm.X >= Math.Min(ma.X, mb.X) - 1e-4 && sm.X <= Math.Max(ma.X, mb.X) + 1e-4
                                                  && sm.Y >= Math.Min(ma.Y, mb.Y) - 1e-4 && sm.Y <= Math.Max(ma.Y, mb.Y) + 1e-4
                                                  && sm.Z > Math.Min(ma.Z, mb.Z) - 1e-4 && sm.Z < Math.Max(ma.Z, mb.Z) + 1e-4; })
                                            .OrderBy(mm => Math.Abs(sm.Z - (X(mm.Start).Z + X(mm.End).Z) / 2)).FirstOrDefault();
                                        // Item3 is null when no source mullion matched or its type
                                        // was never made. Such pieces get no mullion.
                                        pieces.Add(Tuple.Create(curve, md, md != null && mtypes.TryGetValue(md.Type, out var otype) ? otype : null));
                                    }
                                    var covered = new HashSet<int>();
                                    // When every piece has a type, one AddMullions call with false
                                    // fills the whole line using the first piece's type. If it
                                    // returns as many mullions as there are pieces, all pieces
                                    // count as covered. If it returns fewer, the line is
                                    // regenerated and a piece counts only when a new mullion's
                                    // midpoint lies within 0.3 of it.
                                    if (pieces.Count > 1 && pieces.All(t => t.Item3 != null))
                                    {
                                        try
                                        {
                                            var added0 = gridLine.AddMullions(pieces[0].Item1, pieces[0].Item3, false);
                                            int n = added0 != null ? added0.Size : 0;
                                            var mids = new List<XYZ>();
                                            if (n > 0 && n < pieces.Count)
                                            {
                                                doc.Regenerate();
                                                foreach (var e in added0)
                                                {
                                                    var cv = ((Mullion)e).LocationCurve; if (cv == null) continue;
                                                    mids.Add(cv.Evaluate(0.5, true));
                                                }
                                            }
                                            for (int i = 0; i < pieces.Count; i++)
                                            {
                                                var pm = pieces[i].Item1.Evaluate(0.5, true);
                                                if (n == pieces.Count || mids.Any(q => q.DistanceTo(pm) < 0.3)) { covered.Add(i); MullionTally.Made++; realMullionIds.Add(pieces[i].Item2.Id); }
                                            }
                                        }
                                        catch { }
                                    }
                                    for (int i = 0; i < pieces.Count; i++)
                                    {
                                        var pc = pieces[i];
                                        if (pc.Item3 == null || covered.Contains(i)) continue;
                                        // Pieces still uncovered each get a single-segment mullion
                                        // of their own type.
                                        try { if (gridLine.AddMullions(pc.Item1, pc.Item3, true)?.Size > 0) { MullionTally.Made++; realMullionIds.Add(pc.Item2.Id); } } catch (Exception ex) { MullionTally.Fail(ex.Message); }
                                    }
                                }
                            }
                            Phase("mullions");

                            // Panels and their types.
                            var byRank = new Dictionary<ElementId, PanelDto>();
                            // This collects panels switched to an "other" look type, to be checked
                            // against their source shapes after regeneration.
                            var typeToPanel = new List<Tuple<ElementId, PanelDto>>();
                            var existing = grid.GetPanelIds();
                            // Built panels that have a bounding box, keyed by the height of their
                            // box centre.
                            var onWall = existing.Select(id => new { id, b = (doc.GetElement(id) as FamilyInstance)?.get_BoundingBox(null) }).Where(x => x.b != null).Select(x => new { id = x.id, z = (x.b.Min.Z + x.b.Max.Z) / 2 }).ToList();
                            // Rank pairing only works when the counts agree. The i-th lowest built
                            // panel gets the i-th lowest source panel, so heights 1, 4 and 7 pair
                            // with source heights 1.1, 3.9 and 7.2.
                            if (onWall.Count > 0 && onWall.Count == c.Panels.Count)
                            {
                                var byZ = onWall.OrderBy(x => x.z).ThenBy(x => Math.Round(x.z, 1)).ToList();
                                var byCZ = c.Panels.OrderBy(p => p.Center.Z).ThenBy(p => Math.Round(p.Center.Z, 1)).ToList();
                                for (int i = 0; i < byZ.Count; i++) byRank[byZ[i].id] = byCZ[i];
                            }
                            // The built wall's panels are paired with the
                            // source panels by the share of face that lies
                            // inside each cell. Kept only when it explains
                            // every panel; otherwise matching falls back to
                            // the centres.
                            Dictionary<ElementId, PanelDto> byBox = null;
                            if (c.Panels.Count > 0 && c.Panels.All(p => p.Min != null && p.Max != null))
                            {
                                // Each cell's along-wall and height bounds, taken from its
                                // bounding box.
                                var cells = grid.GetPanelIds().Select(id => new { id, b = (doc.GetElement(id) as FamilyInstance)?.get_BoundingBox(null) }).Where(x => x.b != null).Select(x => new { id = x.id, bx = BoundsOf(x.b.Min, x.b.Max) }).ToList();
                                var pairs = new List<Tuple<double, ElementId, PanelDto>>();
                                foreach (var p in c.Panels)
                                {
                                    var b = BoundsOf(X(p.Min), X(p.Max));
                                    // The area is floored at 1e-6 so that the cover division below
                                    // never divides by zero.
                                    double area = Math.Max(1e-6, (b.Item2 - b.Item1) * (b.Item4 - b.Item3));
                                    foreach (var cell in cells)
                                    {
                                        double w = Math.Max(0, Math.Min(b.Item2, cell.bx.Item2) - Math.Max(b.Item1, cell.bx.Item1))
                                            * Math.Max(0, Math.Min(b.Item4, cell.bx.Item4) - Math.Max(b.Item3, cell.bx.Item3));
                                        // Overlap is divided by the smaller of the two areas. For
                                        // a source panel of 2 by 3 and a same-size cell
                                        // overlapping 2 by 2.4, the cover is 4.8 / 6 = 0.8, which
                                        // is kept because it is over 0.3.
                                        double cover = w / Math.Min(area, Math.Max(1e-6, (cell.bx.Item2 - cell.bx.Item1) * (cell.bx.Item4 - cell.bx.Item3)));
                                        if (cover > 0.3) pairs.Add(Tuple.Create(cover, cell.id, p));
                                    }
                                }
                                byBox = new Dictionary<ElementId, PanelDto>();
                                var usedP = new HashSet<PanelDto>();
                                // Pairs are taken greedily, highest cover first. Each cell and
                                // each source panel is used at most once.
                                foreach (var pr in pairs.OrderByDescending(x => x.Item1))
                                    if (!byBox.ContainsKey(pr.Item2) && usedP.Add(pr.Item3)) byBox[pr.Item2] = pr.Item3;
                                // Every panel matched and every cell left
                                // over was empty in the source, or the
                                // centres decide.
                                int cellN = grid.GetPanelIds().Count;
                                // For example, 10 cells with 8 matched and a source of 8 panels
                                // plus 2 empty cells keeps the box match. Any other count falls
                                // back to centres.
                                if (usedP.Count != c.Panels.Count || cellN - byBox.Count != c.EmptyPanels)
                                {
                                    if (diag++ < 30) Log.Add($"diag curtain {c.Id}: cells by box {byBox.Count} of {c.Panels.Count} panels, {cellN - byBox.Count} cells left ({cellN - cells.Count} with no box), source empty {c.EmptyPanels}; matched by centres");
                                    byBox = null;
                                }
                            }

                            foreach (var pid in grid.GetPanelIds())
                            {
                                var panelEl = doc.GetElement(pid);
                                var pb = panelEl?.get_BoundingBox(null);
                                // In box mode, a cell with no matched source panel is set to the
                                // empty type.
                                if (byBox != null && !byBox.ContainsKey(pid) && panelEl != null)
                                {
                                    // A cell the source left open.
                                    try
                                    {
                                        if (empty == null) throw new InvalidOperationException("no empty panel type");
                                        if (panelEl.Pinned) panelEl.Pinned = false;
                                        if (panelEl.GetTypeId() != empty.Id) panelEl.ChangeTypeId(empty.Id);
                                        panels.Made++;
                                        continue;
                                    }
                                    catch (Exception ex) { panels.Fail(ex.Message); continue; }
                                }
                                // A panel with no bounding box is skipped without being tallied.
                                if (pb == null) continue;
                                var center = (pb.Min + pb.Max) / 2;
                                // In box mode the indexer cannot miss here, because unmatched
                                // cells were handled above. In centre mode the nearest source
                                // panel is taken, which is null only when the source has no
                                // panels.
                                var pd = byBox != null ? byBox[pid]
                                    : c.Panels.OrderBy(p => X(p.Center).DistanceTo(center)).FirstOrDefault();
                                if (pd == null && c.EmptyPanels > 0 && empty != null)
                                {
                                    // No source panel here and the source has
                                    // open cells: this one is left empty.
                                    try
                                    {
                                        if (panelEl.Pinned) panelEl.Pinned = false;
                                        if (panelEl.GetTypeId() != empty.Id) panelEl.ChangeTypeId(empty.Id);
                                        panels.Made++;
                                        continue;
                                    }
                                    catch (Exception ex) { panels.Fail(ex.Message); continue; }
                                }
                                // In centre mode, a nearest match more than 0.5 away is replaced
                                // by the rank pairing when there is one. Otherwise the panel is
                                // counted as lossy and left as it is.
                                if (byBox == null && (pd == null || center.DistanceTo(X(pd.Center)) > 0.5))
                                {
                                    if (byRank.TryGetValue(pid, out var ranked)) pd = ranked;
                                    else
                                    {
                                        if (panels.Loss < 30) Log.Add($"diag curtain {c.Id}: panel at {center.X:0.00},{center.Y:0.00},{center.Z:0.00} size {(pb.Max - pb.Min).GetLength():0.00}, nearest source {(pd == null ? -1 : center.DistanceTo(X(pd.Center))):0.00} ft away; source panels {c.Panels.Count}, made {grid.GetPanelIds().Count}");
                                        panels.Lossy($"curtain wall {c.Id}: a panel has no match in the source"); continue;
                                    }
                                }
                                // A recognised panel from another family keeps
                                // its own type.
                                FamilySymbol other = null;
                                // An "other" panel with a source id takes its own symbol from
                                // panelLooks when one is mapped.
                                if (pd.Kind == "other" && pd.Id != 0) panelLooks.TryGetValue(pd.Id, out other);
                                // An "other" panel without a mapping gets PanelTypeFor, which
                                // gives the empty type.
                                var want = other ?? PanelTypeFor(pd);
                                if (want == null) { panels.Fail("panel type missing in template"); continue; }
                                try
                                {
                                    if (panelEl.Pinned) panelEl.Pinned = false;
                                    // When ChangeTypeId returns a valid id, that id stands for the
                                    // panel from here on; otherwise pid is kept.
                                    var np = panelEl.GetTypeId() != want.Id ? panelEl.ChangeTypeId(want.Id) : null;
                                    // Special panels are tallied only after the shape check. An
                                    // "other" panel that took the empty type is not tallied.
                                    if (other != null) typeToPanel.Add(Tuple.Create(np != null && np != ElementId.InvalidElementId ? np : pid, pd));
                                    else if (pd.Kind != "other") panels.Made++;
                                }
                                catch (Exception ex)
                                {
                                    if (other != null)
                                    {
                                        // A panel standing where it was is
                                        // better than a panel standing nowhere.
                                        try { panelEl.ChangeTypeId(PanelTypeFor(pd)?.Id ?? panelEl.GetTypeId()); } catch { }
                                    }
                                    else panels.Fail(ex.Message);
                                }
                            }
                            // The regeneration gives the changed panels their new geometry before
                            // it is measured.
                            doc.Regenerate();

                            // Insert types are checked against their source
                            // shapes once the wall is regenerated.
                            if (typeToPanel.Count > 0)
                            {
                                bool usedEmpty = false;
                                foreach (var pr in typeToPanel)
                                {
                                    var e = doc.GetElement(pr.Item1);
                                    // The right scale, and no stray corner.
                                    double err = double.MaxValue;
                                    try
                                    {
                                        var bb = SolidBox(e?.get_Geometry(new Options()), Transform.Identity);
                                        if (shapeById == null) { shapeById = new Dictionary<long, ShapeDto>(); foreach (var sh in m.Shapes) shapeById[sh.Id] = sh; }
                                        shapeById.TryGetValue(pr.Item2.Id, out var sh2);
                                        var back = sh2 == null ? null : ShapeBox(m, sh2);
                                        // err is the largest absolute difference between matching
                                        // corners of the panel's solid box and the source shape
                                        // box. For example, boxes equal but for a top 0.1 ft
                                        // higher give an err of 0.1.
                                        if (bb != null && back != null) err = new[] { bb.Min.X - back.Item1.X, bb.Min.Y - back.Item1.Y, bb.Min.Z - back.Item1.Z, bb.Max.X - back.Item2.X, bb.Max.Y - back.Item2.Y, bb.Max.Z - back.Item2.Z }.Select(Math.Abs).Max();
                                    }
                                    catch { err = double.MaxValue; }
                                    // Within Tolerance the panel counts as made and its source id
                                    // maps to the new element.
                                    if (err <= Tolerance)
                                    {
                                        realPanelIds.Add(pr.Item2.Id);
                                        panels.Made++;
                                        NewIds[pr.Item2.Id] = pr.Item1;
                                    }
                                    else if (err <= 0.5)
                                    {
                                        realPanelIds.Add(pr.Item2.Id);
                                        NewIds[pr.Item2.Id] = pr.Item1;
                                        panels.Lossy($"curtain wall {c.Id}: a special panel sits {err * 30.48:0} cm off its look");
                                    }
                                    else
                                    {
                                        // Too far off to carry as an insert
                                        // type: keep its shape and put an
                                        // empty panel over the cell.
                                        if (diag++ < 30) Log.Add($"diag curtain {c.Id}: special panel {pr.Item2.Id} {(err == double.MaxValue ? "not checked" : $"sits {err * 30.48:0} cm off its look")}; kept as a shape");
                                        // When the swap to the empty type works, the source id is
                                        // not recorded, so its shape is carried separately.
                                        bool placed = false;
                                        try
                                        {
                                            var ep = PanelTypeFor(new PanelDto { Kind = "empty" });
                                            if (e != null && ep != null) { e.ChangeTypeId(ep.Id); usedEmpty = placed = true; }
                                        }
                                        catch { }
                                        // If the empty type could not be set, the off panel is
                                        // kept and reported as lossy.
                                        if (!placed && e != null)
                                        {
                                            realPanelIds.Add(pr.Item2.Id);
                                            NewIds[pr.Item2.Id] = pr.Item1;
                                            panels.Lossy($"curtain wall {c.Id}: a special panel sits off its look");
                                        }
                                    }
                                }
                                // The regeneration runs only when some panel was actually swapped
                                // to empty.
                                if (usedEmpty) doc.Regenerate();
                            }
                            // Only source mullions built on this wall or an earlier one are
                            // considered. Each is tied to the nearest built mullion midpoint
                            // within 0.3, and used once.
                            var survivedM = c.Mullions.Where(x => realMullionIds.Contains(x.Id)).ToList();
                            if (survivedM.Count > 0)
                            {
                                foreach (var mid in grid.GetMullionIds())
                                {
                                    if (!(doc.GetElement(mid) is Mullion mu)) continue;
                                    var mc = mu.LocationCurve;
                                    if (mc == null) continue;
                                    var mp = mc.Evaluate(0.5, true);
                                    var md = survivedM.Where(x => X(x.Mid).DistanceTo(mp) < 0.3).OrderBy(x => X(x.Mid).DistanceTo(mp)).FirstOrDefault();
                                    if (md != null) { NewIds[md.Id] = mid; survivedM.Remove(md); }
                                }
                            }

                            var sb = wall.get_BoundingBox(null);
                            // ze is the larger of the base and top height differences from the
                            // source box. It is 0 when either box is missing.
                            double ze = sb == null || c.Min == null ? 0 : Math.Max(Math.Abs(sb.Min.Z - c.Min.Z), Math.Abs(sb.Max.Z - c.Max.Z));
                            // 30.48 converts the height difference from feet to cm.
                            if (ze > Tolerance) walls.Lossy($"curtain wall {c.Id} height differs by {ze * 30.48:0} cm");
                            else walls.Made++;
                            // The note is written only when some grid lines were skipped, and only
                            // while fewer than 20 reasons are kept.
                            if (seenLines < c.Lines.Count && walls.Why.Count < 20) walls.Why.Add($"curtain wall {c.Id}: {seenLines} of {c.Lines.Count} grid lines");
                        }
                        catch (Exception ex) { walls.Fail(ex.Message); broke = true; }
                        Phase("panels");
                        // Commit runs only while the transaction is still started, and a wall
                        // whose build threw is rolled back instead. If Revit refuses the commit,
                        // or the wall broke, this wall, its panels and its mullions are gone, so
                        // the tallies go back to the snapshot taken when the transaction started,
                        // one failure is counted, and every id this wall recorded is dropped so
                        // its source shapes carry on as shapes.
                        if (wallTr.GetStatus() == TransactionStatus.Started && (broke ? wallTr.RollBack() : wallTr.Commit()) != TransactionStatus.Committed)
                        {
                            // Revit refused this wall, or it broke, with its panels
                            // and their mullions; their source shapes move on as
                            // shapes instead.
                            walls.Made = made0; walls.Loss = loss0; panels.Made = panelsMade0; panels.Loss = panelsLoss0;
                            // The mullion tally is wound back along with the wall and panel
                            // tallies.
                            MullionTally.Made = mulMade0;
                            // A wall that broke was already counted by its catch, so only a
                            // refused commit adds a failure here.
                            if (!broke) walls.Fail($"curtain wall {c.Id}: Revit refused it, so it is not carried (its mullions stay as shapes)");
                            // The wall's entry in mullionWalls is dropped along with its id.
                            NewIds.Remove(c.Id); mullionWalls.Remove(c.Id);
                            realMullionIds.ExceptWith(c.Mullions.Select(x => x.Id));
                            realPanelIds.ExceptWith(c.Panels.Select(x => x.Id));
                            foreach (var p in c.Panels) NewIds.Remove(p.Id);
                            foreach (var mm in c.Mullions) NewIds.Remove(mm.Id);
                        }
                        Phase("commit");
                    }
                }
                if (m.CurtainWalls.Count > 0) Log.Add("curtain wall time (s): " + string.Join(", ", cwTime.Select(kv => $"{kv.Key} {kv.Value:0.0}")));
            }

            // Compares a built point with a source point after X converts it. The test is a strict
            // less-than on distance.
            bool Near(XYZ a, P b, double tol) => a.DistanceTo(X(b)) < tol;
        }

        // A panel type whose family or type name says glass or glazed.
        static bool NamedGlazed(FamilySymbol s)
        {
            // The family and type names are joined, so a match in either counts.
            var n = s.FamilyName + " " + s.Name;
            // Case-insensitive, so names such as "Glazed" or "Curtain Glass" both pass.
            return n.IndexOf("Glaz", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("Glass", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        // System panels carry the system panel thickness.
        static bool IsSystemPanel(FamilySymbol s) { return s.get_Parameter(BuiltInParameter.CURTAIN_WALL_SYSPANEL_THICKNESS) != null; }
        static Material PanelMaterial(FamilySymbol s)
        {
            // A type with no material parameter looks up InvalidElementId, so the result is null
            // and it counts as neither glass nor opaque.
            return s.Document.GetElement(s.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM)?.AsElementId() ?? ElementId.InvalidElementId) as Material;
        }
        // Glass is a material of transparency 30 or more, as the export judges it.
        static bool PanelIsGlass(FamilySymbol s) { return PanelMaterial(s) is Material pm && pm.Transparency >= 30; }
        // Opaque needs a material, of transparency under 30.
        static bool IsOpaque(FamilySymbol s) { return PanelMaterial(s) is Material pm && pm.Transparency < 30; }
        /// <summary>
        /// True when the family or type name contains "Rectangular", in any case.
        /// </summary>
        static bool NameStandardRect(MullionType t) { return (t.FamilyName + " " + t.Name).IndexOf("Rectangular", StringComparison.OrdinalIgnoreCase) >= 0; }
        /// <summary>
        /// True when the family or type name contains "Circular", in any case.
        /// </summary>
        static bool NameStandardCircle(MullionType t) { return (t.FamilyName + " " + t.Name).IndexOf("Circular", StringComparison.OrdinalIgnoreCase) >= 0; }
    }
}
