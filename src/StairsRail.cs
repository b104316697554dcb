using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cam.Downgrade
{
    /// <summary>
    /// Stairs and railings, rebuilt with Revit's own stair and railing tools, so they are the real
    /// family and can be scheduled, tagged, and edited like one.
    /// </summary>
    ///
    /// <para>
    /// When the tool cannot make that look sure, or Revit will not, the pieces become the tool's
    /// own shapes anyway, so nothing is lost, and the change is said out loud with the reason.
    /// </para>
    public static class StairsRail
    {
        static P Pt(XYZ p) { return new P(p.X, p.Y, p.Z); }
        static XYZ X(P p) { return new XYZ(p.X, p.Y, p.Z); }

        static CurveDto Cv(Curve c)
        {
            var d = new CurveDto { Start = Pt(c.GetEndPoint(0)), End = Pt(c.GetEndPoint(1)) };
            // An arc keeps its midpoint at normalized parameter 0.5, so C can rebuild it through
            // three points. Any other curve type returns null.
            if (c is Arc a) d.Mid = Pt(a.Evaluate(0.5, true));
            else if (!(c is Line)) return null;
            return d;
        }

        static Curve C(CurveDto d)
        {
            // No midpoint means the curve was a line.
            return d.Mid == null ? (Curve)Line.CreateBound(X(d.Start), X(d.End)) : Arc.Create(X(d.Start), X(d.End), X(d.Mid));
        }

        /// <summary>
        /// Reads stairs and railings. Element id to owner lets the shapes pass skip the pieces that
        /// are not real pieces on their own, such as a baluster or the stairs' supports.
        /// </summary>
        public static Dictionary<long, long> Read(Document doc, CamModel m)
        {
            var owner = new Dictionary<long, long>();

            foreach (var s in new FilteredElementCollector(doc).OfClass(typeof(Stairs)).Cast<Stairs>())
            {
                try
                {
                    var d = new StairsDto
                    {
                        Id = s.Id.Value,
                        Type = doc.GetElement(s.GetTypeId())?.Name,
                        BaseLevelId = s.get_Parameter(BuiltInParameter.STAIRS_BASE_LEVEL_PARAM)?.AsElementId()?.Value ?? -1,
                        TopLevelId = s.get_Parameter(BuiltInParameter.STAIRS_TOP_LEVEL_PARAM)?.AsElementId()?.Value ?? -1,
                        BaseOffset = s.get_Parameter(BuiltInParameter.STAIRS_BASE_OFFSET)?.AsDouble() ?? 0,
                        TopOffset = s.get_Parameter(BuiltInParameter.STAIRS_TOP_OFFSET)?.AsDouble() ?? 0,
                        Risers = s.ActualRisersNumber,
                        RiserHeight = s.ActualRiserHeight,
                        TreadDepth = s.ActualTreadDepth,
                        BaseZ = s.BaseElevation,
                        TopZ = s.TopElevation
                    };
                    foreach (var rid in s.GetStairsRuns())
                    {
                        if (!(doc.GetElement(rid) is StairsRun r)) continue;
                        var run = new RunDto
                        {
                            Width = r.ActualRunWidth, Base = r.BaseElevation, Top = r.TopElevation,
                            Risers = r.ActualRisersNumber, Justify = (int)r.LocationLineJustification,
                            Straight = r.StairsRunStyle == StairsRunStyle.Straight
                        };
                        foreach (var c in r.GetStairsPath())
                        {
                            var cc = Cv(c);
                            // A path curve that is neither line nor arc marks the run not
                            // straight, so Build keeps the stairs as shapes.
                            if (cc == null) { run.Straight = false; break; }
                            run.Path.Add(cc);
                        }
                        d.Runs.Add(run);
                        d.Parts.Add(rid.Value);
                    }
                    foreach (var lid in s.GetStairsLandings())
                    {
                        if (!(doc.GetElement(lid) is StairsLanding l)) continue;
                        var lan = new LandingDto { Base = l.BaseElevation };
                        foreach (var c in l.GetFootprintBoundary())
                        {
                            var cc = Cv(c);
                            if (cc == null) { lan = null; break; }
                            lan.Loop.Add(cc);
                        }
                        if (lan != null) d.Landings.Add(lan);
                        // The landing's id is recorded even when its outline could not be read.
                        // Its shape then stays tied to the stairs.
                        d.Parts.Add(lid.Value);
                    }
                    foreach (var id in s.GetStairsSupports()) d.Parts.Add(id.Value);
                    d.Parts.Add(s.Id.Value);
                    foreach (var part in d.Parts) owner[part] = s.Id.Value;
                    m.Stairs.Add(d);
                }
                catch (Exception e) { Log.Add($"stairs {s.Id}: " + e.Message); }
            }

            foreach (var rr in new FilteredElementCollector(doc).OfClass(typeof(Railing)).Cast<Railing>())
            {
                try
                {
                    // With no readable type, the name is null and the height 0. Build then uses
                    // the first template type and reports it as looking different.
                    var rt = doc.GetElement(rr.GetTypeId()) as RailingType;
                    var d = new RailingDto
                    {
                        Id = rr.Id.Value,
                        Type = rt?.Name,
                        TopRailHeight = rt?.TopRailHeight ?? 0,
                        HostId = rr.HostId?.Value ?? -1,
                        Flipped = rr.Flipped,
                        LevelId = rr.get_Parameter(BuiltInParameter.SCHEDULE_BASE_LEVEL_PARAM)?.AsElementId()?.Value
                                  ?? rr.LevelId.Value,
                        Offset = rr.get_Parameter(BuiltInParameter.SCHEDULE_BASE_LEVEL_OFFSET_PARAM)?.AsDouble() ?? 0
                    };
                    bool straight = true;
                    foreach (var c in rr.GetPath())
                    {
                        var cc = Cv(c);
                        if (cc == null) { straight = false; break; }
                        d.Path.Add(cc);
                    }
                    // A railing with an unreadable curve or no path is left out entirely. It gets
                    // no owner entries, so its pieces go through the shapes pass like any other.
                    if (!straight || d.Path.Count == 0) continue;
                    // The whole object, and the parts of it: the handrails it has here, and a rail set
                    // at its top. Both ride along with what they belong to, and keep those links.
                    d.Parts.Add(rr.Id.Value);
                    foreach (var h in rr.GetHandRails()) d.Parts.Add(h.Value);
                    if (rr.TopRail != null && rr.TopRail != ElementId.InvalidElementId)
                        d.Parts.Add(rr.TopRail.Value);
                    // The rest of it rides along too: the newel posts, the balusters, the slats, and
                    // all of them are hosted in the railing. The shapes pass has to be able to tell
                    // them apart from pieces sitting on their own, or it would move them a second time.
                    foreach (var part in d.Parts.ToList())
                    {
                        try
                        {
                            foreach (var dep in doc.GetElement(RevitCompat.Id(part))?.GetDependentElements(null) ?? new List<ElementId>())
                                if (!d.Parts.Contains(dep.Value) && doc.GetElement(dep) is FamilyInstance) d.Parts.Add(dep.Value);
                        }
                        catch { }
                    }
                    // Railings are read after stairs, so an id listed by both ends up owned by the
                    // railing.
                    foreach (var part in d.Parts) owner[part] = rr.Id.Value;
                    m.Railings.Add(d);
                }
                catch (Exception e) { Log.Add($"railing {rr.Id}: " + e.Message); }
            }

            return owner;
        }

        internal static HashSet<long> Build(Document doc, CamModel m,
            Dictionary<long, Level> levels, Func<string, Rebuild.Tally> T)
        {
            var real = new HashSet<long>();

            // A stair or railing the tool shape as well means the real one can replace it, but moving
            // the shape could move the real one as well or double it, so then the shape stays as it is.
            var pieces = m.Shapes.Where(x => x.Owner != 0).ToLookup(x => x.Owner);
            // Union of the boxes of every shape owned by this id. It is null when none of them has
            // a box.
            Tuple<XYZ, XYZ> LookBox(long o)
            {
                double mx = double.MaxValue, my = mx, mz = mx, Mx = double.MinValue, My = Mx, Mz = Mx;
                foreach (var s in pieces[o])
                {
                    var box = Rebuild.ShapeBox(m, s);
                    if (box == null) continue;
                    mx = Math.Min(mx, box.Item1.X); my = Math.Min(my, box.Item1.Y); mz = Math.Min(mz, box.Item1.Z);
                    Mx = Math.Max(Mx, box.Item2.X); My = Math.Max(My, box.Item2.Y); Mz = Math.Max(Mz, box.Item2.Z);
                }
                return mx == double.MaxValue ? null : Tuple.Create(new XYZ(mx, my, mz), new XYZ(Mx, My, Mz));
            }
            // Largest of the six differences between the made element's box and the shapes' box,
            // in feet. A made box whose minimum X sits 0.2 lower and is otherwise equal gives 0.2.
            // A missing box on either side gives double.MaxValue, which the callers read as "not
            // checked".
            double Off(Element el, long o)
            {
                var look = LookBox(o); var box = el?.get_BoundingBox(null);
                if (look == null || box == null) return double.MaxValue;
                return new[] { box.Min.X - look.Item1.X, box.Min.Y - look.Item1.Y, box.Min.Z - look.Item1.Z,
                               box.Max.X - look.Item2.X, box.Max.Y - look.Item2.Y, box.Max.Z - look.Item2.Z }.Max(Math.Abs);
            }
            // With shapes still standing for the owner, nothing is lost and it counts as a loss.
            // With no shapes, nothing remains, so it is a failure. At most 20 reasons are kept per
            // row.
            void NotMade(Rebuild.Tally t, long o, string why)
            {
                if (pieces[o].Any()) { t.Loss++; if (t.Why.Count < 20) t.Why.Add(why + ", kept as shape"); }
                else t.Fail(why);
            }
            void Changed(string row, string why)
            {
                // A changed element still counts as made, under its own "Changed:" row.
                var t = T("Changed: " + row); t.Made++; if (t.Why.Count < 20) t.Why.Add(why);
            }

            // The stairs' type, and the range of types offered: Revit takes a type's run depth and
            // riser height as hard limits, so every type is made taller (and shallower, where it is
            // the deepest) than the runs that use it, so Revit accepts them rather than refusing.
            var types = new FilteredElementCollector(doc).OfClass(typeof(StairsType)).Cast<StairsType>().ToList();
            // A cast-in-place type is preferred as the source for duplicated types, else any type
            // there is.
            var style = types.FirstOrDefault(x => x.ConstructionMethod == StairsConstructionMethod.CastInPlace)
                        ?? types.FirstOrDefault();

            foreach (var sd in m.Stairs)
            {
                // Progress runs over stairs and railings together; only the stairs advance it.
                Log.Tick(m.Stairs.IndexOf(sd), m.Stairs.Count + m.Railings.Count);
                var t = T("Stairs (real)");
                // Only runs that are a straight line can be put back with any certainty, whatever
                // Revit offers to rebuild. Anything else is its own shape rather than a guess.
                if (sd.Runs.Count == 0 || sd.Runs.Any(r => !r.Straight || r.Path.Count != 1))
                {
                    t.Loss++;
                    if (t.Why.Count < 20) t.Why.Add($"stairs {sd.Id}: not all runs straight, kept as shape");
                    continue;
                }
                // A level that is not among the converted ones is replaced by the nearest one by
                // height, and the offset is set so the stairs stay where they were.
                if (!levels.TryGetValue(sd.BaseLevelId, out var bl))
                {
                    bl = Near(sd.BaseZ, true);
                    // Example: BaseZ 10.5 and the nearest level below at 10 give a base offset of
                    // 0.5.
                    if (bl != null) sd.BaseOffset = sd.BaseZ - bl.ProjectElevation;  // kept where it was
                }
                if (!levels.TryGetValue(sd.TopLevelId, out var top))
                {
                    // Prefers the lowest level at or above the top, then falls back to the highest
                    // one below it.
                    top = Near(sd.TopZ, false) ?? Near(sd.TopZ, true);
                    if (top != null) sd.TopOffset = sd.TopZ - top.ProjectElevation;
                }
                if (bl == null || top == null)
                {
                    NotMade(t, sd.Id, $"stairs {sd.Id}: level missing");
                    continue;
                }
                // Revit will not make a stairs whose top is not above its base, so a flight whose top
                // level is not above its base is put on the next level above, with the offset set so
                // it stops where it really does.
                if (top.ProjectElevation <= bl.ProjectElevation + 1e-6)
                {
                    // The absolute top height is kept. Example: base and top levels both at 0 with
                    // TopOffset 12, and the next level above at 10, give TopOffset 2.
                    double z = top.ProjectElevation + sd.TopOffset;
                    var above = levels.Values.Where(l => l.ProjectElevation > bl.ProjectElevation + 1e-6)
                                             .OrderBy(l => l.ProjectElevation).FirstOrDefault();
                    if (above == null) { NotMade(t, sd.Id, $"stairs {sd.Id}: no level above its base"); continue; }
                    sd.TopOffset = z - above.ProjectElevation;
                    top = above;
                }

                try
                {
                    ElementId id;
                    // Revit makes the stairs in an edit scope; the type, the offsets, the runs and the
                    // landings are set in a transaction inside it.
                    StairsEditScope sc;
                    using (sc = new StairsEditScope(doc, "CAM stairs"))
                    {
                    id = sc.Start(bl.Id, top.Id);
                    using (var tr = new Transaction(doc, "CAM stairs parts"))
                    {
                        tr.Start();
                        Preprocessor.Attach(tr);
                        var e = (Stairs)doc.GetElement(id);
                        // The type of the same name is used, or made from the style, and its limits are
                        // widened so the stairs fit; with no style at all the default type stays.
                        if (style != null)
                        {
                            var ty = types.FirstOrDefault(x => x.IsValidObject && x.Name == sd.Type);
                            // The new type is added to the list so later stairs with the same type
                            // name reuse it.
                            if (ty == null && sd.Type != null) { ty = (StairsType)style.Duplicate(sd.Type); types.Add(ty); }
                            if (ty != null)
                            {
                                // Adding 0.001 keeps the riser strictly under the type's maximum.
                                // A refused setter leaves the type's limit as it was.
                                try { ty.MaxRiserHeight = Math.Max(ty.MaxRiserHeight, sd.RiserHeight + 0.001); } catch { }
                                try { ty.MinTreadDepth = Math.Min(ty.MinTreadDepth, sd.TreadDepth); } catch { }
                                e.ChangeTypeId(ty.Id);
                            }
                        }
                        e.get_Parameter(BuiltInParameter.STAIRS_BASE_OFFSET)?.Set(sd.BaseOffset);
                        e.get_Parameter(BuiltInParameter.STAIRS_TOP_OFFSET)?.Set(sd.TopOffset);
                        try { e.DesiredRisersNumber = sd.Risers; } catch { }
                        foreach (var ru in sd.Runs)
                        {
                            // Only runs that are straight with a single path curve get here. If
                            // that curve was read as an arc, this cast throws and the whole stairs
                            // is not made.
                            var l = (Line)C(ru.Path[0]);
                            // The path as it was read is tried first, then laid at the run's height in
                            // the project, at its own base height and at zero, until Revit takes one.
                            StairsRun newRun = null; string why = null;
                            // Tried in this order: as read, at the absolute project height of the
                            // run base, at the run base alone, then at zero. The first path Revit
                            // accepts wins, and only the last refusal's message is kept.
                            foreach (var lift in new double?[] { null, bl.ProjectElevation + sd.BaseOffset + ru.Base, ru.Base, 0.0 })
                            {
                                var p0 = l.GetEndPoint(0); var p1 = l.GetEndPoint(1);
                                var path = !lift.HasValue ? l
                                    : Line.CreateBound(new XYZ(p0.X, p0.Y, lift.Value), new XYZ(p1.X, p1.Y, lift.Value));
                                try { newRun = StairsRun.CreateStraightRun(doc, id, path, (StairsRunJustification)ru.Justify); break; }
                                catch (Exception ex) { why = ex.Message; }
                            }
                            // One refused run aborts the whole stairs before either the
                            // transaction or the edit scope is committed. The outer catch then
                            // reports it.
                            if (newRun == null) throw new InvalidOperationException("run path refused: " + why);
                            try { newRun.ActualRunWidth = ru.Width; } catch { }
                            try { newRun.BaseElevation = ru.Base; } catch { }
                            try { newRun.TopElevation = ru.Top; } catch { }
                        }
                        foreach (var la in sd.Landings)
                        {
                            try
                            {
                                var loop = CurveLoop.Create(la.Loop.Select(c =>
                                {
                                    var cc = C(c);
                                    // The loop is laid flat at zero; the landing's own base sets its height.
                                    return cc.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, -cc.GetEndPoint(0).Z)));
                                }).ToList());
                                StairsLanding.CreateSketchedLanding(doc, id, loop, la.Base);
                            }
                            catch (Exception ex) { if (t.Why.Count < 20) t.Why.Add($"stairs {sd.Id}: a landing not made ({ex.Message})"); }
                        }
                        Preprocessor.Commit(tr);
                    }
                    sc.Commit(new Preprocessor());
                    }

                    // Made, and checked against the look of the shapes it stands in for.
                    var madeStairs = doc.GetElement(id) as Stairs;
                    // Revit can delete the stairs while resolving failures on commit, so the id is
                    // checked again.
                    if (madeStairs != null && madeStairs.IsValidObject)
                    { Rebuild.NewIds[sd.Id] = id; real.Add(sd.Id);
                      var gap = Off(madeStairs, sd.Id);
                      // 0.5 ft is about 15 cm. The report shows feet times 30.48, so a gap of 0.6
                      // prints as 18 cm.
                      if (gap <= 0.5) t.Made++; else Changed("Stairs", gap == double.MaxValue
                          ? $"stairs {sd.Id}: real stairs, not checked against the source's look"
                          : $"stairs {sd.Id} differs by {gap * 30.48:0} cm"); }
                    else NotMade(t, sd.Id, $"stairs {sd.Id}: not kept by Revit");
                }
                catch (Exception e)
                {
                    NotMade(t, sd.Id, $"stairs {sd.Id}: {e.Message}");
                    Log.Add($"diag stairs {sd.Id}: {e}");
                }
            }

            // Railings
            var rtypes = new FilteredElementCollector(doc).OfClass(typeof(RailingType)).Cast<RailingType>().ToList();
            // Taken before any types are duplicated below, so it holds only names the target
            // already had. A railing counts as an exact match only when its source type is one of
            // these.
            var targetTypeNames = new HashSet<string>(rtypes.Select(x => x.Name));

            // Within 0.01 ft of the height; below picks the highest such level and above the
            // lowest.
            Level Near(double z, bool below) =>
                (below ? levels.Values.Where(l => l.ProjectElevation <= z + 0.01).OrderByDescending(l => l.ProjectElevation)
                       : levels.Values.Where(l => l.ProjectElevation >= z - 0.01).OrderBy(l => l.ProjectElevation)).FirstOrDefault();

            var rtype0 = rtypes.FirstOrDefault();
            var made = new List<Tuple<RailingDto, Railing, bool>>();
            TransactionStatus status;
            using (var tr = new Transaction(doc, "CAM railings"))
            {
                tr.Start();
                Preprocessor.Attach(tr);
                foreach (var rd in m.Railings)
                {
                    var t = T("Railings (real)");
                    try
                    {
                        // A railing hosted by stairs that were not made real stays a shape with them.
                        if (rd.HostId > 0 && m.Stairs.Any(s => s.Id == rd.HostId) && !real.Contains(rd.HostId)) { t.Loss++; continue; }

                        // Its own level, else its stairs' base level, else the highest level at or
                        // below its path, else the lowest level there is.
                        if (!levels.TryGetValue(rd.LevelId, out var lv))
                        {
                            var host = m.Stairs.FirstOrDefault(s => s.Id == rd.HostId);
                            if (host == null || !levels.TryGetValue(host.BaseLevelId, out lv))
                            {
                                // The lowest Z over the whole path.
                                double z = rd.Path.Min(c => Math.Min(c.Start.Z, c.End.Z));
                                lv = levels.Values.Where(l => l.ProjectElevation <= z + 0.01)
                                           .OrderByDescending(l => l.ProjectElevation).FirstOrDefault()
                                     ?? levels.Values.OrderBy(l => l.ProjectElevation).FirstOrDefault();
                            }
                            // Its path lay at its own level's height, so the offset is raised by
                            // that height over the level used, and the railing stays where it was.
                            if (lv != null) rd.Offset += rd.Path.Min(c => Math.Min(c.Start.Z, c.End.Z)) - lv.ProjectElevation;
                        }
                        if (lv == null) { NotMade(t, rd.Id, $"railing {rd.Id}: no level"); continue; }
                        if (rtype0 == null) { NotMade(t, rd.Id, $"railing {rd.Id}: no railing type in the template"); continue; }
                        var rtype = rtypes.FirstOrDefault(x => x.Name == rd.Type);
                        // Every path point is flattened to the level's height and the source Z is
                        // dropped. Height comes back only through the base offset set below.
                        XYZ F(P p) => new XYZ(p.X, p.Y, lv.ProjectElevation);
                        if (rtype == null && rd.Type != null)
                        {
                            rtype = (RailingType)rtype0.Duplicate(rd.Type);
                            rtypes.Add(rtype);
                            // A new type takes the source's top rail height.
                            if (rd.TopRailHeight > 0) { try { rtype.TopRailHeight = rd.TopRailHeight; } catch { } }
                        }

                        var curves = new List<Curve>();
                        XYZ at = null;
                        foreach (var c in rd.Path)
                        {
                            var p0 = F(c.Start); var p1 = F(c.End);
                            // The ends are close together where two of the tool's runs meet, which
                            // would otherwise be two curves less than a millimetre apart, and Revit
                            // builds a piece of railing between them that goes the wrong way.
                            if (at != null && p0.DistanceTo(at) < 0.05) p0 = at;
                            // Segments shorter than 0.005 ft, about 1.5 mm, are dropped after the
                            // snap so Revit gets no zero-length curve.
                            if (p0.DistanceTo(p1) < 0.005) continue;
                            Curve cur;
                            try
                            {
                                cur = c.Mid == null ? (Curve)Line.CreateBound(p0, p1)
                                                    : Arc.Create(p0, p1, F(c.Mid));
                            }
                            catch { cur = Line.CreateBound(p0, p1); }
                            curves.Add(cur);
                            at = p1;
                        }
                        var railing = Railing.Create(doc, CurveLoop.Create(curves), (rtype ?? rtype0).Id, lv.Id);
                        if (rd.HostId > 0 && Rebuild.NewIds.TryGetValue(rd.HostId, out var hid))
                        {
                            // Hosted on the stairs made in place of its source's host.
                            try { railing.HostId = hid; } catch (Exception e) { if (t.Why.Count < 20) t.Why.Add($"railing {rd.Id}: host not set ({e.Message})"); }
                        }
                        var off = railing.get_Parameter(BuiltInParameter.SCHEDULE_BASE_LEVEL_OFFSET_PARAM);
                        if (off != null && !off.IsReadOnly) try { off.Set(rd.Offset); } catch { }
                        // Flip toggles, so it is called only when the state differs.
                        if (railing.Flipped != rd.Flipped) try { railing.Flip(); } catch { }
                        Rebuild.NewIds[rd.Id] = railing.Id;
                        made.Add(Tuple.Create(rd, railing, rd.Type != null && targetTypeNames.Contains(rd.Type)));
                    }
                    catch (Exception e) { NotMade(t, rd.Id, $"railing {rd.Id}: {e.Message}"); }
                }
                // Everything goes up together, so the balusters and the ends are made for every part of
                // the object and nothing is found lying loose on the page after it.
                try
                {
                    // Regenerating inside the try makes a railing Revit cannot finish throw here,
                    // before the commit, so the catch below can undo all of them.
                    doc.Regenerate();
                    status = Preprocessor.Commit(tr);
                }
                catch (Exception e)
                {
                    // One railing that Revit cannot finish undoes all of them, and they go back as the
                    // shapes they were, which is what the tool had anyway.
                    Log.Add("diag railings: " + e.Message + "; railings undone");
                    // Rolled back only while still started, since the commit may already have
                    // ended it.
                    try { if (tr.GetStatus() == TransactionStatus.Started) tr.RollBack(); } catch { }
                    status = TransactionStatus.RolledBack;
                }
            }

            var tally = T("Railings (real)");
            foreach (var x in made)
            {
                var rd = x.Item1;
                // After a rollback every railing built above is gone. Each one is dropped from
                // NewIds so later passes do not point at a deleted element.
                if (status != TransactionStatus.Committed || !x.Item2.IsValidObject)
                {
                    Rebuild.NewIds.Remove(rd.Id);
                    NotMade(tally, rd.Id, $"railing {rd.Id}: Revit did not keep it");
                }
                else
                {
                    real.Add(rd.Id);
                    var gap = Off(x.Item2, rd.Id);
                    // Made counts only a railing built with a type the target already had that
                    // also matches the shapes within 0.5 ft.
                    if (x.Item3 && gap <= 0.5) tally.Made++;
                    else Changed("Railings", !x.Item3
                        ? $"railing {rd.Id}: real, but made with this Revit's railing type, so its rails and balusters look different"
                        : gap == double.MaxValue
                        ? $"railing {rd.Id}: real, not checked against the source's look"
                        : $"railing {rd.Id} differs by {gap * 30.48:0} cm");
                }
            }
            return real;
        }
    }
}
