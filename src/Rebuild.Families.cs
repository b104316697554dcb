/*
 * Turns the definitions of a CAM model into Revit content, either as loadable families or as
 * DirectShape elements. BuildFamilies groups definitions by category and family name and builds
 * one family document per group, with one type per definition. It saves, purges and loads each
 * family into the project and returns a map from definition key to loaded symbol. Place then puts
 * those symbols on levels, and MakeShape builds DirectShapes, sharing one DirectShapeType per
 * definition and category. Static state links the steps: famPlace feeds the default keys and use
 * counts, NewIds records source id to new element, and defTypes/defLibKey cache shape types across
 * calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;

namespace Cam.Downgrade
{
    public static partial class Rebuild
    {
        private static Dictionary<string, FamilySymbol> BuildFamilies(
            Application app,
            Document doc, CamModel m,
            Dictionary<string, ElementId> mats, Tally tally, string dir,
            // Optional escape hatch: a caller that already knows which definitions it will
            // need hands in the key list and the use counts, so BuildFamilies does not build
            // families that no one asks for.
            List<string> keys0 = null,
            // Optional: pick the template by the family's category. Without it everything is a
            // Generic Model, which loses the category-specific parameters and behaviour that a
            // placed family is supposed to carry.
            Func<BuiltInCategory, string> rftFor = null,
            // How many placements use each definition; a caller that already knows hands
            // them in.
            Dictionary<string, int> uses0 = null)
        {
            var symbols = new Dictionary<string, FamilySymbol>();
            // The template folder is built from the running application's version number, so each
            // Revit version reads its own installed templates.
            var tplDir = @"C:\ProgramData\Autodesk\RVT " + app.VersionNumber + @"\Family Templates\English";
            var generic = Path.Combine(tplDir, "Metric Generic Model.rft");
            // Every group falls back to the Generic Model template, and nested look families are
            // always made from it, so without it nothing can be built and an empty map is
            // returned.
            if (!File.Exists(generic))
            {
                tally.Fail("no Generic Model family template");
                return symbols;
            }
            // Saved families go in a per-version folder under dir; nested look files are cached in
            // the same folder and reused by later runs.
            var fdir = Path.Combine(dir, "families_" + app.VersionNumber);
            Directory.CreateDirectory(fdir);

            // Without keys0, every distinct definition referenced by a placement in famPlace is
            // built, so famPlace must be filled before this call.
            var keys = keys0 ?? famPlace.Values.Select(x => x.Def).Distinct().ToList();

            // Only `keys` ever reaches a family document, but every sibling check used to scan
            // the whole project. Walk the existing family names once.
            var doneNames = new HashSet<string>(
                new FilteredElementCollector(doc).OfClass(typeof(Family))
                    .Cast<Family>().Select(f => f.Name), StringComparer.OrdinalIgnoreCase);

            // Group by category first and family name second, so every group becomes one family
            // with one type per definition in it.
            var groups = keys.GroupBy(k => m.Defs[k].Category + "|" + (m.Defs[k].Family ?? "Family")).ToList();
            // Use counts decide which looks survive the cap; e.g. three placements of definition A
            // give uses[A] = 3.
            var uses = uses0;
            if (uses == null)
            {
                uses = new Dictionary<string, int>();
                foreach (var p in famPlace.Values)
                {
                    int c; uses.TryGetValue(p.Def, out c); uses[p.Def] = c + 1;
                }
            }
            int gi = 0;
            foreach (var gr in groups)
            {
                Log.Tick(gi++, groups.Count);
                // Most used definitions come first, so the cap below drops the least used ones and
                // ks[0] is the group's most common look.
                var ks = gr.OrderByDescending(k => { int u; return uses.TryGetValue(k, out u) ? u : 0; }).ToList();

                // A family takes at most MaxTypes looks here. Cap the over-long ones, keep the
                // most used and say so.
                if (ks.Count > MaxTypes)
                {
                    // For example, with 25 looks and a cap of 20, the message reports 5 of 25 and
                    // only the first 20 keys are built.
                    var eg0 = m.Defs[ks[0]];
                    CappedLooks.Add(Tuple.Create(ShapeRow(doc, eg0.Category),
                        string.Format("'{0}': {1} of its {2} looks are over the {3} a family takes here, so they are kept as shapes", eg0.Family, ks.Count - MaxTypes, ks.Count, MaxTypes)));
                    ks = ks.Take(MaxTypes).ToList();
                }
                var eg = m.Defs[ks[0]];
                Document fdoc = null;
                try
                {
                    // An unknown category name makes Enum.Parse throw, which the catch at the end
                    // of the loop turns into one failure for the whole group.
                    var cat = (BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), eg.Category);
                    var r = rftFor == null ? null : Path.Combine(tplDir, rftFor(cat));
                    // The category template is used only when rftFor gives a name and that file
                    // exists; otherwise the Generic Model template is used.
                    fdoc = app.NewFamilyDocument(r != null && File.Exists(r) ? r : generic);
                    var fm = fdoc.FamilyManager;

                    // When a family holds more than one look, each gets a hidden yes/no graphics
                    // parameter, so it shows only in its own type.
                    var lookParams = new Dictionary<string, FamilyParameter>();
                    var typeName = new Dictionary<string, string>();
                    using (var t = new Transaction(fdoc, "CAM family"))
                    {
                        t.Start(); Preprocessor.Attach(t);
                        // If the category cannot be assigned, the family keeps the template's
                        // category and the build goes on.
                        try { fdoc.OwnerFamily.FamilyCategory = Category.GetCategory(fdoc, cat); } catch { }
                        int lookNo = 0;
                        foreach (var k in ks)
                        {
                            var q = m.Defs[k];
                            // A look parameter is made only when the family has several looks; a
                            // single look is always visible and needs none.
                            FamilyParameter bp = ks.Count > 1
                                ? fm.AddParameter("CAM look " + (++lookNo), GroupTypeId.Graphics,
                                    SpecTypeId.Boolean.YesNo, false) : null;

                            if (bp != null) lookParams[k] = bp;
                            // Looks that OpeningFamilies.AddLook builds directly are counted as
                            // solids and need no further work here.
                            if (OpeningFamilies.AddLook(fdoc, q, mats, bp)) { OpeningFamilies.SolidLooks++; continue; }
                            OpeningFamilies.NestedLooks++;
                            // With one look, the shape goes straight into the family as a
                            // DirectShape, with its material copied into the family document by
                            // name.
                            if (bp == null)
                            {
                                var rmapN = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
                                if (q.Material != null && mats.ContainsKey(q.Material))
                                { try { rmapN[q.Material] = Material.Create(fdoc, q.Material); } catch { } }
                                DirectShape.CreateElement(fdoc, new ElementId(BuiltInCategory.OST_GenericModel)).SetShape(Build(q, rmapN));
                                continue;
                            }

                            // With several looks, each is saved as its own small family file keyed
                            // by ShortKey, so it can be nested and its visibility switched per
                            // type.
                            var lookPath = Path.Combine(fdir, "look_" + ShortKey(k) + ".rfa");
                            // An existing file is reused as is, so a look built by an earlier run
                            // is not rebuilt.
                            if (!File.Exists(lookPath))
                            {
                                var lf = app.NewFamilyDocument(generic);
                                try
                                {
                                    using (var lt = new Transaction(lf, "CAM look"))
                                    {
                                        lt.Start(); Preprocessor.Attach(lt);
                                        var rmapL = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
                                        if (q.Material != null && mats.ContainsKey(q.Material))
                                        { try { rmapL[q.Material] = Material.Create(lf, q.Material); } catch { } }
                                        DirectShape.CreateElement(lf, new ElementId(BuiltInCategory.OST_GenericModel)).SetShape(Build(q, rmapL));
                                        Preprocessor.Commit(lt);
                                    }
                                    Purge(lf);
                                    // The look document is closed in the finally block even when
                                    // building or saving fails, so no family document is left
                                    // open.
                                    lf.SaveAs(lookPath, new SaveAsOptions { OverwriteExistingFile = true, Compact = true, MaximumBackups = 1 });
                                }
                                finally { lf.Close(false); }
                            }
                            Family lfam;
                            // A look family that does not load stops the whole group through the
                            // outer catch.
                            if (!fdoc.LoadFamily(lookPath, out lfam) || lfam == null)
                                throw new InvalidOperationException("look family not loaded");
                            var lSym = (FamilySymbol)fdoc.GetElement(lfam.GetFamilySymbolIds().First());
                            if (!lSym.IsActive) lSym.Activate();
                            // One nested instance is placed at the family origin, and its
                            // visibility is tied to this look's yes/no parameter.
                            var visParam = fdoc.FamilyCreate.NewFamilyInstance(XYZ.Zero, lSym, StructuralType.NonStructural)
                                .get_Parameter(BuiltInParameter.IS_VISIBLE_PARAM);
                            if (visParam != null) fm.AssociateElementParameterToFamilyParameter(visParam, bp);
                        }

                        // Type names must be different within one family, or the save fails for
                        // every type in it and the whole family goes.
                        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        // Types are made here, after all look parameters exist, so every type can
                        // set each of them.
                        for (int i = 0; i < ks.Count; i++)
                        {
                            var bn = string.IsNullOrWhiteSpace(m.Defs[ks[i]].Name) ? "Type" : m.Defs[ks[i]].Name;
                            var nm = bn; int n = 2;
                            while (!used.Add(nm)) nm = bn + " (" + n++ + ")";
                            typeName[ks[i]] = nm;
                            // The template's current type is renamed for the first definition
                            // instead of adding another, so no leftover default type remains.
                            if (i == 0 && fm.CurrentType != null) fm.RenameCurrentType(nm);
                            else fm.NewType(nm);
                            Params.AddToFamily(fdoc, m.Defs[ks[i]].FamParams);
                            // Progress runs over groups × 100; gi has already moved past this
                            // group, so with 3 groups, group index 1 and the second of 4 types, it
                            // reports 150 of 300.
                            Log.Tick((gi - 1) * 100 + (i + 1) * 100 / ks.Count, groups.Count * 100);
                            // This turns on the look of the type just made or renamed and turns
                            // off all the others.
                            foreach (var kv in lookParams) fm.Set(kv.Value, kv.Key == ks[i] ? 1 : 0);
                        }
                        Preprocessor.Commit(t);
                    }

                    // Two definitions can share a family name. Settle the saved-family name against
                    // what exists and against itself, so a second one gets its own family instead
                    // of fighting this save.
                    var fam0 = Safe(eg.Family ?? "Family"); var fam = fam0; int fn = 2;
                    // Each chosen name is added to doneNames, so later groups in this call also
                    // avoid it; e.g. "Chair" already in the project becomes "Chair (converted)",
                    // then "Chair (converted 2)".
                    if (doneNames.Contains(fam)) fam = fam0 + " (converted)";
                    while (!doneNames.Add(fam)) fam = fam0 + " (converted " + fn++ + ")";
                    var path = Path.Combine(fdir, fam + ".rfa");
                    // Unused families and types are purged before saving, which keeps the file
                    // small.
                    Purge(fdoc);
                    fdoc.SaveAs(path, new SaveAsOptions { OverwriteExistingFile = true, Compact = true, MaximumBackups = 1 });
                    // fdoc is set to null after closing so the finally block does not close it a
                    // second time.
                    fdoc.Close(false); fdoc = null;

                    using (var t = new Transaction(doc, "CAM load family"))
                    {
                        t.Start(); Preprocessor.Attach(t);
                        Family f;
                        if (doc.LoadFamily(path, out f) && f != null)
                        {
                            var loaded = f.GetFamilySymbolIds().Select(id => (FamilySymbol)doc.GetElement(id)).ToList();
                            foreach (var key in ks)
                            {
                                // Types are matched by the name given above; a single-type family
                                // falls back to its only loaded symbol when the name does not
                                // match.
                                var s = loaded.FirstOrDefault(x => x.Name == typeName[key])
                                        ?? (ks.Count == 1 ? loaded.FirstOrDefault() : null);
                                if (s != null)
                                {
                                    symbols[key] = s; tally.Made++;
                                }
                                else tally.Fail("type missing: " + typeName[key]);
                            }
                        }
                        else tally.Fail("could not load " + fam);
                        Preprocessor.Commit(t);
                    }
                }
                catch (Exception ex) { tally.Fail(eg.Category + " " + eg.Family + ": " + ex.Message); Log.Add("family " + eg.Family + ": " + ex); }
                finally { if (fdoc != null) { try { fdoc.Close(false); } catch { } } }
            }
            // The summary reports the OpeningFamilies counters as they stand after all groups.
            LooksSummary = string.Format("{0} as solids, {1} as shapes/nested", OpeningFamilies.SolidLooks, OpeningFamilies.NestedLooks);
            return symbols;
        }

        /// <summary>
        /// Delete unused families and unused family types. Only a deletion order ever
        /// resolves the dependencies between them, so keep going until a round frees
        /// nothing, bounded in case of no progress.
        /// </summary>
        internal static int Purge(Document d)
        {
            // Each pass asks again for unused elements, because deleting one family can leave its
            // types or other families unused.
            int removed = 0;
            for (int pass = 0; pass < 4; pass++)
            {
                ICollection<ElementId> ids;
                // A failing query ends purging quietly and returns the count so far.
                try { ids = UnusedFamiliesAndTypes(d); }
                catch { break; }
                if (ids == null || ids.Count == 0) break;
                var n = 0;
                using (var t = new Transaction(d, "CAM purge"))
                {
                    t.Start(); Preprocessor.Attach(t);
                    foreach (var id in ids)
                    {
                        // An element may already be gone after an earlier deletion in the same
                        // pass, so it is checked before Delete; single failures are skipped.
                        try { if (d.GetElement(id) != null) { d.Delete(id); n++; } }
                        catch { }
                    }
                    Preprocessor.Commit(t);
                }
                removed += n;
                // A pass that deletes nothing would only repeat itself, so it stops; at most four
                // passes run in any case.
                if (n == 0) break;
            }
            return removed;
        }

        /// <summary>
        /// The unused families and types in a document, without deleting.
        /// </summary>
        private static ICollection<ElementId> UnusedFamiliesAndTypes(Document d)
        {
            var pa = PerformanceAdviser.GetPerformanceAdviser();
            // The performance adviser rule is found by its fixed GUID; if no rule has that id,
            // nothing is reported as unused.
            var rule = pa.GetAllRuleIds().FirstOrDefault(r => r.Guid == PurgeRule);
            if (rule == null) return new List<ElementId>();
            var msgs = pa.ExecuteRules(d, new List<PerformanceAdviserRuleId> { rule });
            if (msgs == null || msgs.Count == 0) return new List<ElementId>();
            // Only the first message from the rule supplies the failing elements.
            return msgs[0].GetFailingElements();
        }

        internal static string Safe(string s)
            => new string(s.Select(ch => Enumerable.Contains(Path.GetInvalidFileNameChars(), ch) || ch == '[' || ch == ']' ? '_' : ch).ToArray()).Trim();

        // Placed on the highest level at or below the origin, or on the first level when
        // the origin is below all of them.
        private static bool Place(Document doc, ShapeDto s, FamilySymbol sym, double angle, List<Level> levels, Tally tally)
        {
            try
            {
                var origin = PlaceOrigin(s);
                // The small tolerance keeps an origin that lies exactly on a level's elevation on
                // that level despite rounding.
                var level = levels.LastOrDefault(l => l.ProjectElevation <= origin.Z + 1e-6) ?? levels.First();
                if (!sym.IsActive) sym.Activate();
                var fi = doc.Create.NewFamilyInstance(origin, sym, level, StructuralType.NonStructural);

                // These parameters hold an offset above the level the instance is hosted on.
                double off = origin.Z - level.ProjectElevation;
                // Families that have no elevation parameter are tried for the free host offset
                // instead; if neither exists, the instance keeps the level's height.
                var po = fi.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM)
                      ?? fi.get_Parameter(BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM);
                if (po != null) po.Set(off);

                // Rotation runs about a vertical axis through the insertion point and is skipped
                // for angles that are effectively zero.
                if (Math.Abs(angle) > 1e-9)
                {
                    var axis = Line.CreateBound(origin, origin + XYZ.BasisZ);
                    ElementTransformUtils.RotateElement(doc, fi.Id, axis, angle);
                }

                // The source id is mapped to the new instance so later steps can find it.
                NewIds[s.Id] = fi.Id;
                tally.Made++;
                return true;
            }
            catch (Exception e) { tally.Fail(s.Category + ": " + e.Message); return false; }
        }

        internal static IList<GeometryObject> Build(ShapeDto s, Dictionary<string, ElementId> mats)
        {
            // Faces get the mapped material only when the shape names one present in mats;
            // otherwise they carry no material.
            var mid = s.Material != null && mats.TryGetValue(s.Material, out var mm) ? mm : ElementId.InvalidElementId;
            // The Abort fallback means the builder gives no result rather than a mesh when the
            // faces cannot form a solid.
            var b = new TessellatedShapeBuilder { Target = TessellatedShapeBuilderTarget.Solid, Fallback = TessellatedShapeBuilderFallback.Abort };
            b.OpenConnectedFaceSet(false);
            // A frustum cap is a polyline, so it can repeat a point or round to one. A degenerate
            // triangle aborts the whole shape on Revit.
            for (int i = 0; i + 2 < s.T.Count; i += 3)
            {
                var a = Vertex(s.T[i], s); var c = Vertex(s.T[i + 1], s); var d = Vertex(s.T[i + 2], s);
                // The cross product's length is twice the triangle's area, so this drops triangles
                // whose area is about zero.
                if ((c - a).CrossProduct(d - a).GetLength() < 1e-9) continue;   // coincident, zero-size or nearly flat
                b.AddFace(new TessellatedFace(new List<XYZ> { a, c, d }, mid));
            }
            b.CloseConnectedFaceSet();
            b.Build();
            return b.GetBuildResult().GetGeometricalObjects();
        }

        private static ElementId Cat(Document doc, string category)
        {
            BuiltInCategory bic;
            // Unknown category names, and categories that DirectShape does not accept, both fall
            // back to Generic Model.
            var cat = Enum.TryParse(category, out bic) ? new ElementId(bic) : new ElementId(BuiltInCategory.OST_GenericModel);
            return DirectShape.IsValidCategoryId(cat, doc) ? cat : new ElementId(BuiltInCategory.OST_GenericModel);
        }

        private static void MakeShape(Document doc, ShapeDto s, CamModel m,
            Dictionary<string, ElementId> mats, Tally tally)
        {
            try
            {
                var cat = Cat(doc, s.Category);
                DirectShape inst;
                if (s.Def != null && m.Defs.TryGetValue(s.Def, out var d))
                {
                    // The cache key joins definition and category, so one definition used in two
                    // categories gets two shape types.
                    var typeKey = s.Def + "|" + cat.Value;
                    // A cached type that was deleted from the document is rebuilt instead of being
                    // reused.
                    if (!defTypes.TryGetValue(typeKey, out var typeId) || doc.GetElement(typeId) == null)
                    {
                        var ds = DirectShapeType.Create(doc, string.IsNullOrEmpty(d.Name) ? "CAM shape" : d.Name, cat);
                        ds.SetShape(Build(d, mats));
                        // A library key can still point at a type that is gone; move on to a
                        // free one.
                        var lib = DirectShapeLibrary.GetDirectShapeLibrary(doc);
                        var key = typeKey; int n = 2;
                        // Only keys whose type is gone are skipped; e.g. "D|123" with a missing
                        // type moves on to "D|123#2".
                        while (lib.ContainsType(key) && doc.GetElement(lib.FindDefinitionType(key)) == null)
                        {
                            key = typeKey + "#" + n; n++;
                        }
                        // An existing key whose type is still present is kept as it is rather than
                        // being overwritten.
                        if (!lib.ContainsType(key)) lib.AddDefinitionType(key, ds.Id);
                        defLibKey[typeKey] = key;
                        defTypes[typeKey] = typeId = ds.Id;
                    }
                    // Types cached without a library key fall back to the plain type key.
                    if (!defLibKey.TryGetValue(typeKey, out var libKey)) libKey = typeKey;
                    // Tf holds twelve numbers: origin, then the X, Y and Z basis vectors, three
                    // each.
                    var tf = s.Tf;
                    var trsf = Transform.Identity;
                    trsf.Origin = new XYZ(tf[0], tf[1], tf[2]);
                    trsf.BasisX = new XYZ(tf[3], tf[4], tf[5]);
                    trsf.BasisY = new XYZ(tf[6], tf[7], tf[8]);
                    trsf.BasisZ = new XYZ(tf[9], tf[10], tf[11]);
                    // Each placement of a definition shares the type's geometry and carries only
                    // its own transform.
                    inst = DirectShape.CreateElementInstance(doc, typeId, cat, libKey, trsf);
                    inst.SetTypeId(typeId);
                }
                else
                {
                    // A shape with no definition, or one not found in m.Defs, gets its own
                    // geometry built from its triangles.
                    inst = DirectShape.CreateElement(doc, cat);
                    inst.SetShape(Build(s, mats));
                }
                NewIds[s.Id] = inst.Id;
                // The application ids tag the element with the source shape id, so the element can
                // later be traced back to it.
                inst.ApplicationId = "ConvertAnyModel";
                inst.ApplicationDataId = s.Id.ToString();
                // Setting the name may fail, which is ignored so the element still counts as made.
                try { inst.Name = s.Name; } catch { }
                tally.Made++;
            }
            catch (Exception ex) { tally.Fail(s.Category + ": " + ex.Message); }
        }

        /// <summary>
        /// Source element id to new element id, filled by Place and MakeShape.
        /// </summary>
        internal static readonly Dictionary<long, ElementId> NewIds
            = new Dictionary<long, ElementId>();

        private static string LooksSummary = "";
        private static Tally MullionTally = new Tally();
        private static readonly HashSet<long> mullionWalls = new HashSet<long>();
        private static readonly HashSet<long> realMullionIds = new HashSet<long>();
        private static readonly HashSet<long> realPanelIds = new HashSet<long>();
        private static readonly HashSet<long> realSweepIds = new HashSet<long>();
        /// <summary>
        /// Captures the number that follows a leading element kind, e.g. "wall 123 ..." gives
        /// "123"; a negative number is accepted too.
        /// </summary>
        private static readonly Regex WhyElem = new Regex(
            @"^(?:slanted wall|curtain wall|wall sweep|reveal|wall|floor|ceiling|roof|toposolid|topography|stairs|railing|doors?|windows?|column|beam)\s+(-?\d+)\b", RegexOptions.IgnoreCase);
        /// <summary>
        /// Captures the kind, a middle token and the quoted text, e.g. "room 5 'Kitchen' " gives
        /// "room", "5" and "Kitchen".
        /// </summary>
        private static readonly Regex WhyRoom = new Regex(@"^(room|area) (.+?) '(.*?)' ");

        // The categories that become families, gathered from the enum by name so the list
        // holds up across versions.
        private static readonly HashSet<BuiltInCategory> FamilyCats = new HashSet<BuiltInCategory>(
            new[]{"OST_Furniture","OST_FurnitureSystems","OST_Casework","OST_PlumbingFixtures",
                "OST_LightingFixtures","OST_SpecialityEquipment","OST_Planting","OST_Entourage",
                "OST_GenericModel","OST_Parking","OST_MechanicalEquipment","OST_ElectricalFixtures",
                "OST_ElectricalEquipment","OST_Columns","OST_Site","OST_DuctTerminal","OST_FoodServiceEquipment",
                "OST_StructConnections","OST_Signage","OST_MedicalEquipment","OST_AudioVisualDevices",
                "OST_FireAlarmDevices","OST_DataDevices","OST_CommunicationDevices","OST_SecurityDevices",
                "OST_NurseCallDevices","OST_TelephoneDevices","OST_LightingDevices","OST_Sprinklers",
                "OST_PlumbingEquipment","OST_FireProtection","OST_Hardscape","OST_VerticalCirculation",
                "OST_Roads","OST_TemporaryStructure"}.Select(n => { BuiltInCategory bc; return Enum.TryParse(n, out bc) ? bc : BuiltInCategory.INVALID; }).Where(c => c != BuiltInCategory.INVALID));
        /// <summary>
        /// Placements keyed by source id; when no keys or counts are passed in, BuildFamilies takes
        /// its definition keys and use counts from these.
        /// </summary>
        private static readonly Dictionary<long, FamilyPlacement> famPlace = new Dictionary<long, FamilyPlacement>();
        /// <summary>
        /// Pairs of a ShapeRow entry and a message for each family whose looks were capped.
        /// </summary>
        internal static readonly List<Tuple<string, string>> CappedLooks = new List<Tuple<string, string>>();
        private static readonly Guid PurgeRule = new Guid("e8c63650-70b7-435a-9010-ec97660c1bda");
        /// <summary>
        /// DirectShapeType ids cached by definition and category, reused across MakeShape calls.
        /// </summary>
        private static readonly Dictionary<string, ElementId> defTypes = new Dictionary<string, ElementId>();
        /// <summary>
        /// The library key actually registered for each cached type, which can carry a "#n" suffix.
        /// </summary>
        private static readonly Dictionary<string, string> defLibKey = new Dictionary<string, string>();

        internal static bool SamePlanPoint(XYZ a, P b)
            => Math.Abs(a.X - b.X) < 0.01 && Math.Abs(a.Y - b.Y) < 0.01;

        internal static bool AreaDiffers(RoomDto rd, Room rm)
            => rm.Area <= 0d || Math.Abs(rm.Area - rd.Area) > Math.Max(0.02 * rd.Area, 1d);

        internal static bool IsLockedFamily(FamilySymbol s)
            => s.Family != null && !s.Family.IsEditable;

        internal static bool HasTypeParameter(FamilySymbol s)
            => s.get_Parameter((BuiltInParameter)(-1010304)) != null;

        private static void SetPositive(Element el, BuiltInParameter bp, double v)
        {
            var p = el.get_Parameter(bp);
            // Only a parameter that exists and is writable is set, and only with a value above
            // zero; a failing set is ignored.
            if (p != null && !p.IsReadOnly && v > 0d)
            {
                try { p.Set(v); } catch { }
            }
        }
    }
}
