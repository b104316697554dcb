/*
 * Rebuilds door and window families from exported openings, loads them into the project and
 * returns a map from each opening's key to the family type it should use. Build groups openings by
 * category and family name and starts each group from the matching template. It strips that
 * template's own geometry, adds the types and saves the family to a per-version folder. It then
 * loads the file back and matches types by name. AddLook and SaveShape supply look geometry,
 * either as free-form solids or as a nested generic model file. WorldBox and DrawnBox compute
 * axis-aligned bounds of exported and drawn geometry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Cam.Downgrade
{
    // Door and window families rebuilt from the exported openings: one family
    // per category and family name, one type per type name and look.
    public static class OpeningFamilies
    {
        /// <summary>
        /// Counts of looks modelled as in-family solids versus loaded as nested look families;
        /// Build increments them and nothing here resets them.
        /// </summary>
        internal static int SolidLooks;
        internal static int NestedLooks;

        // When set, looks are not modelled inside the family, and openings
        // without a look still get a family from their cut size.
        internal static readonly bool LookAsShape = true;

        /// <summary>
        /// Key of the map Build returns; an opening with no look ends in an empty last part, e.g.
        /// "Door|Single|900|".
        /// </summary>
        public static string Key(OpeningDto o)
        {
            return o.Category + "|" + o.Family + "|" + o.Type + "|" + o.Look?.Def;
        }

        // Bounds of a shape's vertices under a 12-value transform: origin, then
        // the three basis vectors.
        public static Tuple<XYZ, XYZ> WorldBox(ShapeDto def, List<double> t)
        {
            // Fewer than three values means no full vertex; values after the last full triple are
            // ignored by the loop.
            if (def.V.Count < 3 || t == null) return null;
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            for (int i = 0; i + 2 < def.V.Count; i += 3)
            {
                double x = def.V[i], y = def.V[i + 1], z = def.V[i + 2];
                // Each world coordinate is the origin plus x, y and z scaled by the basis vectors:
                // with origin (10,0,0) and X basis (2,0,0), vertex (1,0,0) gives wx = 12.
                double wx = t[0] + x * t[3] + y * t[6] + z * t[9];
                double wy = t[1] + x * t[4] + y * t[7] + z * t[10];
                double wz = t[2] + x * t[5] + y * t[8] + z * t[11];
                minX = Math.Min(minX, wx);
                minY = Math.Min(minY, wy);
                minZ = Math.Min(minZ, wz);
                maxX = Math.Max(maxX, wx);
                maxY = Math.Max(maxY, wy);
                maxZ = Math.Max(maxZ, wz);
            }
            return Tuple.Create(new XYZ(minX, minY, minZ), new XYZ(maxX, maxY, maxZ));
        }

        // Bounds of what the element draws at fine detail, nested instances
        // included; null when it draws nothing.
        public static Tuple<XYZ, XYZ> DrawnBox(Element e)
        {
            // Starting at the opposite extremes lets the first point set both bounds; min[0] still
            // at MaxValue afterwards means no point was added.
            var min = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
            var max = new[] { double.MinValue, double.MinValue, double.MinValue };

            void Add(XYZ p)
            {
                min[0] = Math.Min(min[0], p.X);
                min[1] = Math.Min(min[1], p.Y);
                min[2] = Math.Min(min[2], p.Z);
                max[0] = Math.Max(max[0], p.X);
                max[1] = Math.Max(max[1], p.Y);
                max[2] = Math.Max(max[2], p.Z);
            }

            void Walk(GeometryElement geometry)
            {
                foreach (GeometryObject item in geometry)
                {
                    // Nested instances are walked through their instance geometry, which is
                    // already placed in the element's coordinates.
                    if (item is GeometryInstance instance)
                    {
                        Walk(instance.GetInstanceGeometry());
                        continue;
                    }
                    // Zero-volume solids are skipped; a solid's extent comes from points along its
                    // tessellated edges, and curves or other objects add nothing.
                    if (item is Solid solid && solid.Volume > 1e-9)
                    {
                        foreach (Edge edge in solid.Edges)
                            foreach (var p in edge.Tessellate()) Add(p);
                        continue;
                    }
                    if (item is Mesh mesh)
                        foreach (var p in mesh.Vertices) Add(p);
                }
            }

            // Fine detail level, so the box covers the fullest geometry the element draws.
            var drawn = e.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine });
            if (drawn != null) Walk(drawn);
            if (min[0] == double.MaxValue) return null;
            return Tuple.Create(new XYZ(min[0], min[1], min[2]), new XYZ(max[0], max[1], max[2]));
        }

        internal static Dictionary<string, FamilySymbol> Build(Application app, Document doc,
            CamModel m, Dictionary<string, ElementId> mats, Rebuild.Tally tally, string dir)
        {
            var symbols = new Dictionary<string, FamilySymbol>();
            // Templates come from the fixed per-version English family template folder, and output
            // goes to a per-version folder under dir.
            var templates = "C:\\ProgramData\\Autodesk\\RVT " + app.VersionNumber + "\\Family Templates\\English";
            var generic = Path.Combine(templates, "Metric Generic Model.rft");
            var outDir = Path.Combine(dir, "openings_" + app.VersionNumber);
            Directory.CreateDirectory(outDir);
            // Names of families already in the project, compared case-insensitively, so a rebuilt
            // family does not take a name in use.
            var existing = new HashSet<string>(
                new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().Select(f => f.Name),
                StringComparer.OrdinalIgnoreCase);
            // && binds tighter than ||: an opening is kept when its look refers to a known shape,
            // or when LookAsShape is set and it has a positive cut width and height.
            var families = m.Openings
                .Where(o => o.Look?.Def != null && m.Defs.ContainsKey(o.Look.Def) || LookAsShape && o.CutWidth > 0 && o.CutHeight > 0)
                .GroupBy(o => o.Category + "|" + o.Family)
                .ToList();

            int done = 0;
            foreach (var family in families)
            {
                Log.Tick(done++, families.Count);
                var first = family.First();
                // Any category other than Door uses the window template.
                var rft = Path.Combine(templates, first.Category == "Door" ? "Metric Door.rft" : "Metric Window.rft");
                if (!File.Exists(rft))
                {
                    tally.Fail("no template " + rft);
                    continue;
                }

                // One type per type name, and a numbered one for each further look.
                var types = new List<TypeInfo>();
                foreach (var byType in family.GroupBy(o => o.Type))
                {
                    // Within a type name, the first look keeps the name and later ones are
                    // numbered from 2: looks A and B of type "900" give "900" and "900 (2)".
                    int n = 1;
                    foreach (var byLook in byType.GroupBy(o => o.Look?.Def))
                    {
                        // Sizes come from the group's first opening, falling back to the cut size
                        // when the stated size is not positive.
                        var sample = byLook.First();
                        types.Add(new TypeInfo
                        {
                            Name = n == 1 ? byType.Key : string.Format("{0} ({1})", byType.Key, n),
                            Def = byLook.Key,
                            Width = sample.Width > 0 ? sample.Width : sample.CutWidth,
                            Height = sample.Height > 0 ? sample.Height : sample.CutHeight,
                            Members = byLook.ToList(),
                            FamParams = sample.FamParams
                        });
                        n++;
                    }
                }

                // Declared outside the try so the finally block can close a family document left
                // open by a failure.
                Document fdoc = null;
                try
                {
                    fdoc = app.NewFamilyDocument(rft);
                    var fm = fdoc.FamilyManager;
                    var lookParams = new Dictionary<string, FamilyParameter>();
                    using (var tx = new Transaction(fdoc, "CAM door/window family"))
                    {
                        tx.Start();
                        Preprocessor.Attach(tx);

                        // The template's own solids and symbolic lines go.
                        var stock = new FilteredElementCollector(fdoc).WhereElementIsNotElementType().ToElements()
                            .Where(e => e is GenericForm form && form.IsSolid || e is SymbolicCurve)
                            .Select(e => e.Id)
                            .ToList();
                        foreach (var id in stock)
                        {
                            // A failed deletion is ignored on its own, so the remaining template
                            // elements are still removed.
                            try { fdoc.Delete(id); } catch { }
                        }

                        int looks = 0;
                        foreach (var def in types.Select(x => x.Def).Distinct())
                        {
                            // With LookAsShape set the loop ends at once, so no look parameters
                            // exist and types differ only in name, size and family parameters.
                            if (LookAsShape) break;
                            // Each distinct look gets its own yes/no type parameter, numbered from
                            // 1.
                            var show = fm.AddParameter("CAM look " + (++looks), GroupTypeId.Graphics, SpecTypeId.Boolean.YesNo, false);
                            lookParams[def] = show;
                            if (AddLook(fdoc, m.Defs[def], mats, show))
                            {
                                SolidLooks++;
                            }
                            else
                            {
                                NestedLooks++;
                                // A look that does not close into a solid is saved once per output
                                // folder and reused by any later family that shares it.
                                var lookPath = Path.Combine(outDir, "look_" + def + ".rfa");
                                if (!File.Exists(lookPath)) SaveShape(app, generic, m.Defs[def], mats, lookPath);
                                Family nested;
                                if (!fdoc.LoadFamily(lookPath, out nested) || nested == null)
                                    throw new InvalidOperationException("look family not loaded");
                                // The nested family's first type is placed at the family origin,
                                // and its visibility follows the look parameter.
                                var symbol = (FamilySymbol)fdoc.GetElement(nested.GetFamilySymbolIds().First());
                                if (!symbol.IsActive) symbol.Activate();
                                var visible = fdoc.FamilyCreate.NewFamilyInstance(XYZ.Zero, symbol, StructuralType.NonStructural)
                                    .get_Parameter(BuiltInParameter.IS_VISIBLE_PARAM);
                                if (visible != null) fm.AssociateElementParameterToFamilyParameter(visible, show);
                            }
                        }

                        var width = fm.get_Parameter("Width");
                        var height = fm.get_Parameter("Height");
                        for (int i = 0; i < types.Count; i++)
                        {
                            var type = types[i];
                            // The template's current type is renamed for the first entry; NewType
                            // makes each new type current, so the Set calls below apply to it.
                            if (i == 0 && fm.CurrentType != null) fm.RenameCurrentType(type.Name);
                            else fm.NewType(type.Name);
                            Params.AddToFamily(fdoc, type.FamParams);
                            // Width and Height are set only when positive and not formula-driven;
                            // a rejected value is ignored and the template value stays.
                            if (width != null && type.Width > 0 && string.IsNullOrEmpty(width.Formula))
                            {
                                try { fm.Set(width, type.Width); } catch { }
                            }
                            if (height != null && type.Height > 0 && string.IsNullOrEmpty(height.Formula))
                            {
                                try { fm.Set(height, type.Height); } catch { }
                            }
                            // Each type switches on only its own look: 1 for the parameter of its
                            // look, 0 for all others.
                            foreach (var look in lookParams)
                                fm.Set(look.Value, look.Key == type.Def ? 1 : 0);
                        }
                        Preprocessor.Commit(tx);
                    }

                    var name = Rebuild.Safe(first.Family);
                    // A name clashing with a project family gets " (converted)"; adding it to the
                    // set makes a later group with the same name take the suffix too.
                    if (existing.Contains(name)) name += " (converted)";
                    // A door and a window family of one name would share one file.
                    existing.Add(name);
                    var path = Path.Combine(outDir, name + ".rfa");
                    Rebuild.Purge(fdoc);
                    fdoc.SaveAs(path, new SaveAsOptions { OverwriteExistingFile = true, Compact = true, MaximumBackups = 1 });
                    fdoc.Close(false);
                    // Nulling fdoc after closing keeps the finally block from closing it a second
                    // time.
                    fdoc = null;

                    using (var tx = new Transaction(doc, "CAM load door/window family"))
                    {
                        tx.Start();
                        Preprocessor.Attach(tx);
                        Family loaded;
                        if (doc.LoadFamily(path, out loaded) && loaded != null)
                        {
                            var made = loaded.GetFamilySymbolIds().Select(id => (FamilySymbol)doc.GetElement(id)).ToList();
                            foreach (var type in types)
                            {
                                // Types are matched by name; a type not found leaves its openings
                                // without an entry in the returned map.
                                var symbol = made.FirstOrDefault(x => x.Name == type.Name);
                                if (symbol == null) continue;
                                if (!symbol.IsActive) symbol.Activate();
                                foreach (var o in type.Members) symbols[Key(o)] = symbol;
                            }
                            tally.Made++;
                        }
                        else
                        {
                            tally.Fail("could not load " + name);
                        }
                        Preprocessor.Commit(tx);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure abandons only this family: it is tallied and logged, and the
                    // loop goes on to the next group.
                    tally.Fail(first.Family + ": " + ex.Message);
                    Log.Add("door/window family " + first.Family + ": " + ex);
                }
                finally
                {
                    if (fdoc != null)
                    {
                        try { fdoc.Close(false); } catch { }
                    }
                }
            }
            return symbols;
        }

        // Models a look as free-form solids inside the family, shown by the given
        // parameter. False when the mesh does not close into a solid.
        internal static bool AddLook(Document fdoc, ShapeDto def, Dictionary<string, ElementId> mats, FamilyParameter show)
        {
            // A material is used only when the project map has the look's material; a same-named
            // family material is reused, else one is created, and if that fails the faces stay
            // unassigned.
            var material = ElementId.InvalidElementId;
            if (def.Material != null && mats.ContainsKey(def.Material))
            {
                material = new FilteredElementCollector(fdoc).OfClass(typeof(Material)).Cast<Material>()
                    .FirstOrDefault(x => x.Name == def.Material)?.Id ?? ElementId.InvalidElementId;
                if (material == ElementId.InvalidElementId)
                {
                    try { material = Material.Create(fdoc, def.Material); } catch { }
                }
            }

            // Vertex k is the k-th triple in the flat coordinate list; triangle indices in def.T
            // refer to these.
            XYZ Point(int k) => new XYZ(def.V[3 * k], def.V[3 * k + 1], def.V[3 * k + 2]);

            // The Abort fallback makes the build fail rather than return a mesh when the faces do
            // not close.
            var builder = new TessellatedShapeBuilder
            {
                Target = TessellatedShapeBuilderTarget.Solid,
                Fallback = TessellatedShapeBuilderFallback.Abort
            };
            builder.OpenConnectedFaceSet(true);
            for (int i = 0; i + 2 < def.T.Count; i += 3)
            {
                var a = Point(def.T[i]);
                var b = Point(def.T[i + 1]);
                var c = Point(def.T[i + 2]);
                // Degenerate triangles are left out.
                if ((b - a).CrossProduct(c - a).GetLength() < 1e-9) continue;
                builder.AddFace(new TessellatedFace(new List<XYZ> { a, b, c }, material));
            }
            builder.CloseConnectedFaceSet();
            // A build exception, a non-solid outcome or only zero-volume pieces all give false, so
            // Build falls back to a nested look family.
            try { builder.Build(); }
            catch { return false; }

            var result = builder.GetBuildResult();
            if (result.Outcome != TessellatedShapeBuilderOutcome.Solid) return false;
            var solids = result.GetGeometricalObjects().OfType<Solid>().Where(s => s.Volume > 1e-9).ToList();
            if (solids.Count == 0) return false;

            var fm = fdoc.FamilyManager;
            foreach (var solid in solids)
            {
                // Each closed solid becomes its own free-form element; a failure to set its
                // material is ignored and leaves it without one.
                var form = FreeFormElement.Create(fdoc, solid);
                if (material != ElementId.InvalidElementId)
                {
                    try { form.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM)?.Set(material); } catch { }
                }
                if (show != null)
                {
                    var visible = form.get_Parameter(BuiltInParameter.IS_VISIBLE_PARAM);
                    if (visible != null) fm.AssociateElementParameterToFamilyParameter(visible, show);
                }
            }
            return true;
        }

        // A look that does not close into a solid is saved as a generic model
        // family of its own, built as a direct shape.
        static void SaveShape(Application app, string rft, ShapeDto def,
            Dictionary<string, ElementId> mats, string path)
        {
            // Exceptions are not caught here and reach Build's handler; finally closes the family
            // document without saving either way.
            var fdoc = app.NewFamilyDocument(rft);
            try
            {
                using (var tx = new Transaction(fdoc, "CAM look"))
                {
                    tx.Start();
                    Preprocessor.Attach(tx);
                    var materials = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
                    // Only a material known to the project map is created, under the same name, in
                    // the look family.
                    if (def.Material != null && mats.ContainsKey(def.Material))
                    {
                        try { materials[def.Material] = Material.Create(fdoc, def.Material); } catch { }
                    }
                    // Kept as a generic model direct shape built by Rebuild.Build from the same
                    // vertex and triangle data.
                    DirectShape.CreateElement(fdoc, new ElementId(BuiltInCategory.OST_GenericModel))
                        .SetShape(Rebuild.Build(def, materials));
                    Preprocessor.Commit(tx);
                }
                Rebuild.Purge(fdoc);
                fdoc.SaveAs(path, new SaveAsOptions { OverwriteExistingFile = true, Compact = true, MaximumBackups = 1 });
            }
            finally
            {
                fdoc.Close(false);
            }
        }

        /// <summary>
        /// Per-type data gathered before the family exists; Def is null for openings without a
        /// look, and Members are the openings mapped to the type once it is loaded.
        /// </summary>
        class TypeInfo
        {
            public string Name;
            public string Def;
            public double Width;
            public double Height;
            public List<OpeningDto> Members;
            public List<FamParamDto> FamParams;
        }
    }
}
