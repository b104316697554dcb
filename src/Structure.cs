/*
 * Reads straight beams and non-slanted structural columns out of a Revit document into MemberDto
 * records on a CamModel, then rebuilds them as real family instances in another document. Build
 * drives the rebuild: it loads every column and framing type, has MakeFamilies create and load
 * families for member family and type pairs that no loaded type covers, then places each member
 * inside one transaction, resolving its type through SymFor. Each placed member goes into
 * Rebuild.NewIds and then either into the returned set or into the shared LookOnly set, depending
 * on whether this run made its family. The bounding boxes captured by Read are compared afterwards
 * to report members whose place moved, so Read must fill the model before Build runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Cam.Downgrade
{
    /// <summary>
    /// State between calls lives only in LookOnly, which each Build call resets before refilling.
    /// </summary>
    public static class Structure
    {
        /// <summary>
        /// Copies a Revit point into the model's P record component by component with no unit
        /// change, so stored coordinates stay in Revit's internal feet.
        /// </summary>
        private static P Pt(XYZ p)
        {
            return new P(p.X, p.Y, p.Z);
        }

        /// <summary>
        /// Inverse of Pt, used when placing members so the points read earlier go back unchanged.
        /// </summary>
        private static XYZ X(P p)
        {
            return new XYZ(p.X, p.Y, p.Z);
        }

        /// <summary>
        /// Scans every family instance in doc once and appends one MemberDto per qualifying beam or
        /// column to m.Members. Anything that throws while being read is skipped without a record,
        /// so one bad element does not stop the scan.
        /// </summary>
        public static void Read(Document doc, CamModel m)
        {
            foreach (FamilyInstance fi in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)))
            {
                try
                {
                    // Nested instances are skipped so only the top-level member is recorded, and
                    // an instance without a type has no type to name the member by.
                    if (fi.SuperComponent != null || fi.Symbol == null)
                    {
                        continue;
                    }

                    // A missing category becomes 0, which matches neither member category value,
                    // so such instances fall through to the skip below.
                    long cat = fi.Category != null ? RevitCompat.Value(fi.Category.Id) : 0;
                    // This is the category value HasType pairs with beams; besides it, the
                    // instance must be placed as a structural beam along a curve, so instances of
                    // that category placed any other way are skipped.
                    bool beam = cat == -2001320 && fi.StructuralType == StructuralType.Beam &&
                                fi.Location is LocationCurve;
                    // Columns need the other category value and a point location; their structural
                    // type is not checked.
                    bool col = cat == -2001330 && fi.Location is LocationPoint;
                    if (!beam && !col)
                    {
                        continue;
                    }

                    // Id keeps the source element id; Build uses it as the key into Rebuild.NewIds
                    // and the result sets.
                    var d = new MemberDto
                    {
                        Id = RevitCompat.Value(fi.Id), Column = col,
                        Family = fi.Symbol.FamilyName, Type = fi.Symbol.Name
                    };
                    if (beam)
                    {
                        Curve c = ((LocationCurve)fi.Location).Curve;
                        if (!(c is Line))
                        {
                            continue; // curved beams cannot be drawn as lines
                        }

                        // Endpoints keep their stored order, so Build recreates the beam running
                        // in the same direction.
                        d.Line = new CurveDto { Start = Pt(c.GetEndPoint(0)), End = Pt(c.GetEndPoint(1)) };
                        Parameter p = fi.get_Parameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM);
                        // The beam's reference level wins, and the instance's own level is the
                        // fallback when the parameter is absent.
                        d.LevelId = p != null && p.AsElementId() != null
                            ? RevitCompat.Value(p.AsElementId())
                            : RevitCompat.Value(fi.LevelId);
                    }
                    else
                    {
                        var lp = (LocationPoint)fi.Location;
                        d.Point = Pt(lp.Point);
                        d.Rotation = lp.Rotation;
                        Parameter p = fi.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM);
                        d.LevelId = p != null && p.AsElementId() != null
                            ? RevitCompat.Value(p.AsElementId())
                            : RevitCompat.Value(fi.LevelId);
                        Parameter tl = fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM);
                        // -1 means no top level; Build's level lookup then finds nothing and
                        // leaves the top level as placed.
                        d.TopLevelId = tl != null && tl.AsElementId() != null ? RevitCompat.Value(tl.AsElementId()) : -1;
                        // Offsets default to 0 when the parameter is absent, and Build writes them
                        // back as given.
                        d.BaseOffset = fi.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM) != null
                            ? fi.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM).AsDouble()
                            : 0;
                        d.TopOffset = fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM) != null
                            ? fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM).AsDouble()
                            : 0;
                        d.Slanted = fi.get_Parameter(BuiltInParameter.SLANTED_COLUMN_TYPE_PARAM) != null &&
                                    fi.get_Parameter(BuiltInParameter.SLANTED_COLUMN_TYPE_PARAM).AsInteger() != 0;
                        // Slanted columns are dropped after their data is read, since Build places
                        // columns only from a single point.
                        if (d.Slanted)
                        {
                            continue;
                        }
                    }

                    foreach (Parameter ps in fi.Symbol.Parameters) // the size the person picked for this place
                    {
                        var def = ps.Definition as InternalDefinition;
                        // Only family-defined type parameters pass. Built-in, non-double, unset
                        // and non-length parameters are skipped, so Sizes holds just the
                        // user-defined length values of the type.
                        if (def == null || def.BuiltInParameter != BuiltInParameter.INVALID ||
                            ps.StorageType != StorageType.Double || !ps.HasValue ||
                            def.GetDataType() != SpecTypeId.Length)
                        {
                            continue;
                        }

                        // Each value is tagged with a d: prefix and written with the round-trip
                        // format under invariant culture, so SymFor can strip two characters and
                        // parse back the exact double; 0.5 is stored as d:0.5.
                        d.Sizes.Add(new FamParamDto
                        {
                            Name = def.Name, Spec = SpecTypeId.Length.TypeId,
                            Value = "d:" + ps.AsDouble().ToString("R", CultureInfo.InvariantCulture)
                        });
                    }

                    // The box is taken with no view, in model coordinates, and Build later
                    // compares the placed member's box against it. A null box leaves Min and Max
                    // null, and the member is then reported as unchecked.
                    BoundingBoxXYZ bb = fi.get_BoundingBox(null);
                    if (bb != null)
                    {
                        d.Min = Pt(bb.Min);
                        d.Max = Pt(bb.Max);
                    }

                    m.Members.Add(d);
                }
                catch
                {
                }
            }
        }

        /// <summary>All loaded column and beam sizes, whatever family they belong to</summary>
        private static List<FamilySymbol> Loaded(Document doc)
        {
            // Types are filtered by the two member category values used throughout, so columns and
            // beams share one list; HasType and SymFor narrow it again by kind.
            return new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .Where(fs => fs.Category != null &&
                    (RevitCompat.Value(fs.Category.Id) == -2001320 || RevitCompat.Value(fs.Category.Id) == -2001330))
                .ToList();
        }

        /// <summary>Make a family for every combination the model has and nothing loaded gives. Returns the
        /// families this call loaded; the caller decides whether each member keeps its look as a shape</summary>
        private static HashSet<string> MakeFamilies(Application app, Document doc, CamModel m,
            List<FamilySymbol> syms, string dir, Rebuild.Tally tally)
        {
            // Names of the families this call loads; Build uses them to tell members on new
            // families from the rest.
            var made = new HashSet<string>();
            // The template folder depends on the running version number; a missing template is
            // counted as a failure for its group rather than thrown.
            string tpl = @"C:\ProgramData\Autodesk\RVT " + app.VersionNumber + @"\Family Templates\English";
            // Families are written to a version-specific subfolder of dir, created if absent; a
            // file with the same name is overwritten on save.
            string outDir = Path.Combine(dir, "structure_" + app.VersionNumber);
            Directory.CreateDirectory(outDir);
            // Names of families already in doc, compared ignoring case, so a new family whose name
            // is taken gets a suffix below.
            var used = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                .Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
            // Only members with no usable loaded type are grouped, one family per kind and source
            // family name, so a column and a beam sharing a family name form separate groups.
            foreach (var grp in m.Members.Where(d => !HasType(syms, d)).GroupBy(d => new { d.Column, d.Family }))
            {
                string src = Path.Combine(tpl,
                    grp.Key.Column ? "Metric Structural Column.rft" : "Metric Structural Framing - Beams and Braces.rft");
                if (!File.Exists(src))
                {
                    tally.Fail("no template " + src);
                    continue;
                }

                Document fd = null;
                try
                {
                    fd = app.NewFamilyDocument(src);
                    FamilyManager fm = fd.FamilyManager;
                    using (var t = new Transaction(fd, "CAM structural family"))
                    {
                        t.Start();
                        // Every transaction in this class is passed to Preprocessor.Attach right
                        // after Start and ended through Preprocessor.Commit.
                        Preprocessor.Attach(t);
                        // one extrusion or sweep per type: drop whatever the template carries
                        foreach (ElementId x in new FilteredElementCollector(fd).WhereElementIsNotElementType()
                            .ToElements().Where(e => e is GenericForm || e is SymbolicCurve)
                            .Select(e => e.Id).ToList())
                        {
                            // A failed delete is ignored so one undeletable element does not abort
                            // the whole family.
                            try
                            {
                                fd.Delete(x);
                            }
                            catch
                            {
                            }
                        }

                        // The template's existing type is renamed to the first type name instead
                        // of being left as an extra type, and every later name gets a new type;
                        // for types A and B, the current type becomes A and B is added.
                        bool first = true;
                        foreach (var ty in grp.GroupBy(d => d.Type))
                        {
                            if (first && fm.CurrentType != null)
                            {
                                fm.RenameCurrentType(ty.Key);
                            }
                            else
                            {
                                fm.NewType(ty.Key);
                            }

                            first = false;
                            // Size parameters come from the first member of each type only; other
                            // members of that type contribute nothing.
                            Params.AddToFamily(fd, ty.First().Sizes);
                        }

                        Preprocessor.Commit(t);
                    }

                    // The source family name is passed through Rebuild.Safe, and if the result
                    // matches a loaded family, ' (converted)' is appended, so Beam becomes Beam
                    // (converted).
                    string nm = Rebuild.Safe(grp.Key.Family);
                    if (used.Contains(nm))
                    {
                        nm += " (converted)";
                    }

                    string path = Path.Combine(outDir, nm + ".rfa");
                    // The family is purged and saved compact before closing; fd is then nulled so
                    // the finally block does not close it a second time.
                    Rebuild.Purge(fd);
                    fd.SaveAs(path, new SaveAsOptions { OverwriteExistingFile = true, Compact = true, MaximumBackups = 1 });
                    fd.Close(false);
                    fd = null;
                    using (var t = new Transaction(doc, "CAM load structural family"))
                    {
                        t.Start();
                        Preprocessor.Attach(t);
                        Family fam;
                        // On a successful load, every member of the group takes the loaded
                        // family's name, so SymFor later finds the new types by family and type
                        // name.
                        if (doc.LoadFamily(path, out fam) && fam != null)
                        {
                            foreach (MemberDto d in grp)
                            {
                                d.Family = fam.Name;
                            }

                            made.Add(fam.Name);
                            tally.Made++;
                        }
                        else
                        {
                            tally.Fail("could not load " + nm);
                        }

                        Preprocessor.Commit(t);
                    }
                }
                catch (Exception ex)
                {
                    // A failure is tallied and logged for its group only, and the loop carries on;
                    // the finally block closes a still-open family document without saving.
                    tally.Fail(grp.Key.Family + ": " + ex.Message);
                    Log.Add("structural family " + grp.Key.Family + ": " + ex);
                }
                finally
                {
                    if (fd != null)
                    {
                        try
                        {
                            fd.Close(false);
                        }
                        catch
                        {
                        }
                    }
                }
            }

            return made;
        }

        /// <summary>The members placed with a family this tool made, so their look is kept as a shape beside them</summary>
        internal static readonly HashSet<long> LookOnly = new HashSet<long>();

        /// <summary>A size is already loaded when its family and type are both there</summary>
        private static bool HasType(List<FamilySymbol> syms, MemberDto d)
        {
            // Category value for the member's kind, the same values Loaded filters on.
            long cat = d.Column ? -2001330 : -2001320;
            List<FamilySymbol> pool = syms.Where(x => RevitCompat.Value(x.Category.Id) == cat).ToList();
            // An exact family and type name match counts as loaded.
            if (pool.Any(x => x.FamilyName == d.Family && x.Name == d.Type))
            {
                return true;
            }

            // right family, wrong size: what is loaded will do
            var names = d.Sizes.Select(z => z.Name).ToList();
            // Otherwise any type of that kind, in any family, with a parameter for each of the
            // member's size names also counts, while a member with no sizes counts only on an
            // exact match. SymFor picks its basis with the same test, so members MakeFamilies
            // skips here still find a type there.
            return names.Count > 0 && pool.Any(x => names.All(n => x.LookupParameter(n) != null));
        }

        /// <summary>A size is loaded when the family has it - or when the size can be found on another family and
        /// put onto this one. A slight difference in size is not worth building a new family, so a loaded type
        /// with the same size parameters is duplicated and given the size that is wanted</summary>
        private static FamilySymbol SymFor(Document doc, List<FamilySymbol> syms, MemberDto d,
            Rebuild.Tally tally, Dictionary<string, FamilySymbol> byKey)
        {
            // Cache key by kind, family and type, such as B|Frame|300x600. A null result is cached
            // too, so each key is resolved once per Build.
            string key = (d.Column ? "C|" : "B|") + d.Family + "|" + d.Type;
            FamilySymbol fs;
            if (byKey.TryGetValue(key, out fs))
            {
                return fs;
            }

            long cat = d.Column ? -2001330 : -2001320;
            var pool = syms.Where(x => RevitCompat.Value(x.Category.Id) == cat).ToList();
            // An exact family and type match is used as is.
            fs = pool.FirstOrDefault(x => x.FamilyName == d.Family && x.Name == d.Type);
            if (fs == null)
            {
                var names = d.Sizes.Select(z => z.Name).ToList();
                // The basis prefers a type of the member's own family that carries every size
                // name, then any family of that kind; with no size names there is no basis and the
                // result stays null.
                FamilySymbol basis = names.Count > 0
                    ? pool.FirstOrDefault(x => x.FamilyName == d.Family &&
                        names.All(n => x.LookupParameter(n) != null)) ??
                      pool.FirstOrDefault(x => names.All(n => x.LookupParameter(n) != null))
                    : null;
                if (basis != null)
                {
                    string nm = d.Type;
                    // Picks a type name not yet used in the basis family: if W exists, W (2) is
                    // tried, then W (3), and so on.
                    for (int i = 2; pool.Any(x => x.FamilyName == basis.FamilyName && x.Name == nm); i++)
                    {
                        nm = string.Format("{0} ({1})", d.Type, i);
                    }

                    // Duplicate creates a new type in the document, so SymFor runs inside Build's
                    // open transaction.
                    fs = (FamilySymbol)basis.Duplicate(nm);
                    foreach (FamParamDto ps in d.Sizes)
                    {
                        Parameter p = fs.LookupParameter(ps.Name);
                        if (p != null && !p.IsReadOnly)
                        {
                            try
                            {
                                // Substring(2) drops the d: prefix Read wrote; a value that fails
                                // to parse or set is skipped and the duplicate keeps the basis
                                // value.
                                p.Set(double.Parse(ps.Value.Substring(2), CultureInfo.InvariantCulture));
                            }
                            catch
                            {
                            }
                        }
                    }

                    // Adding the duplicate to syms makes it visible to later lookups that share
                    // this list.
                    syms.Add(fs);
                    // Cross-family reuse is recorded, capped at 20 entries; Build gives each
                    // member a fresh tally and keeps only the first reason as its note.
                    if (basis.FamilyName != d.Family && tally.Why.Count < 20)
                    {
                        tally.Why.Add("'" + d.Family + "' made from '" + basis.FamilyName + "' (same size parameters)");
                    }
                }
            }

            byKey[key] = fs;
            return fs;
        }

        /// <summary>
        /// Returns ids of members placed from a type this run did not make; members on families
        /// made here go to LookOnly instead, and any other member ends with no instance. levels
        /// maps source level ids to levels in doc, and T is called with a report row name to reach
        /// that row's tally.
        /// </summary>
        internal static HashSet<long> Build(Application app, Document doc, CamModel m,
            Dictionary<long, Level> levels, Func<string, Rebuild.Tally> T, string dir)
        {
            // LookOnly is reset first so it carries no ids from an earlier call, even when there
            // are no members.
            LookOnly.Clear();
            var kept = new HashSet<long>();
            if (m.Members.Count == 0)
            {
                return kept;
            }

            List<FamilySymbol> syms = Loaded(doc);
            HashSet<string> made = new HashSet<string>();
            // A failure in MakeFamilies is tallied, and placement carries on with whatever types
            // are loaded.
            try
            {
                made = MakeFamilies(app, doc, m, syms, dir, T("Structural families made (look kept as shape)"));
            }
            catch (Exception ex)
            {
                T("Structural families made (look kept as shape)").Fail(ex.Message);
            }

            // The list is reloaded only when families were added, so the new types are in the list
            // SymFor searches.
            if (made.Count > 0)
            {
                syms = Loaded(doc);
            }

            var byKey = new Dictionary<string, FamilySymbol>();
            // Report row names for each kind come from Rebuild.ShapeRow and label the tallies at
            // the end.
            string colRow = Rebuild.ShapeRow(doc, "OST_StructuralColumns");
            string beamRow = Rebuild.ShapeRow(doc, "OST_StructuralFraming");
            var done = new List<Tuple<string, MemberDto, bool>>(); // row, member, look kept
            var wrong = new Dictionary<long, string>(); // member handle, why the place differs
            // First note per member from SymFor, reported under a Notes row after commit.
            var notes = new Dictionary<long, string>();
            // All placement happens in one transaction, so a failed commit undoes every member at
            // once, which the code after Commit handles.
            using (var t = new Transaction(doc, "CAM structure"))
            {
                t.Start();
                Preprocessor.Attach(t);
                foreach (MemberDto d in m.Members)
                {
                    string row = d.Column ? colRow : beamRow;
                    var tally = new Rebuild.Tally();
                    FamilyInstance fi = null;
                    try
                    {
                        FamilySymbol fs = SymFor(doc, syms, d, tally, byKey);
                        if (fs == null)
                        {
                            Log.Add(string.Format("diag {0} {1}: no type ({2}); kept as a shape",
                                d.Column ? "column" : "beam", d.Id, tally.Why.FirstOrDefault()));
                            continue;
                        }

                        // An inactive type is activated and the document regenerated before it is
                        // placed.
                        if (!fs.IsActive)
                        {
                            fs.Activate();
                            doc.Regenerate();
                        }

                        Level lv;
                        // With no matching source level, the level with the elevation closest to
                        // the column's point or the beam's start is used; with levels at 0 and 10
                        // ft and a start at Z 9.5, the 10 ft level is chosen.
                        if (!levels.TryGetValue(d.LevelId, out lv))
                        {
                            lv = levels.Values.OrderBy(l => Math.Abs(l.ProjectElevation -
                                (d.Column ? d.Point.Z : d.Line.Start.Z))).FirstOrDefault();
                        }

                        if (d.Column)
                        {
                            // The column sits at its level's elevation and takes its height from
                            // the top level and the offsets set below, not from the source point's
                            // Z.
                            fi = doc.Create.NewFamilyInstance(new XYZ(d.Point.X, d.Point.Y, lv.ProjectElevation),
                                fs, lv, StructuralType.Column);
                            Level top;
                            if (levels.TryGetValue(d.TopLevelId, out top))
                            {
                                Parameter tl = fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM);
                                if (tl != null)
                                {
                                    tl.Set(top.Id);
                                }
                            }

                            Parameter bo = fi.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM);
                            if (bo != null)
                            {
                                bo.Set(d.BaseOffset);
                            }

                            Parameter to = fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM);
                            if (to != null)
                            {
                                to.Set(d.TopOffset);
                            }

                            // Rotation is about a vertical axis through the point, and a near-zero
                            // angle is skipped.
                            if (Math.Abs(d.Rotation) > 1e-9)
                            {
                                ElementTransformUtils.RotateElement(doc, fi.Id,
                                    Line.CreateBound(X(d.Point), X(d.Point) + XYZ.BasisZ), d.Rotation);
                            }
                        }
                        else
                        {
                            fi = doc.Create.NewFamilyInstance(Line.CreateBound(X(d.Line.Start), X(d.Line.End)),
                                fs, lv, StructuralType.Beam);
                        }

                        // The mapping is recorded before classification so the catch below can
                        // undo it if a later step throws.
                        Rebuild.NewIds[d.Id] = fi.Id;
                        // Members on families this run made go to LookOnly instead of kept; their
                        // family has no solids of its own, as the Changed note below says.
                        bool look = made.Contains(fs.FamilyName);
                        if (!look)
                        {
                            kept.Add(d.Id);
                        }
                        else
                        {
                            LookOnly.Add(d.Id); // its own look and its place; a shape beside it would stack on it
                        }

                        done.Add(Tuple.Create(row, d, look));
                        if (tally.Why.Count > 0)
                        {
                            notes[d.Id] = tally.Why[0];
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure logs the member, deletes a partly built instance and removes
                        // its id mapping, so the member ends with no instance.
                        Log.Add(string.Format("diag {0} {1}: {2}; kept as a shape", d.Column ? "column" : "beam", d.Id, ex.Message));
                        if (fi != null && fi.IsValidObject)
                        {
                            try
                            {
                                doc.Delete(fi.Id);
                            }
                            catch
                            {
                            }
                        }

                        Rebuild.NewIds.Remove(d.Id);
                    }
                }

                // Regenerating gives placed instances current bounding boxes before the place
                // check.
                doc.Regenerate();
                foreach (MemberDto d in m.Members)
                {
                    // Only kept members are checked; LookOnly members and failures are skipped.
                    if (!kept.Contains(d.Id) || !Rebuild.NewIds.TryGetValue(d.Id, out ElementId nid))
                    {
                        continue;
                    }

                    Element el = doc.GetElement(nid);
                    BoundingBoxXYZ bb = el != null ? el.get_BoundingBox(null) : null;
                    // Without both boxes the place cannot be compared, and the member is reported
                    // as unchecked rather than passing.
                    if (bb == null || d.Min == null || d.Max == null)
                    {
                        wrong[d.Id] = string.Format("{0} {1} '{2}': its place could not be checked",
                            d.Column ? "column" : "beam", d.Id, d.Family);
                        continue;
                    }

                    // shift is the largest move of any box corner coordinate, in feet.
                    double shift = new[] { bb.Min.X - d.Min.X, bb.Min.Y - d.Min.Y, bb.Min.Z - d.Min.Z,
                        bb.Max.X - d.Max.X, bb.Max.Y - d.Max.Y, bb.Max.Z - d.Max.Z }.Select(Math.Abs).Max();
                    // The tolerance is 0.1 ft, about 3 cm. Example: shift = 0.25 is reported as
                    // "differs by 8 cm".
                    if (shift > 0.1)
                    {
                        wrong[d.Id] = string.Format("{0} {1} '{2}' differs by {3:0} cm",
                            d.Column ? "column" : "beam", d.Id, d.Family, shift * 30.48);
                    }
                }

                // If the transaction does not commit, every mapping made here is removed and both
                // sets are emptied, so callers see no member as placed.
                TransactionStatus st = Preprocessor.Commit(t);
                if (st != TransactionStatus.Committed)
                {
                    Log.Add("diag structure: " + st + "; members kept as shapes");
                    foreach (Tuple<string, MemberDto, bool> rw in done)
                    {
                        Rebuild.NewIds.Remove(rw.Item2.Id);
                    }

                    kept.Clear();
                    LookOnly.Clear();
                    return kept;
                }

                // Iterates over a copy because entries are removed from done inside the loop; an
                // instance Revit deleted during commit loses its mapping and its set membership.
                foreach (Tuple<string, MemberDto, bool> rw in done.ToList())
                {
                    if (Rebuild.NewIds.TryGetValue(rw.Item2.Id, out ElementId nid))
                    {
                        Element rel = doc.GetElement(nid);
                        if (rel != null && rel.IsValidObject)
                        {
                            continue;
                        }
                    }

                    Rebuild.NewIds.Remove(rw.Item2.Id);
                    kept.Remove(rw.Item2.Id);
                    LookOnly.Remove(rw.Item2.Id);
                    done.Remove(rw);
                    Log.Add(string.Format("diag {0} {1}: removed by Revit while committing; kept as a shape",
                        rw.Item2.Column ? "column" : "beam", rw.Item2.Id));
                }

                // Each surviving member adds to one report row: Changed with a single explanation
                // for look-only members, Real with a loss entry when its place moved or could not
                // be checked, and Real as made otherwise.
                foreach (Tuple<string, MemberDto, bool> rw in done)
                {
                    string s;
                    if (rw.Item3)
                    {
                        Rebuild.Tally changed = T("Changed: " + rw.Item1);
                        changed.Made++;
                        if (changed.Why.Count == 0)
                        {
                            changed.Why.Add(rw.Item1 + ": real members, but their family has no solids of its own, so their look is a shape beside them");
                        }
                    }
                    else if (wrong.TryGetValue(rw.Item2.Id, out s))
                    {
                        T("Real: " + rw.Item1).Lossy(s);
                    }
                    else
                    {
                        T("Real: " + rw.Item1).Made++;
                    }

                    // Notes are deduplicated per row and capped at 20.
                    if (notes.TryGetValue(rw.Item2.Id, out s))
                    {
                        Rebuild.Tally n = T("Notes: " + rw.Item1);
                        if (n.Why.Count < 20 && !n.Why.Contains(s))
                        {
                            n.Why.Add(s);
                        }
                    }
                }
            }

            // LookOnly stays filled after the call returns, beside the returned set.
            return kept;
        }
    }
}
