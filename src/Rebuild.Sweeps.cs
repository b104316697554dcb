/*
 * Rebuilds wall sweeps and reveals from a CamModel in a Revit document, and holds two helpers: one
 * that maps curtain wall panels to families and one that measures geometry boxes. Sweeps first
 * needs the profile family template. For each sweep it finds the host walls and a base sweep or
 * reveal type. It gets a profile family from MakeProfile, which draws the profile in a new family
 * document, saves it as an .rfa file and loads it. It then duplicates a type for the sweep and
 * creates the sweep, rolling the work back when the result's box strays from the source's. Caches
 * of base types, profiles, family names and made types last for one Sweeps call, and every outcome
 * is counted in the tally returned by T.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Cam.Downgrade
{
    public static partial class Rebuild
    {
        /// <summary>
        /// Returns the first symbol of the loaded family, or null when loading yields no family or
        /// any step throws; a thrown error is logged with the family and type names. The chosen
        /// file name is added to usedNames, so later calls in the same run never reuse it.
        /// </summary>
        internal static FamilySymbol MakeProfile(Application app, Document doc, string tpl, string famDir, string family, string type, List<List<CurveDto>> loops, HashSet<string> usedNames)
        {
            FamilySymbol result = null;
            string diag = family + "|" + type;
            Document document = app.NewFamilyDocument(tpl);
            try
            {
                // When the template has no non-template plan view, no curves are drawn, but the
                // family is still saved and loaded.
                var draft = new FilteredElementCollector(document).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().FirstOrDefault(v => !v.IsTemplate);
                using (var transaction = new Transaction(document, "CAM profile"))
                {
                    transaction.Start();
                    Preprocessor.Attach(transaction);
                    // All loops are flattened into one stream of curves, so every curve of every
                    // loop is drawn and the grouping into loops is not kept; C turns each CurveDto
                    // into a Revit curve.
                    foreach (Curve curve in from c in loops.SelectMany(x => x) select C(c))
                    {
                        if (draft != null)
                        {
                            document.FamilyCreate.NewDetailCurve(draft, curve);
                        }
                    }
                    var familyManager = document.FamilyManager;
                    // Rename and NewType failures are swallowed, so the family then keeps the
                    // template's own type name.
                    if (familyManager.CurrentType != null && !string.IsNullOrWhiteSpace(type))
                    {
                        try { familyManager.RenameCurrentType(type); } catch { }
                    }
                    else if (familyManager.CurrentType == null && !string.IsNullOrWhiteSpace(type))
                    {
                        try { familyManager.NewType(type); } catch { }
                    }
                    Preprocessor.Commit(transaction);
                }
                // Example: with family "Cornice" already used, the name becomes "Cornice
                // (converted)"; if that is also taken, n counts from 2, giving "Cornice (converted
                // 2)", then 3, until Add succeeds and records the name.
                string rootName = Safe(string.IsNullOrWhiteSpace(family) ? "Profile" : family);
                string name = rootName;
                if (usedNames.Contains(name))
                {
                    name = rootName + " (converted)";
                }
                for (int n = 2; !usedNames.Add(name); n++)
                {
                    name = rootName + " (converted " + n + ")";
                }
                string path = Path.Combine(famDir, name + ".rfa");
                // OverwriteExistingFile lets a file of the same name already in famDir be replaced
                // instead of making SaveAs throw.
                document.SaveAs(path, new SaveAsOptions { OverwriteExistingFile = true, Compact = true, MaximumBackups = 1 });
                document.Close(false);
                // Clearing the reference stops the finally block from closing the document a
                // second time.
                document = null;
                using (var transaction = new Transaction(doc, "CAM load profile"))
                {
                    transaction.Start();
                    Preprocessor.Attach(transaction);
                    // When LoadFamily returns false or no family, result stays null and the caller
                    // treats the profile as failed.
                    if (doc.LoadFamily(path, out var loaded) && loaded != null)
                    {
                        result = doc.GetElement(loaded.GetFamilySymbolIds().First()) as FamilySymbol;
                    }
                    Preprocessor.Commit(transaction);
                }
            }
            catch (Exception ex)
            {
                Log.Add("diag profile " + diag + ": " + ex.Message);
            }
            finally
            {
                // Only reached with an open document when an exception was thrown before the
                // family was saved and closed.
                if (document != null)
                {
                    try { document.Close(false); } catch { }
                }
            }
            return result;
        }
        private static void Sweeps(
            Application app,
            Document doc,
            CamModel m,
            Dictionary<long, Wall> walls,
            Dictionary<string, ElementId> mats,
            Func<string, Tally> T,
            string dir)
        {
            // The template path is built from the running Revit's version number; when the file is
            // absent, no sweep is attempted and only a log line is written.
            var tplName = Path.Combine(string.Format("C:\\ProgramData\\Autodesk\\RVT {0}\\Family Templates\\English", app.VersionNumber), "Metric Profile.rft");
            if (!File.Exists(tplName))
            {
                Log.Add("wall sweeps: no profile family template (their looks are kept as shapes)");
                return;
            }
            // Profile families are written to a folder per Revit version under dir;
            // CreateDirectory does nothing when the folder exists.
            var famDir = Path.Combine(dir, "families_" + app.VersionNumber);
            Directory.CreateDirectory(famDir);
            // bases caches one base type per kind (true for reveals); profs maps "family|type" to
            // a made profile or null; used starts with every family name in doc, compared
            // case-insensitively; made maps a type key to the duplicated type's id.
            var bases = new Dictionary<bool, ElementType>();
            var shapeIds = new HashSet<long>(m.Shapes.Select(x => x.Id));
            var profs = new Dictionary<string, FamilySymbol>();
            var used = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
            var made = new Dictionary<string, ElementId>();
            int done = 0;
            // A sweep that is not made keeps its look as a shape when it has one, and is not
            // carried otherwise. Reason lists stop at 20 entries.
            void Fail(string why, SweepDto d, string row)
            {
                if (shapeIds.Contains(d.Id)) { var t = T("Shape reasons: " + row); if (t.Why.Count < 20) t.Why.Add(why + ", kept as a shape"); }
                else { var t = T("Not carried: " + row); t.Made++; if (t.Why.Count < 20) t.Why.Add(why + ", not carried (it has no look of its own to keep)"); }
            }
            // The template's first wall sweep or reveal type, looked up once per kind.
            ElementType SweepBasis(Document doc, bool reveal)
            {
                if (!bases.TryGetValue(reveal, out var basis))
                    bases[reveal] = basis = new FilteredElementCollector(doc).OfCategory(reveal ? BuiltInCategory.OST_Reveals : BuiltInCategory.OST_Cornices)
                        .WhereElementIsElementType().Cast<ElementType>().FirstOrDefault();
                return basis;
            }
            // One profile family per source profile family and type, made once; a profile that
            // failed is remembered as null.
            FamilySymbol Profile(Application app, Document doc, SweepDto d, CamModel m, Dictionary<long, Wall> walls, Dictionary<string, FamilySymbol> profiles, HashSet<string> used, string famDir)
            {
                var key = d.ProfileFamily + "|" + d.ProfileType;
                if (!profiles.TryGetValue(key, out var prof))
                    profiles[key] = prof = MakeProfile(app, doc, tplName, famDir, d.ProfileFamily, d.ProfileType, d.Profile, used);
                return prof;
            }
            Tally Add(string row) => T(row);
            foreach (var d in m.Sweeps)
            {
                Log.Tick(done++, m.Sweeps.Count);
                var row = ShapeRow(doc, d.Reveal ? "OST_Reveals" : "OST_Cornices");
                var kind = d.Reveal ? "reveal" : "wall sweep";
                try
                {
                    // Hosts keep the order of d.Hosts, and a single missing wall fails the whole
                    // sweep, because every listed wall is needed to place it.
                    var hosts = d.Hosts.Select(id => walls.TryGetValue(id, out var r) ? r : null).ToList();
                    if (hosts.Any(h => h == null))
                    {
                        Fail(kind + " " + d.Id + ": its wall was not rebuilt", d, row);
                        continue;
                    }
                    var basis = SweepBasis(doc, d.Reveal);
                    if (basis == null)
                    {
                        Fail(kind + " " + d.Id + ": no wall " + kind + " type in this Revit's template", d, row);
                        continue;
                    }
                    var prof = Profile(app, doc, d, m, walls, profs, used, famDir);
                    if (prof == null)
                    {
                        Fail(kind + " " + d.Id + ": its profile was not made", d, row);
                        continue;
                    }
                    // Example key: a reveal of type "R1" using profile id 12345 and material
                    // "Brick" gives "R|R1|12345|Brick"; sweeps sharing all four reuse one type.
                    var key = (d.Reveal ? "R|" : "S|") + d.Type + "|" + prof.Id.Value + "|" + d.Material;
                    // A cached type is made again when its id no longer resolves to an element in
                    // doc.
                    if (!made.TryGetValue(key, out var typ) || doc.GetElement(typ) == null)
                    {
                        using (var transaction = new Transaction(doc, "CAM wall sweep type"))
                        {
                            transaction.Start();
                            Preprocessor.Attach(transaction);
                            var name = string.IsNullOrWhiteSpace(d.Type) ? (d.Reveal ? "Reveal" : "Sweep") : d.Type;
                            // Names are checked only against types in the base type's category;
                            // example: "Sweep" taken gives "Sweep (2)", then "Sweep (3)".
                            var taken = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(ElementType)).Cast<ElementType>().Where(x => x.Category?.Id == basis.Category.Id).Select(x => x.Name));
                            var name2 = name;
                            for (int n = 2; taken.Contains(name2); n++)
                            {
                                name2 = string.Format("{0} ({1})", name, n);
                            }
                            var elementType = basis.Duplicate(name2);
                            // Points the new type at the made profile through every writable
                            // ElementId parameter whose built-in name contains PROFILE, or whose
                            // current value is a family symbol in the category with the listed id;
                            // a failing Set is ignored.
                            foreach (Parameter param in elementType.Parameters)
                            {
                                var bip = (param.Definition as InternalDefinition)?.BuiltInParameter ?? BuiltInParameter.INVALID;
                                if (param.IsReadOnly || param.StorageType != StorageType.ElementId)
                                {
                                    continue;
                                }
                                if (!bip.ToString().Contains("PROFILE") && !(doc.GetElement(param.AsElementId()) is FamilySymbol familySymbol && familySymbol.Category != null && familySymbol.Category.Id.Value == -2003000L))
                                {
                                    continue;
                                }
                                try { param.Set(prof.Id); } catch { }
                            }
                            if (d.Material != null && mats.TryGetValue(d.Material, out var mat))
                            {
                                // The material is written only when the built-in parameter with
                                // the listed id exists on the type.
                                elementType.get_Parameter((BuiltInParameter)(-1002107))?.Set(mat);
                            }
                            // On a failed commit, continue leaves the using block, which disposes
                            // the transaction; made is not updated, so the next sweep with this
                            // key tries again.
                            if (Preprocessor.Commit(transaction) != TransactionStatus.Committed)
                            {
                                Fail(kind + " " + d.Id + ": its type was not made", d, row);
                                continue;
                            }
                            made[key] = typ = elementType.Id;
                        }
                    }
                    var newIds = new List<ElementId>();
                    string fail = null;
                    double spill = 0.0;
                    TransactionStatus kept;
                    using (var transaction = new Transaction(doc, "CAM wall sweep"))
                    {
                        transaction.Start();
                        Preprocessor.Attach(transaction);
                        // MeasuredFrom and Side are cast straight from their stored integers into
                        // the Revit enums.
                        var info = new WallSweepInfo(d.Reveal ? WallSweepType.Reveal : WallSweepType.Sweep, d.Vertical)
                        {
                            Distance = d.Distance,
                            WallOffset = d.WallOffset,
                            DefaultSetback = d.DefaultSetback,
                            IsProfileFlipped = d.Flipped,
                            CutsWall = d.CutsWall,
                            IsCutByInserts = d.CutByInserts,
                            ProfileId = prof.Id,
                            DistanceMeasuredFrom = (DistanceMeasuredFrom)d.MeasuredFrom,
                            WallSide = (WallSide)d.Side
                        };
                        if (d.Material != null && mats.TryGetValue(d.Material, out var matId))
                        {
                            info.MaterialId = matId;
                        }
                        // Distinct gives a wall listed twice only one sweep.
                        foreach (Wall host in hosts.Distinct())
                        {
                            newIds.Add(WallSweep.Create(host, typ, info).Id);
                        }
                        // Regenerating here makes the bounding boxes read below reflect the new
                        // sweeps.
                        doc.Regenerate();
                        // A single sweep that came out at another height than its source is moved by its
                        // offset, and moved back if that did not bring it closer.
                        if (newIds.Count == 1 && d.Min != null && d.Max != null)
                        {
                            try
                            {
                                var box = doc.GetElement(newIds[0])?.get_BoundingBox(null);
                                var drop = box == null ? 0.0 : d.Min.Z - box.Min.Z;
                                // The move is tried only when the bottom is off by more than 0.05
                                // ft while the height matches the source within Tolerance, so only
                                // a shifted but otherwise right shape is moved. Example: source
                                // bottom at 10.0 ft, made bottom at 9.5 ft, so drop is 0.5 and the
                                // parameter is raised by 0.5.
                                if (box != null && Math.Abs(drop) > 0.05 && Math.Abs(box.Max.Z - box.Min.Z - (d.Max.Z - d.Min.Z)) < Tolerance)
                                {
                                    var p = doc.GetElement(newIds[0]).get_Parameter((BuiltInParameter)(-1012802));
                                    if (p != null && !p.IsReadOnly)
                                    {
                                        var z = p.AsDouble();
                                        p.Set(z + drop);
                                        doc.Regenerate();
                                        var b2 = doc.GetElement(newIds[0])?.get_BoundingBox(null);
                                        // Put back at z if the move left no box or a larger gap
                                        // than before.
                                        if (b2 == null || Math.Abs(d.Min.Z - b2.Min.Z) > Math.Abs(drop))
                                        {
                                            p.Set(z);
                                            doc.Regenerate();
                                        }
                                    }
                                }
                            }
                            catch { }
                        }
                        // Of several sweeps, those that do not lie within the source's box are removed.
                        if (newIds.Count > 1 && d.Min != null && d.Max != null)
                        {
                            foreach (var x in newIds.ToList())
                            {
                                var box = doc.GetElement(x)?.get_BoundingBox(null);
                                if (box == null)
                                {
                                    continue;
                                }
                                // A sweep counts as near when its box overlaps the source box
                                // grown by 0.5 ft in X and Y and lies inside that grown box in Z.
                                // The count check keeps at least one sweep even when none is near,
                                // and failed deletes are ignored.
                                var near = box.Max.Z > d.Min.Z - 0.5 && box.Min.Z < d.Max.Z + 0.5 && box.Max.X > d.Min.X - 0.5 && box.Min.X < d.Max.X + 0.5 && box.Max.Y > d.Min.Y - 0.5 && box.Min.Y < d.Max.Y + 0.5 && box.Min.Z > d.Min.Z - 0.5 && box.Max.Z < d.Max.Z + 0.5;
                                if (!near && newIds.Count > 1)
                                {
                                    try { doc.Delete(x); newIds.Remove(x); } catch { }
                                }
                            }
                            doc.Regenerate();
                        }
                        // MaxValue left in minX means no sweep had a box.
                        var minX = double.MaxValue; var minY = double.MaxValue; var minZ = double.MaxValue; var maxX = double.MinValue; var maxY = double.MinValue; var maxZ = double.MinValue;
                        // The boxes of all kept sweeps are joined into one box for the checks
                        // below.
                        foreach (var x in newIds)
                        {
                            var box = doc.GetElement(x)?.get_BoundingBox(null);
                            if (box == null)
                            {
                                continue;
                            }
                            minX = Math.Min(minX, box.Min.X); minY = Math.Min(minY, box.Min.Y); minZ = Math.Min(minZ, box.Min.Z);
                            maxX = Math.Max(maxX, box.Max.X); maxY = Math.Max(maxY, box.Max.Y); maxZ = Math.Max(maxZ, box.Max.Z);
                        }
                        if (minX == double.MaxValue)
                        {
                            fail = "made without a shape";
                        }
                        else if (d.Min == null || d.Max == null)
                        {
                            fail = "no source box to check it against";
                        }
                        else
                        {
                            // Checked against the source's box: in height, across the wall and along it.
                            var overH = Math.Max(Math.Abs(minZ - d.Min.Z), Math.Abs(maxZ - d.Max.Z));
                            // X, from the unshown part of this class, is applied to both corners
                            // of the source box, and the result is treated as the source's middle
                            // point in plan.
                            var mid = (X(d.Min) + X(d.Max)) / 2;
                            var madeMid = new XYZ((minX + maxX) / 2, (minY + maxY) / 2, (minZ + maxZ) / 2);
                            var crv = (hosts[0].Location as LocationCurve)?.Curve;
                            // The wall direction is the tangent of the first host's location curve
                            // at the point nearest the source middle, taken at the curve's start
                            // height. A non-curve location falls back to the X axis, and a failed
                            // projection falls back to parameter 0.
                            var wallDir = crv == null ? XYZ.BasisX : crv.ComputeDerivatives(crv.Project(new XYZ(mid.X, mid.Y, crv.GetEndPoint(0).Z))?.Parameter ?? 0, false).BasisX;
                            XYZ a = new XYZ(wallDir.X, wallDir.Y, 0);
                            a = a.GetLength() < 1e-9 ? XYZ.BasisX : a.Normalize();
                            var across = new XYZ(-a.Y, a.X, 0);
                            var rel = new XYZ(madeMid.X - mid.X, madeMid.Y - mid.Y, 0);
                            // off measures how far the made middle sits from the source middle
                            // across the wall, and alongWall measures it along the wall; along is
                            // the largest plan difference between matching box corners.
                            var off = Math.Abs(rel.DotProduct(across));
                            var alongWall = Math.Abs(rel.DotProduct(a));
                            var along = Math.Max(Math.Abs(minX - d.Min.X), Math.Max(Math.Abs(minY - d.Min.Y), Math.Max(Math.Abs(maxX - d.Max.X), Math.Abs(maxY - d.Max.Y))));
                            // Sweeps on one wall must sit within 0.15 ft across it; sweeps
                            // spanning several walls get 0.3 ft.
                            var tolerance = hosts.Distinct().Count() == 1 ? 0.15 : 0.3;
                            if (overH > 0.5 || off > tolerance || alongWall > 2 || along > 2)
                            {
                                // Values are in feet and shown in centimetres at 30.48 per foot;
                                // example: overH of 0.6 ft shows as 18 cm.
                                fail = string.Format("{0:0} cm off in height, {1:0} cm across the wall, {2:0} cm along it", overH * 30.48, off * 30.48, Math.Max(alongWall, along) * 30.48);
                            }
                            // spill is the worst of the four measures even when the check passes,
                            // and is compared with Tolerance after commit to decide between a
                            // clean count and a lossy note.
                            spill = Math.Max(overH, Math.Max(off, Math.Max(alongWall, along)));
                        }
                        if (fail != null)
                        {
                            // Rolling back discards the created sweeps together with any move or
                            // deletion made above.
                            transaction.RollBack();
                            kept = TransactionStatus.RolledBack;
                        }
                        else
                        {
                            kept = Preprocessor.Commit(transaction);
                        }
                    }
                    if (fail != null)
                    {
                        Fail(string.Format("{0} {1}: {2}", kind, d.Id, fail), d, row);
                        continue;
                    }
                    else if (kept != TransactionStatus.Committed)
                    {
                        Fail(string.Format("{0} {1}: Revit did not keep it", kind, d.Id), d, row);
                        continue;
                    }
                    // After a successful commit, an id that no longer resolves means the sweep was
                    // removed; the rest are deleted in their own transaction, and the source is
                    // reported as not kept.
                    if (newIds.Any(x => doc.GetElement(x) == null))
                    {
                        using (var t = new Transaction(doc, "CAM wall sweep removed"))
                        {
                            t.Start();
                            Preprocessor.Attach(t);
                            foreach (var x in newIds)
                            {
                                if (doc.GetElement(x) != null)
                                {
                                    try
                                    {
                                        doc.Delete(x);
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            Preprocessor.Commit(t);
                        }
                        Fail(string.Format("{0} {1}: Revit did not keep it", kind, d.Id), d, row);
                        continue;
                    }
                    // Only the first created sweep is recorded against the source id, even when
                    // several walls each got one.
                    realSweepIds.Add(d.Id);
                    NewIds[d.Id] = newIds[0];
                    if (spill > Tolerance)
                    {
                        Add(row).Lossy(string.Format("{0} {1} differs by {2:0} cm", kind, d.Id, spill * 30.48));
                    }
                    else
                    {
                        Add(row).Made++;
                    }
                }
                catch (Exception ex)
                {
                    // Only the first line of the exception message is kept, and the loop goes on
                    // with the next sweep.
                    Fail(string.Format("{0} {1}: {2}", kind, d.Id, ex.Message.Split('\n')[0].Trim()), d, row);
                }
            }
        }
        /// <summary>
        /// The panel family type for each curtain wall panel that has a look of its own, by panel id.
        /// </summary>
        private static Dictionary<long, FamilySymbol> BuildPanelLooks(Application app, Document doc, CamModel m, Dictionary<string, ElementId> mats, Tally tally, string dir)
        {
            // Only shapes whose Def is present in m.Defs can give a panel a look.
            var byId = new Dictionary<long, FamilySymbol>();
            var shapes = new Dictionary<long, ShapeDto>();
            foreach (ShapeDto shape in m.Shapes)
            {
                if (shape.Def != null && m.Defs.ContainsKey(shape.Def))
                {
                    shapes[shape.Id] = shape;
                }
            }
            // Panels qualify when their kind is "other", their id is nonzero and a usable shape
            // has that id; each id is taken once.
            var idsUsed = m.CurtainWalls.SelectMany(c => c.Panels).Where(p => p.Kind == "other" && p.Id != 0L && shapes.ContainsKey(p.Id)).Select(p => p.Id).Distinct().ToList();
            if (idsUsed.Count == 0)
            {
                return byId;
            }
            var defsUsed = idsUsed.Select(id => shapes[id].Def).Distinct().ToList();
            // countOf gives, per definition, how many panels use it, and is handed on to
            // BuildFamilies with defsUsed.
            var countOf = idsUsed.GroupBy(id => shapes[id].Def).ToDictionary(g => g.Key, g => g.Count());
            // The template is chosen by category: windows and doors get their curtain wall
            // templates, and every other category gets the panel template.
            var fams = BuildFamilies(app, doc, m, mats, tally, dir, defsUsed, bic => bic == BuiltInCategory.OST_Windows ? "Metric Window - Curtain Wall.rft" : bic == BuiltInCategory.OST_Doors ? "Metric Door - Curtain Wall.rft" : "Metric Curtain Wall Panel.rft", countOf);
            foreach (long pid in idsUsed)
            {
                // A panel whose definition produced no family gets no entry, so callers must
                // expect missing ids.
                if (fams.TryGetValue(shapes[pid].Def, out var sym))
                {
                    byId[pid] = sym;
                }
            }
            return byId;
        }
        /// <summary>
        /// Returns the box, in the coordinates given by tf, around tessellated solid edges, mesh
        /// vertices and nested instances, or null when ge is null or holds none of these.
        /// </summary>
        internal static BoundingBoxXYZ SolidBox(GeometryElement ge, Transform tf)
        {
            if (ge == null)
            {
                return null;
            }
            BoundingBoxXYZ box = null;
            void Add(XYZ q)
            {
                q = tf.OfPoint(q);
                if (box == null)
                {
                    box = new BoundingBoxXYZ { Min = q, Max = q };
                    return;
                }
                box.Min = new XYZ(Math.Min(box.Min.X, q.X), Math.Min(box.Min.Y, q.Y), Math.Min(box.Min.Z, q.Z));
                box.Max = new XYZ(Math.Max(box.Max.X, q.X), Math.Max(box.Max.Y, q.Y), Math.Max(box.Max.Z, q.Z));
            }
            void Merge(BoundingBoxXYZ g)
            {
                if (g == null)
                {
                    return;
                }
                foreach (XYZ p in new[] { g.Min, g.Max })
                {
                    // A nested box is already in outer coordinates, so tf is set to identity while
                    // its corners are added and then restored.
                    var t = tf;
                    tf = Transform.Identity;
                    Add(p);
                    tf = t;
                }
            }
            foreach (GeometryObject obj in ge)
            {
                // Solids without faces are skipped, since they add no visible extent.
                if (obj is Solid s && s.Faces.Size > 0)
                {
                    foreach (Edge edge in s.Edges)
                    {
                        foreach (XYZ p in edge.Tessellate())
                        {
                            Add(p);
                        }
                    }
                }
                else if (obj is Mesh m)
                {
                    foreach (XYZ p in m.Vertices)
                    {
                        Add(p);
                    }
                }
                else if (obj is GeometryInstance g)
                {
                    // The nested transform is tf times the instance transform; only the two
                    // corners of the nested result are merged, which is enough because they bound
                    // every point inside it.
                    Merge(SolidBox(g.GetSymbolGeometry(), tf.Multiply(g.Transform)));
                }
            }
            return box;
        }
    }
}
