/*
 * Plans the pieces of a model rebuild in Revit: it picks a template by language and units, adds
 * missing tag families from the English template, sets compound layers on host types, and finds or
 * duplicates door and window types. It also plans where family shapes go, names a shape's
 * category, and estimates seconds per step for the progress log. PlanFamilyPlacements fills the
 * shared famPlace dictionary and may add entries to m.Defs and CappedLooks. PlaceOrigin reads
 * whatever planning last stored there. FreeLookCandidates repeats the free-look test of the
 * planning so PlanProgress can size the "real families" step. ShortKey hashes a free shape's look
 * into the key its definition is stored under.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Cam.Downgrade
{
    public static partial class Rebuild
    {
        // Copies one tag family for each tag category the new model lacks from the English template.
        private static void TopUpTags(Application app, Document doc, string current)
        {
            // The path is built from the running application's version number, so it only finds a
            // template installed for that same version.
            var english = Path.Combine(@"C:\ProgramData\Autodesk\RVT " + app.VersionNumber + @"\Templates",
                @"English\Default-Multi-Discipline_Metric.rte");
            // Nothing is done when that template is not installed, or when it is the template the
            // model was made from (paths compared ignoring case), since it could add no category
            // the model lacks.
            if (!File.Exists(english) || string.Equals(english, current, StringComparison.OrdinalIgnoreCase)) return;
            // Holds the ids of tag categories that already have at least one type in the new
            // model; symbols with no category are skipped.
            var have = new HashSet<long>(new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .Where(s => s.Category != null && s.Category.IsTagCategory).Select(s => s.Category.Id.Value));
            // The template opens as a separate document, and the finally block closes it without
            // saving on every path, including the early return when nothing is missing.
            Document src = app.OpenDocumentFile(english);
            try
            {
                // Grouping by category id and taking the first symbol keeps one type per missing
                // category, so a category with five tag types in the template brings in just one.
                var missing = new FilteredElementCollector(src).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                    .Where(s => s.Category != null && s.Category.IsTagCategory && !have.Contains(s.Category.Id.Value))
                    .GroupBy(s => s.Category.Id.Value).Select(g => g.First().Id).ToList();
                if (missing.Count == 0) return;
                using (Transaction tt = new Transaction(doc, "CAM tag families"))
                {
                    tt.Start();
                    // The transaction is handed to Preprocessor right after Start and is committed
                    // through it, not by tt.Commit directly.
                    Preprocessor.Attach(tt);
                    CopyPasteOptions cp = new CopyPasteOptions();
                    // When a copied type's name is already used in the model, the model's existing
                    // type is used rather than a renamed duplicate.
                    cp.SetDuplicateTypeNamesHandler(new UseDestinationTypes());
                    var done = ElementTransformUtils.CopyElements(src, missing, doc, Transform.Identity, cp);
                    // The log shows copied element ids against categories asked for; the two
                    // counts need not be equal.
                    Log.Add("tag families added from the English template: " + done.Count + " for " + missing.Count + " categories");
                    Preprocessor.Commit(tt);
                }
            }
            finally { src.Close(false); }
        }

        /// <summary>
        /// Tries the language's own candidates first, then the English imperial or metric list, and
        /// returns the first file that exists under the version's template folder. When none
        /// exists, it returns given unchecked. A null language acts as "" and goes straight to the
        /// English lists.
        /// </summary>
        private static string PickTemplate(string ver, CamModel m, string given)
        {
            var root = @"C:\ProgramData\Autodesk\RVT " + ver + @"\Templates";
            string res = null;
            // A language not listed here, "English" included, leaves res null.
            switch (m.Language ?? "")
            {
                case "German": res = FirstExisting(new[] { @"German\BIM_Architektur_und_Ingenieurbau.rte", "Default_M_DEU.rte" }, root); break;
                case "Japanese": res = FirstExisting(new[] { @"Japanese\DefaultJPNJPN.rte", "Default_M_JPN.rte" }, root); break;
                case "French": res = FirstExisting(new[] { @"French\DefaultFRAFRA.rte", "Default_M_FRA.rte" }, root); break;
                case "Italian": res = FirstExisting(new[] { @"Italian\DefaultITAITA.rte", "Default_M_ITA.rte" }, root); break;
                case "Spanish": res = FirstExisting(new[] { @"Spanish\DefaultESPESP.rte", "Default_M_ESP.rte" }, root); break;
                case "Korean": res = FirstExisting(new[] { @"Korean\DefaultKORKOR.rte", "Default_M_KOR.rte" }, root); break;
                case "Chinese_Simplified": res = FirstExisting(new[] { @"Chinese\DefaultCHSCHS.rte", "Default_M_CHS.rte" }, root); break;
                case "Chinese_Traditional": res = FirstExisting(new[] { @"Traditional Chinese\DefaultTWNCHT.rte", "Default_M_CHT.rte" }, root); break;
                case "Russian": res = FirstExisting(new[] { @"Russian\DefaultRUSRUS.rte", "Default_M_RUS.rte" }, root); break;
                case "Polish": res = FirstExisting(new[] { @"Polish\DefaultPOLPLK.rte", "Default_M_PLK.rte" }, root); break;
                case "Czech": res = FirstExisting(new[] { @"Czech\DefaultCSYCSY.rte", "Default_M_CSY.rte" }, root); break;
                case "Brazilian_Portuguese": res = FirstExisting(new[] { @"Portuguese\DefaultBRAPTB.rte", "Default_M_PTB.rte" }, root); break;
            }
            // Also reached when the language's templates aren't installed, so a German model on a
            // machine with only English templates gets the English imperial or metric one,
            // depending on m.Imperial.
            if (res == null)
                res = m.Imperial
                    ? FirstExisting(new[] { @"English-Imperial\Default-Multi-discipline.rte", "Default_I_ENU.rte", @"English-Imperial\default.rte" }, root)
                    : FirstExisting(new[] { @"English\Default-Multi-Discipline_Metric.rte", "Default_M_ENU.rte", @"English\DefaultMetric.rte", @"English\DefaultGBRENU.rte" }, root);
            return res ?? given;
        }

        /// <summary>
        /// Replaces a host type's compound structure with layers built from d. On any exception the
        /// type keeps the structure it already had from the template, and the failure goes to
        /// tally.
        /// </summary>
        private static void SetLayers(HostObjAttributes type, LayeredTypeDto d, Dictionary<string, ElementId> mats, Tally tally)
        {
            try
            {
                var layers = new List<CompoundStructureLayer>();
                foreach (var l in d.Layers)
                {
                    // A function name that doesn't parse as MaterialFunctionAssignment is treated
                    // as Structure, both here and when the layer is made.
                    MaterialFunctionAssignment fn; var fok = Enum.TryParse<MaterialFunctionAssignment>(l.Function, out fn);
                    // Layers thinner than 0.000001 are dropped unless they are membranes. A
                    // 0-width "Finish1" layer is skipped and noted, while a 0-width "Membrane" is
                    // kept. Only the first 20 notes are stored in tally.Why.
                    if (l.Width < 0.000001 && (fok ? fn : MaterialFunctionAssignment.Structure) != MaterialFunctionAssignment.Membrane)
                    { if (tally.Why.Count < 20) tally.Why.Add(type.Name + ": zero-thickness " + l.Function + " layer left out"); continue; }
                    // A null material name, or one missing from mats, gives InvalidElementId, so
                    // the layer is made without a material.
                    ElementId mid = ElementId.InvalidElementId; bool have = l.Material != null && mats.TryGetValue(l.Material, out mid);
                    layers.Add(new CompoundStructureLayer(l.Width, fok ? fn : MaterialFunctionAssignment.Structure, have ? mid : ElementId.InvalidElementId));
                }
                // With every layer dropped, the type keeps its current structure rather than
                // getting an empty one.
                if (layers.Count == 0) return;
                CompoundStructure cs = CompoundStructure.CreateSimpleCompoundStructure(layers);
                // Floor, roof and ceiling types get end caps and opening wrapping turned off; wall
                // types keep what CreateSimpleCompoundStructure set.
                if (!(type is WallType))
                {
                    cs.EndCap = EndCapCondition.NoEndCap;
                    cs.OpeningWrapping = OpeningWrappingCondition.None;
                }
                type.SetCompoundStructure(cs);
            }
            catch (Exception e) { tally.Fail(type.Name + ": layers kept from template (" + e.Message + ")"); }
        }

        /// <summary>
        /// Finds or makes a door or window type for an opening in three tries. First it looks for
        /// the exact family and type name, then a type already named "Family Type", such as one
        /// this method duplicated before. Last it duplicates a type of the same family, or any type
        /// of the category, under that name and sizes it to the opening. It returns null only when
        /// the category has no type at all.
        /// </summary>
        private static FamilySymbol PickSymbol(Document doc, List<FamilySymbol> all, BuiltInCategory bic, OpeningDto o, Tally tally)
        {
            var same = all.Where(s => s.Category.Id.Value == (int)bic).ToList();
            var exact = same.FirstOrDefault(s => s.FamilyName == o.Family && s.Name == o.Type);
            if (exact != null) return exact;
            var named = (o.Family + " " + o.Type).Trim();
            var renamed = same.FirstOrDefault(s => s.Name == named);
            if (renamed != null) return renamed;
            var basis = same.FirstOrDefault(s => s.FamilyName == o.Family) ?? same.FirstOrDefault();
            if (basis == null) return null;
            // Duplicate adds a new type to the document, so the caller must have a transaction
            // open.
            var made = (FamilySymbol)basis.Duplicate(named);
            // Any category other than doors uses the window width and height parameters.
            var wp = bic == BuiltInCategory.OST_Doors ? BuiltInParameter.DOOR_WIDTH : BuiltInParameter.WINDOW_WIDTH;
            var hp = bic == BuiltInCategory.OST_Doors ? BuiltInParameter.DOOR_HEIGHT : BuiltInParameter.WINDOW_HEIGHT;
            // Sizing is best effort: a type without the parameter, or one that refuses the value,
            // keeps the size of its basis.
            try
            {
                // A zero or negative width or height leaves the basis value unchanged.
                if (o.Width > 0) made.get_Parameter(wp)?.Set(o.Width);
                if (o.Height > 0) made.get_Parameter(hp)?.Set(o.Height);
            }
            catch { }
            // Adding the new type to the shared list lets the next opening with the same family
            // and type find it through the renamed check, instead of duplicating it again.
            all.Add(made);
            // A note is added only when another family stood in; a resized type of the same family
            // is not noted.
            if (basis.FamilyName != o.Family) tally.Why.Add("'" + o.Family + "' replaced by '" + basis.FamilyName + "' (sized to match)");
            return made;
        }

        // The origin a shape goes at: the planned one when there is one, else where it was.
        private static XYZ PlaceOrigin(ShapeDto s)
        {
            FamilyPlacement p;
            // Only free looks get a planned origin. Shapes placed from their own definition, and
            // shapes missing from famPlace, use the first three Tf values.
            return famPlace.TryGetValue(s.Id, out p) && p.Origin != null ? p.Origin : new XYZ(s.Tf[0], s.Tf[1], s.Tf[2]);
        }

        // How many shapes may become free standing looks, at most MaxFreeLooks.
        private static int FreeLookCandidates(CamModel m)
        {
            // Uses the same test as the free branch of PlanFamilyPlacements but counts every
            // matching shape, including those that would share one look. It can therefore be
            // higher than the number of free definitions actually made.
            return Math.Min(MaxFreeLooks, m.Shapes.Count(s => s.Def == null && s.Family != null && s.V.Count >= 9
                && s.T.Count >= 3 && Enum.TryParse<BuiltInCategory>(s.Category, out BuiltInCategory b) && FamilyCats.Contains(b)));
        }

        // A shape without a definition of its own becomes a free look with its mesh moved to its lowest
        // corner, grouped by category and family so no family passes MaxTypes types, up to MaxFreeLooks
        // of them. A shape with a definition keeps it when only turned about Z, else gets a straightened copy.
        private static void PlanFamilyPlacements(CamModel m)
        {
            // Rounds to three decimals. Adding 0.0 turns a negative zero into zero, so "-0.000"
            // and "0.000" never give two keys for the same turn.
            string R(double v) => (Math.Round(v, 3) + 0.0).ToString("0.000", CultureInfo.InvariantCulture);
            // Only the plan is cleared; m.Defs keeps definitions added on an earlier run, and they
            // are reused by key.
            famPlace.Clear();
            // Counts new free looks per category and family, to split them into batches of
            // MaxTypes.
            var nth = new Dictionary<string, int>();
            int freeN = 0, capped = 0;
            foreach (var s in m.Shapes)
            {
                if (s.Def == null && s.Family != null && s.V.Count >= 9 && s.T.Count >= 3
                    && Enum.TryParse<BuiltInCategory>(s.Category, out BuiltInCategory bicF) && FamilyCats.Contains(bicF))
                {
                    // Lowest corner of the mesh's bounding box; V holds flat x,y,z triples, and an
                    // incomplete trailing triple is ignored.
                    double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                    for (int j = 0; j + 2 < s.V.Count; j += 3)
                    { minX = Math.Min(minX, s.V[j]); minY = Math.Min(minY, s.V[j + 1]); minZ = Math.Min(minZ, s.V[j + 2]); }
                    ShapeDto free = new ShapeDto { Category = s.Category, Name = s.Name, Material = s.Material };
                    // Moves the mesh so that corner sits at the origin, rounded to 5 decimals.
                    // Vertices (2,3,1) and (4,5,1) become (0,0,0) and (2,2,0), with Origin
                    // (2,3,1).
                    for (int j = 0; j + 2 < s.V.Count; j += 3)
                    { free.V.Add(Math.Round(s.V[j] - minX, 5));
                      free.V.Add(Math.Round(s.V[j + 1] - minY, 5));
                      free.V.Add(Math.Round(s.V[j + 2] - minZ, 5)); }
                    free.T.AddRange(s.T);
                    // The key text holds the category, the family, each coordinate times 10000 as
                    // a whole number, and the triangle indices. Identical meshes in the same
                    // category and family get one key wherever they stood, so they share one
                    // definition.
                    var sb = new StringBuilder(s.Category + "|" + s.Family + "|");
                    foreach (var val in free.V) sb.Append(((long)Math.Round(val * 10000)).ToString()).Append(',');
                    foreach (var t in free.T) sb.Append(t).Append(';');
                    string kf = "free~" + ShortKey(sb.ToString());
                    if (!m.Defs.ContainsKey(kf))
                    {
                        // Only new looks count toward MaxFreeLooks, so a shape matching an
                        // existing look is still placed after the cap.
                        if (freeN >= MaxFreeLooks)
                        {
                            capped++;
                            string reason = string.Format("'{0}': cut or joined in the source, and over the {1} looks of their own a model takes here, so kept as a shape", s.Family, MaxFreeLooks);
                            // One entry per reason text, and the reason names the family, so each
                            // capped family is listed once. The shape gets no placement.
                            if (!CappedLooks.Any(c => c.Item2 == reason)) CappedLooks.Add(Tuple.Create(s.Category, reason));
                            continue;
                        }
                        freeN++;
                        string fam = s.Category + "|" + s.Family;
                        nth.TryGetValue(fam, out int n);
                        nth[fam] = n + 1;
                        // Each block of MaxTypes looks in a family gets its own family name. If
                        // MaxTypes were 10, looks 0–9 go in "X (as cut)" and looks 10–19 in "X (as
                        // cut 2)".
                        int batch = n / MaxTypes;
                        free.Family = s.Family + (batch == 0 ? " (as cut)" : string.Format(" (as cut {0})", batch + 1));
                        m.Defs[kf] = free;
                    }
                    // Free placements have no turn: the mesh is already in world orientation, and
                    // Origin puts its lowest corner back where it was.
                    famPlace[s.Id] = new FamilyPlacement { Def = kf, Angle = 0, Free = true, Origin = new XYZ(minX, minY, minZ) };
                }
                else if (s.Def != null && s.Family != null && s.Tf != null && s.Tf.Count >= 12 && m.Defs.TryGetValue(s.Def, out ShapeDto def)
                    && Enum.TryParse<BuiltInCategory>(s.Category, out BuiltInCategory bicS) && FamilyCats.Contains(bicS))
                {
                    // Tf holds a translation and then the X, Y and Z axis vectors of the shape's
                    // transform.
                    var tf = s.Tf;
                    var x = new XYZ(tf[3], tf[4], tf[5]); var yy = new XYZ(tf[6], tf[7], tf[8]); var zz = new XYZ(tf[9], tf[10], tf[11]);
                    // Plan angle of the X axis. When X points straight up or down, the Y axis's
                    // plan angle less 90° is used; x=(0,1,0) gives π/2.
                    double ang = Math.Sqrt(x.X * x.X + x.Y * x.Y) > Tolerance ? Math.Atan2(x.Y, x.X) : Math.Atan2(yy.Y, yy.X) - Math.PI / 2;
                    double ca = Math.Cos(-ang), sa = Math.Sin(-ang);
                    // Rz turns a vector by -ang about Z, taking the plan turn out of the axes.
                    XYZ Rz(XYZ v) => new XYZ(ca * v.X - sa * v.Y, sa * v.X + ca * v.Y, v.Z);
                    XYZ rx = Rz(x), ry = Rz(yy), rz = Rz(zz);
                    // Only turned about Z: the definition stays and the turn goes on the placement.
                    if (rx.DistanceTo(XYZ.BasisX) < 1e-6 && ry.DistanceTo(XYZ.BasisY) < 1e-6 && rz.DistanceTo(XYZ.BasisZ) < 1e-6)
                    { famPlace[s.Id] = new FamilyPlacement { Def = s.Def, Angle = ang }; continue; }
                    // Turned off the Z axis: a copy of the definition with the rest of the turn in its mesh.
                    string kd = s.Def + "~" + string.Join(",", new[] { rx, ry, rz }.SelectMany(v => new[] { v.X, v.Y, v.Z }).Select(R));
                    if (!m.Defs.ContainsKey(kd))
                    {
                        ShapeDto c = new ShapeDto { Category = def.Category, Name = def.Name, Family = def.Family, Material = def.Material, FamParams = def.FamParams };
                        // Each vertex is mapped through the leftover rotation, with rx, ry and rz
                        // as the new X, Y and Z axes.
                        for (int j = 0; j + 2 < def.V.Count; j += 3)
                        { double dx = def.V[j], dy = def.V[j + 1], dz = def.V[j + 2];
                          c.V.Add(Math.Round(rx.X * dx + ry.X * dy + rz.X * dz, 5));
                          c.V.Add(Math.Round(rx.Y * dx + ry.Y * dy + rz.Y * dz, 5));
                          c.V.Add(Math.Round(rx.Z * dx + ry.Z * dy + rz.Z * dz, 5)); }
                        // A negative triple product means the transform mirrors. The second and
                        // third index of each triangle are then swapped, so the faces keep their
                        // winding.
                        bool flip = rx.CrossProduct(ry).DotProduct(rz) < 0;
                        for (int j = 0; j + 2 < def.T.Count; j += 3)
                        { c.T.Add(def.T[j]); if (flip) { c.T.Add(def.T[j + 2]); c.T.Add(def.T[j + 1]); } else { c.T.Add(def.T[j + 1]); c.T.Add(def.T[j + 2]); } }
                        // The copy is keyed by the definition plus the rounded leftover axes, so
                        // shapes turned the same way share one copy.
                        m.Defs[kd] = c;
                    }
                    // The placement carries the plan turn, and the copied mesh carries only the
                    // rest.
                    famPlace[s.Id] = new FamilyPlacement { Def = kd, Angle = ang };
                }
            }
        }

        // The Revit category a shape or an opening belongs in, in English.
        internal static string ShapeRow(Document doc, string category)
        {
            // A null category, or one that isn't a BuiltInCategory name, gives "Other".
            if (!Enum.TryParse<BuiltInCategory>(category ?? "", out BuiltInCategory b)) return "Other";
            switch (b)
            {
                case BuiltInCategory.OST_Walls:
                case BuiltInCategory.OST_Cornices: return "Walls";
                case BuiltInCategory.OST_Floors: return "Floors";
                case BuiltInCategory.OST_Ceilings: return "Ceilings";
                case BuiltInCategory.OST_Roofs:
                case BuiltInCategory.OST_RoofSoffit:
                case BuiltInCategory.OST_Fascia:
                case BuiltInCategory.OST_Gutter: return "Roofs";
                case BuiltInCategory.OST_Doors: return "Doors";
                case BuiltInCategory.OST_Windows: return "Windows";
                case BuiltInCategory.OST_CurtainWallPanels:
                case BuiltInCategory.OST_CurtainWallMullions:
                case BuiltInCategory.OST_CurtaSystem: return "Curtain walls";
                case BuiltInCategory.OST_Stairs:
                case BuiltInCategory.OST_StairsRuns:
                case BuiltInCategory.OST_StairsLandings:
                case BuiltInCategory.OST_StairsSupports: return "Stairs";
                case BuiltInCategory.OST_StairsRailing:
                case BuiltInCategory.OST_StairsRailingBaluster:
                case BuiltInCategory.OST_RailingSupport:
                case BuiltInCategory.OST_RailingTermination:
                case BuiltInCategory.OST_RailingTopRail:
                case BuiltInCategory.OST_RailingHandRail: return "Railings";
                default:
                    // Other categories take the document's own category name. If that lookup fails
                    // or is empty, the enum name without "OST_" is used, so OST_Furniture gives
                    // "Furniture".
                    try { Category c = Category.GetCategory(doc, b); if (c != null && !string.IsNullOrEmpty(c.Name)) return c.Name; } catch { }
                    return b.ToString().Replace("OST_", "");
            }
        }

        // A seconds guess per step, handed to the progress log.
        private static void PlanProgress(CamModel m)
        {
            // A model without Docs counts as having no views.
            var vws = m.Docs?.Views ?? new List<ViewDto>();
            double annos = vws.Sum(v => v.Tags.Count + v.Notes.Count + v.Dims.Count + v.Lines.Count);
            // Each curtain wall costs 0.3 s, plus 0.03 per grid line, panel and mullion, plus 0.35
            // per panel of kind "other". With 10 lines, 8 panels (2 "other") and 12 mullions that
            // is 0.3 + 0.9 + 0.7 = 1.9 s.
            double cw = m.CurtainWalls.Sum(c => 0.3 + 0.03 * (c.Lines.Count + c.Panels.Count + c.Mullions.Count)
                + 0.35 * c.Panels.Count(p => p.Kind == "other"));
            // Shapes with a nonzero Owner are weighted far below plain ones in the "shapes" step.
            double parted = m.Shapes.Count(x => x.Owner != 0);
            double plain = m.Shapes.Count - parted;
            // Cost grows per distinct family and per distinct type: 3 families with 5 types give 1
            // + 9 + 2.5 = 12.5 s.
            int distinct = m.Openings.Select(o => o.Category + "|" + o.Family).Distinct().Count();
            int distinctTypes = m.Openings.Select(o => o.Category + "|" + o.Family + "|" + o.Type).Distinct().Count();
            Log.Plan(new Dictionary<string, double>
            {
                ["unpack"] = 1.0 + 0.0002 * m.Shapes.Count,
                ["start"] = 8,
                ["levels and types"] = 3 + 0.015 * m.Levels.Count + 0.08 * (m.WallTypes.Count + m.FloorTypes.Count + m.RoofTypes.Count + m.CeilingTypes.Count),
                ["grids, walls, floors, roofs"] = 3 + 0.03 * (m.Walls.Count + m.Floors.Count + m.Roofs.Count + m.Ceilings.Count) + 0.5 * m.Toposolids.Count,
                ["curtain walls"] = 1 + cw,
                ["wall sweeps"] = 1 + 0.15 * (m.Sweeps.Count + (m.SlabEdges?.Count ?? 0))
                    + 1.5 * (m.Sweeps.Select(x => x.ProfileFamily + "|" + x.ProfileType)
                        .Concat((m.SlabEdges ?? new List<SlabEdgeDto>()).Select(x => x.ProfileFamily + "|" + x.ProfileType)).Distinct().Count()),
                ["door/window families"] = 1 + 3 * distinct + 0.5 * distinctTypes,
                ["doors and windows"] = 1 + 0.05 * m.Openings.Count,
                ["rooms"] = 1 + 0.05 * (m.Rooms.Count + m.RoomLines.Count),
                ["stairs and railings"] = 1 + 0.3 * (m.Stairs.Count + m.Railings.Count) + 0.05 * m.Members.Count,
                ["parts"] = 2 + 0.01 * (m.Parts?.Parts.Count ?? 0),
                ["real families"] = 1 + 0.55 * (m.Defs.Count + FreeLookCandidates(m)),
                ["shapes"] = 3 + 0.012 * plain + 0.0008 * parted,
                ["parameters"] = 1 + 0.001 * (m.Params?.Values?.Count ?? 0),
                ["views, sheets, notes"] = 5,
                ["views"] = 2 + 0.7 * vws.Count,
                ["notes, tags, dimensions"] = 1 + 0.07 * annos,
                ["sheets"] = 1 + 3.5 * (m.Docs?.Sheets.Count ?? 0),
                ["purge"] = 8,
                ["save"] = 8 + 0.002 * m.Shapes.Count,
                ["open"] = 5,
            });
        }

        // A simple 64-bit key for shape looks.
        private static string ShortKey(string key)
        {
            // Each character is XORed in and then multiplied, wrapping in 64 bits. "x16" keeps
            // leading zeros, so every key is 16 hex digits.
            ulong h = 1469598103934665603UL; foreach (var ch in key) { h ^= ch; h *= 1099511628211UL; }
            return h.ToString("x16");
        }
    }
}
