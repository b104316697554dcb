/*
 * Reads the views, view templates, schedules, annotations, areas, line styles, reference planes
 * and sheets of a Revit document into plain DTOs keyed by source element ids, and builds them
 * again in another document. Read makes a single pass per element kind, and hangs notes, tags,
 * lines, regions, paths and dimensions on the DTO of the view that owns them. Build runs separate
 * transactions in a fixed order: templates, views, areas, line styles and reference planes, then
 * Annotate, then sheets. Later stages find earlier results through a local map of built views and
 * the shared Rebuild.NewIds map from source ids to new ids. Dimensions are matched to faces again
 * by normals and witness points, and are then checked against the source values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Cam.Downgrade
{
    // Views, templates, schedules, annotations, areas and sheets of a model
    // are read into plain data and built again in another document, in an
    // order in which each part finds what it depends on.

    public static class Docs
    {
        // ---- writing what is known down, and building it again

        static P Pt(XYZ p) { return new P(p.X, p.Y, p.Z); }
        // Why items were skipped while reading and why they failed while
        // building, counted by reason, so a report can say which it was.
        public static readonly Dictionary<string, int> SkipWhy
            = new Dictionary<string, int>();
        /// <summary>
        /// Filled through Count while building, keyed by a short reason text. SkipWhy is filled
        /// through Skip, which only Read calls. Both dictionaries are static, so every call of Read
        /// or Build adds to the same counts.
        /// </summary>
        public static readonly Dictionary<string, int> Why
            = new Dictionary<string, int>();
        /// <summary>
        /// Adds one to the count for reason k in Why. TryGetValue leaves n at 0 for a key not seen
        /// yet, so the first call for a reason stores 1.
        /// </summary>
        internal static void Count(string k)
        {
            int n;
            Why.TryGetValue(k, out n);
            Why[k] = n + 1;
        }

        /// <summary>
        /// Adds one to the count for reason k in SkipWhy, in the same way as Count. Read calls it
        /// for skipped dimensions and also for "check:" entries, which record whether a source face
        /// was found at its witness point.
        /// </summary>
        static void Skip(string k)
        {
            int n;
            SkipWhy.TryGetValue(k, out n);
            SkipWhy[k] = n + 1;
        }
        /// <summary>
        /// Keeps only lines and arcs. An arc also stores the point at normalized parameter 0.5, so
        /// C can rebuild it through three points. Any other curve kind gives null, and each caller
        /// then drops that curve, or, for filled regions, the whole region.
        /// </summary>
        static CurveDto Cv(Curve c)
        {
            if (c == null) return null;
            var d = new CurveDto
            {
                Start = Pt(c.GetEndPoint(0)),
                End = Pt(c.GetEndPoint(1)),
            };
            // The Arc test comes first because the fall-through rejects everything that is not a
            // Line. A line therefore leaves Mid null, and C reads that null as "straight".
            if (c is Arc) d.Mid = Pt(c.Evaluate(0.5, true));
            else if (!(c is Line)) return null;
            return d;
        }

        /// <summary>
        /// Reverses Cv. A stored mid point means an arc through start, end and that point.
        /// Otherwise the DTO becomes a bound line between its two ends.
        /// </summary>
        static Curve C(CurveDto d) => d.Mid != null
            ? Arc.Create(X(d.Start), X(d.End), X(d.Mid))
            : Line.CreateBound(X(d.Start), X(d.End));
        static XYZ X(P p) => new XYZ(p.X, p.Y, p.Z);

        /// <summary>
        /// Stores Min and Max as they are, in the box's own coordinates, together with its
        /// transform flattened to twelve numbers: origin, then BasisX, BasisY and BasisZ, three
        /// components each. A null box gives null.
        /// </summary>
        static BoxDto Box(BoundingBoxXYZ b)
        {
            if (b == null) return null;
            var t = b.Transform;
            return new BoxDto
            {
                Min = Pt(b.Min),
                Max = Pt(b.Max),
                Tf = new List<double>
                {
                    t.Origin.X, t.Origin.Y, t.Origin.Z,
                    t.BasisX.X, t.BasisX.Y, t.BasisX.Z,
                    t.BasisY.X, t.BasisY.Y, t.BasisY.Z,
                    t.BasisZ.X, t.BasisZ.Y, t.BasisZ.Z,
                },
            };
        }

        /// <summary>
        /// Reverses the other Box. Tf must hold the twelve values in the order the writer used,
        /// with index 0 to 2 for the origin and 9 to 11 for BasisZ. Min and Max come back unchanged
        /// in the box's local frame.
        /// </summary>
        static BoundingBoxXYZ Box(BoxDto d)
        {
            var a = d.Tf;
            var t = Transform.Identity;
            t.Origin = new XYZ(a[0], a[1], a[2]);
            t.BasisX = new XYZ(a[3], a[4], a[5]);
            t.BasisY = new XYZ(a[6], a[7], a[8]);
            t.BasisZ = new XYZ(a[9], a[10], a[11]);
            return new BoundingBoxXYZ { Transform = t, Min = X(d.Min), Max = X(d.Max) };
        }

        // Reads views and view templates, notes, tags, areas and area lines,
        // line styles, reference planes, detail lines, paths of travel,
        // filled regions, dimensions, room tags and sheets.
        public static DocsDto Read(Document doc)
        {
            // The result collects views and templates first. Notes, tags, lines, regions, paths
            // and dimensions are then attached to those view DTOs, so the view pass must run
            // before the annotation passes.
            var d = new DocsDto();
            // Only model and annotation categories are tested for hidden state, both for templates
            // and for views. Build filters categories by the same two types when it restores
            // visibility.
            var cats = doc.Settings.Categories.Cast<Category>()
                .Where(c => c.CategoryType == CategoryType.Model
                         || c.CategoryType == CategoryType.Annotation).ToList();

            // All views, templates and schedules among them, are read in one pass. Each view has
            // its own try, so a failing view is only logged and the next one is still read.
            var views = new FilteredElementCollector(doc).OfClass(typeof(View))
                .Cast<View>().ToList();
            int vi = 0;
            foreach (var v in views)
            {
                Log.Tick(vi++, views.Count);
                try
                {
                // Templates go to d.Templates and not d.Views, so byId below never holds them, and
                // annotations owned by a template are never read.
                if (v.IsTemplate)
                {
                    // A template keeps its kind, scale, detail level, display
                    // style, parts visibility and the categories it hides.
                    string kind = v.ViewType == ViewType.FloorPlan ? "FloorPlan"
                        : v.ViewType == ViewType.CeilingPlan ? "CeilingPlan"
                        : (v.ViewType == ViewType.Section || v.ViewType == ViewType.Elevation) ? "Section"
                        : v.ViewType == ViewType.ThreeD ? "ThreeD"
                        : null;
                    // Any other template kind, such as an area plan or schedule template, is
                    // dropped. Elevation templates are stored under the kind "Section", so Build
                    // makes them as section templates.
                    if (kind == null) continue;
                    var t = new ViewDto
                    {
                        Id = v.Id.Value, Name = v.Name, Kind = kind, IsTemplate = true,
                        Scale = v.Scale, Detail = (int)v.DetailLevel, Style = (int)v.DisplayStyle,
                    };
                    // PartsVisibility can throw on views that do not support it. The field then
                    // keeps the DTO's default value, and Build only applies a value of 0 or more.
                    try { t.PartsVis = (int)v.PartsVisibility; } catch { }
                    foreach (var c in cats)
                        try { if (v.CanCategoryBeHidden(c.Id) && v.GetCategoryHidden(c.Id)) t.Hidden.Add(c.Id.Value); } catch { }
                    d.Templates.Add(t);
                    continue;
                }
                // TemplateId is recorded only when a real template is assigned. Build looks it up
                // in its own map of templates it has made.
                var vd = new ViewDto { Id = v.Id.Value, Name = v.Name };
                if (v.ViewTemplateId != null && v.ViewTemplateId != ElementId.InvalidElementId)
                    vd.TemplateId = v.ViewTemplateId.Value;
                // Chooses the stored kind. The default case skips every other view type, sheets
                // and drafting views among them, so none of their annotations are read either.
                // Sheets are read separately at the end of Read.
                switch (v.ViewType)
                {
                    case ViewType.FloorPlan: vd.Kind = "FloorPlan"; break;
                    case ViewType.CeilingPlan: vd.Kind = "CeilingPlan"; break;
                    case ViewType.AreaPlan:
                        vd.Kind = "AreaPlan";
                        // The scheme is kept by name. Build falls back to the first scheme in the
                        // target document when no scheme has that name.
                        vd.Scheme = (v as ViewPlan)?.AreaScheme?.Name;
                        break;
                    case ViewType.Section: vd.Kind = "Section"; break;
                    case ViewType.Elevation: vd.Kind = "Elevation"; break;
                    case ViewType.ThreeD: vd.Kind = "ThreeD"; break;
                    case ViewType.Schedule:
                        vd.Kind = "Schedule"; break;
                    default: continue;
                }

                // Area plans are ViewPlans too, so they also get LevelId. A plan with no
                // generating level is dropped, because Build needs a level to create it.
                if (v is ViewPlan p)
                {
                    if (p.GenLevel == null) continue;
                    vd.LevelId = p.GenLevel.Id.Value;
                }
                if (v is ViewSchedule s)
                {
                    // Key, title block revision and internal keynote schedules
                    // are left out.
                    if (s.IsTitleblockRevisionSchedule || s.IsInternalKeynoteSchedule
                        || s.Definition.IsKeySchedule)
                        continue;
                    // A material takeoff is "takeoff" whatever its category. Otherwise a category
                    // id of -2003100 gives "sheetlist", -2000279 gives "viewlist", and anything
                    // else gives "regular". Build picks a different ViewSchedule factory for each
                    // of these.
                    vd.CategoryId = s.Definition.CategoryId.Value;
                    vd.ScheduleKind = s.Definition.IsMaterialTakeoff ? "takeoff"
                        : vd.CategoryId == -2003100 ? "sheetlist"
                        : vd.CategoryId == -2000279 ? "viewlist"
                        : "regular";
                    // Fields and FieldIds are parallel lists with one entry per field index. Build
                    // pairs them by index, so both must grow together on every pass of this loop.
                    for (int i = 0; i < s.Definition.GetFieldCount(); i++)
                    {
                        var f = s.Definition.GetField(i);
                        vd.Fields.Add(f.GetName());
                        // The parameter id next to the name, so a built-in
                        // parameter can be found again by its id.
                        long pid = 0;
                        // pid stays 0 when the field has no parameter id or reading it throws.
                        // Build only searches by id when the id is negative, so 0 means the field
                        // is matched by name alone.
                        try { pid = f.ParameterId?.Value ?? 0; } catch { }
                        vd.FieldIds.Add(pid);
                    }
                    // Schedules stop here. No scale, crop, style or hidden categories are recorded
                    // for them, and Build also skips those settings for schedules.
                    d.Views.Add(vd);
                    continue;
                }

                // Graphic settings of plans, sections, elevations and 3D views. Build writes each
                // one back in its own try.
                vd.Scale = v.Scale;
                vd.Detail = (int)v.DetailLevel;
                vd.ViewDir = Pt(v.ViewDirection);
                vd.Style = (int)v.DisplayStyle;
                try { vd.PartsVis = (int)v.PartsVisibility; } catch { }
                foreach (var c in cats)
                    try { if (v.CanCategoryBeHidden(c.Id) && v.GetCategoryHidden(c.Id)) vd.Hidden.Add(c.Id.Value); }
                    catch { }

                // The far clip offset is stored only when the parameter exists and holds a value.
                // Build reapplies it only on an elevation made from a marker, and only when it is
                // above 0.
                var fc = v.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR);
                if (fc != null && fc.HasValue) vd.FarClip = fc.AsDouble();
                vd.CropOn = v.CropBoxActive;
                // The crop box is kept in its local frame with its transform. This lets Elevation
                // and section creation rebuild the same box in model space.
                vd.Crop = Box(v.CropBox);

                // A 3D view keeps its eye, up and forward vectors and whether it is a perspective.
                // The section box is stored only while it is active.
                if (v is View3D v3)
                {
                    var o = v3.GetOrientation();
                    vd.Eye = Pt(o.EyePosition);
                    vd.Up = Pt(o.UpDirection);
                    vd.Forward = Pt(o.ForwardDirection);
                    vd.Perspective = v3.IsPerspective;
                    if (v3.IsSectionBoxActive) vd.SectionBox = Box(v3.GetSectionBox());
                }
                d.Views.Add(vd);
                }
                catch (Exception e) { Log.Add($"view {v.Id}: {e.Message}"); }
            }

            // Notes and tags hang on the view that owns them.
            Log.Stage("read notes and tags");
            // Maps each kept view's source id to its DTO. Every later pass skips elements whose
            // owner view is not in this map, such as those in templates, sheets, unsupported views
            // or views that failed to read.
            var byId = d.Views.ToDictionary(x => x.Id);
            // Text notes keep their text, the name of their type, their point and their width.
            // Build matches the type by name and falls back to the default note type.
            foreach (TextNote n in new FilteredElementCollector(doc).OfClass(typeof(TextNote)))
            {
                try
                {
                    if (!byId.TryGetValue(n.OwnerViewId.Value, out var vd)) continue;
                    vd.Notes.Add(new NoteDto
                    {
                        Text = n.Text, Type = doc.GetElement(n.GetTypeId())?.Name,
                        Point = Pt(n.Coord), Width = n.Width,
                    });
                }
                catch { }
            }
            // Tags keep the source id of what they tag and their head position. Build finds the
            // tagged element again through Rebuild.NewIds, so the tag only comes back if that
            // element was rebuilt under its source id.
            foreach (IndependentTag t in new FilteredElementCollector(doc).OfClass(typeof(IndependentTag)))
            {
                try
                {
                    if (!byId.TryGetValue(t.OwnerViewId.Value, out var vd)) continue;
                    var tagIds = t.GetTaggedLocalElementIds();
                    // Tags on none or on several local elements are dropped, so Target always
                    // names exactly one element.
                    if (tagIds.Count != 1) continue;
                    // Cat is used only for diagnostics. It combines the category name, or "?",
                    // with the element's class name, and Annotate counts it when the target was
                    // not rebuilt.
                    var el = doc.GetElement(tagIds.First());
                    vd.Tags.Add(new TagDto
                    {
                        Target = tagIds.First().Value, Head = Pt(t.TagHeadPosition),
                        Leader = t.HasLeader,
                        Vertical = t.TagOrientation == TagOrientation.Vertical,
                        Cat = (el?.Category?.Name ?? "?") + "/" + el?.GetType().Name,
                    });
                }
                catch { }
            }

            // Areas with their boundary loops and a point inside them, and
            // the area boundary lines of every area plan.
            Log.Stage("read areas");
            // Areas keep their scheme name, name, number, level, area, area type and boundary
            // loops. Build places each area from the stored point, so that point must lie inside
            // the loops.
            foreach (var el in new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Areas).WhereElementIsNotElementType())
            {
                try
                {
                    // Unplaced areas, areas of zero or negative size, and areas without a point
                    // location are skipped.
                    if (!(el is Area a) || a.Area <= 0 || !(a.Location is LocationPoint lp)) continue;
                    var dto = new AreaDto
                    {
                        Id = a.Id.Value, Scheme = a.AreaScheme?.Name,
                        Name = a.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString(),
                        Number = a.Number, LevelId = a.LevelId.Value,
                        Point = Pt(lp.Point), Area = a.Area,
                        AreaType = a.get_Parameter(BuiltInParameter.AREA_TYPE)?.AsInteger() ?? -1,
                    };
                    // Each boundary loop is turned into curve DTOs. Segments that are not lines or
                    // arcs are left out of their loop, and a loop with no curves left is not kept.
                    foreach (var loop in a.GetBoundarySegments(new SpatialElementBoundaryOptions()))
                    {
                        var curves = new List<CurveDto>();
                        foreach (var s in loop) { var c = Cv(s.GetCurve()); if (c != null) curves.Add(c); }
                        if (curves.Count > 0) dto.Loops.Add(curves);
                    }
                    // The location point is replaced by a point that Spatial.InsidePoint finds
                    // within the loops, when it returns one. Otherwise the area's own location
                    // point is kept.
                    var inside = Spatial.InsidePoint(dto.Loops, dto.Point);
                    if (inside != null) dto.Point = inside;
                    d.Areas.Add(dto);
                }
                catch { }
            }
            // A boundary line can be returned by the collectors of several area plans. The set
            // keeps each line id once, under the scheme and level of the first plan that returned
            // it.
            var areaSeen = new HashSet<long>();
            foreach (var pl in new FilteredElementCollector(doc).OfClass(typeof(ViewPlan))
                .Cast<ViewPlan>().Where(x => !x.IsTemplate
                    && x.ViewType == ViewType.AreaPlan && x.AreaScheme != null && x.GenLevel != null))
            {
                try
                {
                    // The collector is scoped to the plan view, so it returns the area scheme
                    // lines seen in that view.
                    foreach (var el in new FilteredElementCollector(doc, pl.Id)
                        .OfCategory(BuiltInCategory.OST_AreaSchemeLines)
                        .WhereElementIsNotElementType())
                    {
                        if (!(el is CurveElement c)) continue;
                        if (!areaSeen.Add(el.Id.Value)) continue;
                        var cv = Cv(c.GeometryCurve);
                        if (cv != null) d.AreaLines.Add(new AreaLineDto
                        {
                            Scheme = pl.AreaScheme.Name, LevelId = pl.GenLevel.Id.Value, Curve = cv,
                        });
                    }
                }
                catch { }
            }

            // The line styles, the reference planes and the detail lines.
            Log.Stage("read line styles");
            // Line styles are the subcategories of the Lines category. An invalid color is stored
            // as 0,0,0, a missing weight as 1, and a pattern that is not a LinePatternElement as a
            // null name. The whole loop shares one try, so one failure ends the reading of the
            // remaining styles.
            try
            {
                foreach (Category sub in doc.Settings.Categories[BuiltInCategory.OST_Lines].SubCategories)
                {
                    var col = sub.LineColor;
                    var pat = doc.GetElement(sub.GetLinePatternId(GraphicsStyleType.Projection))
                        as LinePatternElement;
                    d.LineStyles.Add(new LineStyleDto
                    {
                        Name = sub.Name,
                        R = col.IsValid ? col.Red : (byte)0, G = col.IsValid ? col.Green : (byte)0,
                        B = col.IsValid ? col.Blue : (byte)0,
                        Weight = sub.GetLineWeight(GraphicsStyleType.Projection) ?? 1,
                        Pattern = pat?.Name,
                    });
                }
            }
            catch { }
            // Each plane keeps its two ends and a cut vector. Cut is the normal crossed with the
            // direction from the free end to the bubble end, so it lies in the plane. For example,
            // normal (1,0,0), free end (0,0,0) and bubble end (0,1,0) give dir (0,1,0) and Cut
            // (0,0,1).
            foreach (var rp in new FilteredElementCollector(doc).OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>())
            {
                try
                {
                    var dir = (rp.BubbleEnd - rp.FreeEnd).Normalize();
                    d.RefPlanes.Add(new RefPlaneDto
                    {
                        Id = rp.Id.Value, Name = rp.Name,
                        Bubble = Pt(rp.BubbleEnd), Free = Pt(rp.FreeEnd),
                        Cut = Pt(rp.Normal.CrossProduct(dir)),
                    });
                }
                catch { }
            }
            // Only detail curves owned by a kept view are read; model curves fail the DetailCurve
            // test. Their source ids are kept so that rebuilt dimensions can find the new lines
            // through Rebuild.NewIds.
            foreach (var el in new FilteredElementCollector(doc)
                .OfClass(typeof(CurveElement)).Cast<CurveElement>())
            {
                try
                {
                    if (!(el is DetailCurve) || el.OwnerViewId == null
                        || !byId.TryGetValue(el.OwnerViewId.Value, out var vd)) continue;
                    var c = Cv(el.GeometryCurve);
                    if (c != null) vd.Lines.Add(new DetailLineDto
                    {
                        Id = el.Id.Value, Curve = c, Style = el.LineStyle?.Name,
                    });
                }
                catch { }
            }

            // Paths of travel: two points and their waypoints.
            foreach (var pot in new FilteredElementCollector(doc)
                .OfClass(typeof(Autodesk.Revit.DB.Analysis.PathOfTravel))
                .Cast<Autodesk.Revit.DB.Analysis.PathOfTravel>())
            {
                try
                {
                    // A path keeps its start, its end and its waypoints in order. Annotate inserts
                    // the waypoints at the same indices.
                    if (!byId.TryGetValue(pot.OwnerViewId.Value, out var vd)) continue;
                    vd.Travel.Add(new TravelDto
                    {
                        Id = pot.Id.Value, Start = Pt(pot.PathStart), End = Pt(pot.PathEnd),
                        Waypoints = pot.GetWaypoints().Select(Pt).ToList(),
                    });
                }
                catch { }
            }
            // Filled regions: their loops and the name of their type; a region
            // with a curve that is neither a line nor an arc is left out.
            foreach (var fr in new FilteredElementCollector(doc).OfClass(typeof(FilledRegion))
                .Cast<FilledRegion>())
            {
                try
                {
                    // dto becomes null as soon as a curve of any loop cannot be stored. For
                    // example, a region whose second loop holds a spline is dropped whole, even
                    // though its first loop was fine.
                    if (!byId.TryGetValue(fr.OwnerViewId.Value, out var vd)) continue;
                    var dto = new RegionDto { Type = doc.GetElement(fr.GetTypeId())?.Name };
                    foreach (var loop in fr.GetBoundaries())
                    {
                        var curves = new List<CurveDto>();
                        foreach (var crv in loop)
                        {
                            var c = Cv(crv);
                            if (c == null) { curves = null; break; }
                            curves.Add(c);
                        }
                        // The break leaves the loop over boundaries with dto null, so the Count
                        // test below is never reached for a rejected region.
                        if (curves == null) { dto = null; break; }
                        dto.Loops.Add(curves);
                    }
                    if (dto != null && dto.Loops.Count > 0) vd.Regions.Add(dto);
                }
                catch { }
            }

            // Dimensions: each reference is kept as the element it is on and
            // whatever finds it again in the copy.
            Log.Stage("read dimensions");
            foreach (var el in new FilteredElementCollector(doc)
                .OfClass(typeof(Dimension)).Cast<Dimension>())
            {
                try
                {
                    // Dimensions not owned by a kept view are ignored outright. Rejected ones in
                    // kept views raise the view's DimsSkipped count, which Annotate later adds to
                    // the loss tally.
                    if (el.OwnerViewId == null || !byId.TryGetValue(el.OwnerViewId.Value, out var vd)) continue;
                    if (el is SpotDimension spot)
                    {
                        // A spot elevation or coordinate: the element it stands
                        // on, the point, and the face's normal where there is one.
                        // Other spot styles are skipped.
                        var style = (doc.GetElement(el.GetTypeId()) as DimensionType)?.StyleType;
                        // Only spot elevations and spot coordinates are kept. The style of the
                        // dimension's type decides which one it is, and Annotate uses the matching
                        // factory.
                        bool coord = style == DimensionStyleType.SpotCoordinate;
                        // A spot must have a known elevation or coordinate style, exactly one
                        // reference and an origin. For example, a spot slope is skipped and
                        // counted as "spot SpotSlope".
                        if ((style != DimensionStyleType.SpotElevation && !coord)
                            || el.References == null || el.References.Size != 1 || el.Origin == null)
                        {
                            vd.DimsSkipped++;
                            Skip("spot "
                                + (style.HasValue ? style.Value.ToString() : "?"));
                            continue;
                        }
                        // The single reference's element is the host. Annotate finds it again
                        // through Rebuild.NewIds and then searches its faces for the stored point.
                        var rf = el.References[0];
                        var host = doc.GetElement(rf.ElementId);
                        if (host == null)
                        {
                            vd.DimsSkipped++;
                            Skip("spot on nothing");
                            continue;
                        }
                        // The face's normal, read only on elements that are not
                        // family instances.
                        P fn = null;
                        try
                        {
                            // For family instances fn stays null, and FaceAt then accepts a face
                            // in any direction that contains the point.
                            if (!(host is FamilyInstance)
                                && host.GetGeometryObjectFromReference(rf) is PlanarFace pf)
                                fn = Pt(pf.FaceNormal);
                        }
                        catch { }
                        // A non-null Kind is how Annotate tells a spot from a linear dimension.
                        var sp = new DimDto
                        {
                            Kind = coord ? "spotcoord" : "spotelev",
                            Type = doc.GetElement(el.GetTypeId())?.Name,
                            Origin = Pt(el.Origin), Leader = el.HasLeader,
                        };
                        // If the leader end cannot be read, the text position stands in for it.
                        // Annotate also falls back: the end defaults to the origin, and the bend
                        // defaults to the end.
                        try { sp.End = Pt(el.LeaderEndPosition); } catch { }
                        try { sp.Bend = Pt(spot.LeaderShoulderPosition); } catch { }
                        if (sp.End == null) try { sp.End = Pt(el.TextPosition); } catch { }
                        // Refs, FaceN, FaceP, FiRef and Stable are parallel lists, and index i
                        // always describes reference i. A spot fills one slot of each. FiRef -4
                        // marks a spot's slot, which the removal diagnostic in Annotate prints.
                        sp.Refs.Add(host.Id.Value);
                        sp.FaceN.Add(fn);
                        sp.FaceP.Add(Pt(el.Origin));
                        sp.FiRef.Add(-4);
                        sp.Stable.Add(null);
                        try
                        {
                            // The number is kept when Revit gives one; otherwise the shown text is
                            // kept. Annotate compares numbers within a tolerance but compares
                            // texts exactly.
                            if (el.Value.HasValue) sp.Values = new List<double> { el.Value.Value };
                            else sp.ValueText = el.ValueString;
                        }
                        catch { }
                        vd.Dims.Add(sp);
                        continue;
                    }
                    // Only straight dimensions with at least two references are kept. For other
                    // shapes the skip reason names the shape, for example "not straight: "
                    // followed by the DimensionShape value.
                    var line = el.Curve as Line;
                    if (line == null || el.References == null || el.References.Size < 2)
                    {
                        vd.DimsSkipped++;
                        Skip(el.Curve is Line ? "fewer than two references"
                            : "not straight: " + el.DimensionShape.ToString());
                        continue;
                    }
                    var dto = new DimDto { Type = doc.GetElement(el.GetTypeId())?.Name };
                    // The witness point of each reference, from the segments'
                    // origins and values; null where a value is missing or the
                    // count does not match the references.
                    List<XYZ> wit = null;
                    var refs = el.References.Cast<Reference>().ToList();
                    try
                    {
                        var ax = line.Direction;
                        // A single-segment dimension spans its value centred on its origin. For
                        // example, origin (5,0,0), direction (1,0,0) and value 4 give witness
                        // points (3,0,0) and (7,0,0).
                        if (el.NumberOfSegments == 0 && el.Value.HasValue && el.Origin != null)
                        {
                            // A single dimension's witness points lie half its value either side of its origin.
                            wit = new List<XYZ> { el.Origin - ax * (el.Value.Value / 2),
                                                   el.Origin + ax * (el.Value.Value / 2) };
                        }
                        // In a chain, the first segment gives the first witness point and every
                        // segment adds its end. For example, segments with origins at x = 1 and x
                        // = 4 and values 2 and 4 give points at 0, 2 and 6, which is three points
                        // for three references.
                        if (el.NumberOfSegments > 0)
                        {
                            wit = new List<XYZ>();
                            foreach (DimensionSegment sg in el.Segments)
                            {
                                if (!sg.Value.HasValue) { wit = null; break; }
                                if (wit.Count == 0) wit.Add(sg.Origin - ax * (sg.Value.Value / 2));
                                wit.Add(sg.Origin + ax * (sg.Value.Value / 2));
                            }
                        }
                        // The witness points are used only when there is one per reference. Each
                        // surface reference is then tried against the point at its own index (lo)
                        // and at the mirrored index (hi), with FaceRef accepting either facing
                        // within 0.01 ft. On a tie the order is kept.
                        if (wit != null && wit.Count == refs.Count)
                        {
                            // The points may run opposite to the references; they
                            // are reversed where more faces are found that way.
                            int lo = 0, hi = 0;
                            for (int i = 0; i < refs.Count; i++)
                            {
                                var e = doc.GetElement(refs[i].ElementId);
                                if (e != null && refs[i].ElementReferenceType == ElementReferenceType.REFERENCE_TYPE_SURFACE)
                                {
                                    if (FaceRef(e, ax, wit[i], true) != null) lo++;
                                    if (FaceRef(e, ax, wit[refs.Count - 1 - i], true) != null) hi++;
                                }
                            }
                            if (hi > lo) wit.Reverse();
                        }
                        else wit = null;
                    }
                    catch { wit = null; }
                    // Each reference is sorted into a kind that FiRef records: -1 found by the
                    // element itself, 0 or more a named family reference, -2 a face found by
                    // direction and witness point, -3 only a stable string. The first reference
                    // that fits no kind rejects the whole dimension.
                    bool ok = true;
                    string why = null;
                    foreach (var rf in refs)
                    {
                        var host = doc.GetElement(rf.ElementId);
                        // Refs gains exactly one entry per accepted reference, and the loop breaks
                        // on the first rejected one. slot therefore equals the index of rf in
                        // refs, which keeps wit[slot] lined up with this reference.
                        int slot = dto.Refs.Count;
                        // The stable form of a reference on a host, without the
                        // host's unique id, so it can be rebuilt on the copy.
                        string stable = null;
                        // A stable representation starts with the host's UniqueId. Only the rest
                        // is kept, so Annotate can put the new element's UniqueId in front of it
                        // and parse a reference on the copy.
                        if (host is HostObject)
                        {
                            try
                            {
                                var r = rf.ConvertToStableRepresentation(doc);
                                if (r.StartsWith(host.UniqueId)) stable = r.Substring(host.UniqueId.Length);
                            }
                            catch { }
                        }
                        // Stable and At get one entry for every reference, whichever branch below
                        // accepts it, so they stay parallel with Refs.
                        dto.Stable.Add(stable);
                        // At is null for every reference when no witness points were derived.
                        // LineRef then cannot choose an end of a detail line that runs along the
                        // dimension.
                        dto.At.Add(wit != null ? Pt(wit[slot]) : null);
                        // fir stays NotAReference unless the host is a family instance and
                        // GetReferenceType succeeds. The family branch below therefore only
                        // matches named references such as Left or CenterFrontBack.
                        var fir = FamilyInstanceReferenceType.NotAReference;
                        if (host is FamilyInstance fi)
                            try { fir = fi.GetReferenceType(rf); } catch { }
                        // A grid, a level or a reference plane is found again by
                        // its own reference.
                        if ((host is Grid || host is Level || host is ReferencePlane)
                            && (rf.ElementReferenceType == ElementReferenceType.REFERENCE_TYPE_NONE
                             || rf.ElementReferenceType == ElementReferenceType.REFERENCE_TYPE_SURFACE))
                        { dto.Refs.Add(host.Id.Value); dto.FaceN.Add(null); dto.FaceP.Add(null); dto.FiRef.Add(-1); }
                        // A line drawn in the view, likewise.
                        else if (host is DetailCurve && rf.ElementReferenceType == ElementReferenceType.REFERENCE_TYPE_LINEAR)
                        { dto.Refs.Add(host.Id.Value); dto.FaceN.Add(null); dto.FaceP.Add(null); dto.FiRef.Add(-1); }
                        else if ((host is Wall || host is Floor)
                            && rf.ElementReferenceType == ElementReferenceType.REFERENCE_TYPE_SURFACE
                            && host.GetGeometryObjectFromReference(rf) is PlanarFace sf1)
                        { dto.Refs.Add(host.Id.Value); dto.FaceN.Add(Pt(sf1.FaceNormal)); dto.FaceP.Add(Pt(sf1.Origin)); dto.FiRef.Add(-1); }
                        // A family instance's named reference is taken as such.
                        else if (host is FamilyInstance
                            && fir != FamilyInstanceReferenceType.NotAReference
                            && fir != FamilyInstanceReferenceType.StrongReference
                            && fir != FamilyInstanceReferenceType.WeakReference)
                        { dto.Refs.Add(host.Id.Value); dto.FaceN.Add(null); dto.FaceP.Add(null); dto.FiRef.Add((int)fir); }
                        // Any other face: by the dimension's direction and the
                        // witness point, a face on either side being accepted.
                        else if (host != null && rf.ElementReferenceType == ElementReferenceType.REFERENCE_TYPE_SURFACE && wit != null)
                        {
                            // The "check:" entry counts, for diagnostics only, whether FaceRef
                            // finds the source face at the witness point. The reference is kept
                            // either way. FaceN stores the dimension's direction and FaceP the
                            // witness point, and FiRef -2 tells Annotate to accept a face pointing
                            // either way.
                            Skip("check: source face " + (FaceRef(host, line.Direction, wit[slot], true) == null ? "NOT found at witness position" : "found at witness position"));
                            dto.Refs.Add(host.Id.Value); dto.FaceN.Add(Pt(line.Direction)); dto.FaceP.Add(Pt(wit[slot])); dto.FiRef.Add(-2);
                        }
                        // A host whose reference has a stable form.
                        else if (host is HostObject && stable != null)
                        { dto.Refs.Add(host.Id.Value); dto.FaceN.Add(null); dto.FaceP.Add(null); dto.FiRef.Add(-3); }
                        else { ok = false; why = (host?.GetType().Name ?? "none") + "/" + rf.ElementReferenceType.ToString(); break; }
                    }
                    // One unplaceable reference skips the whole dimension, and its reason, such as
                    // "Wall/REFERENCE_TYPE_EDGE", is counted.
                    if (!ok) { vd.DimsSkipped++; Skip(why); continue; }
                    // Values become null when any segment has no value or reading throws. A linear
                    // dimension with null Values has no ValueText either, so Annotate has nothing
                    // to compare and counts it as made.
                    try
                    {
                        if (el.NumberOfSegments == 0)
                        {
                            if (el.Value.HasValue) dto.Values = new List<double> { el.Value.Value };
                        }
                        else if (el.NumberOfSegments > 0)
                        {
                            dto.Values = new List<double>();
                            foreach (DimensionSegment sg in el.Segments)
                            {
                                if (!sg.Value.HasValue) { dto.Values = null; break; }
                                dto.Values.Add(sg.Value.Value);
                            }
                        }
                    }
                    catch { dto.Values = null; }
                    // The dimension line, ten feet either side of its origin.
                    var o = line.Origin;
                    // A and B give Annotate both the dimension line and its direction. For
                    // example, origin (0,0,0) and direction (1,0,0) give A (-10,0,0) and B
                    // (10,0,0).
                    var u = line.Direction;
                    dto.A = Pt(o - u * 10);
                    dto.B = Pt(o + u * 10);
                    vd.Dims.Add(dto);
                }
                catch { }
            }

            // Room tags carry the room they tag.
            foreach (var el in new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_RoomTags).WhereElementIsNotElementType())
            {
                try
                {
                    // Room tags keep the source id of their room. Annotate places them only if
                    // Rebuild.NewIds holds that id by then, and otherwise counts the tag as
                    // failed.
                    if (!(el is Autodesk.Revit.DB.Architecture.RoomTag tg) || tg.Room == null) continue;
                    if (!byId.TryGetValue(tg.OwnerViewId.Value, out var vd)) continue;
                    vd.Tags.Add(new TagDto
                    {
                        Target = tg.Room.Id.Value, Room = true,
                        Head = Pt(tg.TagHeadPosition), Leader = tg.HasLeader,
                    });
                }
                catch { }
            }

            // The sheets and what lies on them
            Log.Stage("read sheets");
            // Sheets keep their number, name, the views placed on them with their viewport box
            // centres, and their schedules with their points. Build places each one only if that
            // view or schedule was rebuilt.
            var sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>().ToList();
            int si = 0;
            foreach (var s in sheets)
            {
                Log.Tick(si++, sheets.Count);
                // Placeholder sheets are skipped.
                if (s.IsPlaceholder) continue;
                var sd = new SheetDto { Number = s.SheetNumber, Name = s.Name };
                foreach (var vpid in s.GetAllViewports())
                {
                    // Ids that do not resolve to a Viewport are skipped.
                    if (!(doc.GetElement(vpid) is Viewport vp)) continue;
                    sd.Views.Add(new PlacedDto { ViewId = vp.ViewId.Value, Point = Pt(vp.GetBoxCenter()) });
                }
                // The collector is scoped to the sheet's id, so it returns the schedule instances
                // on this sheet.
                foreach (ScheduleSheetInstance ssi in new FilteredElementCollector(doc, s.Id)
                    .OfClass(typeof(ScheduleSheetInstance)))
                {
                    // Title block revision schedules come with the title block.
                    if (ssi.IsTitleblockRevisionSchedule) continue;
                    sd.Schedules.Add(new PlacedDto { ViewId = ssi.ScheduleId.Value, Point = Pt(ssi.Point) });
                }
                d.Sheets.Add(sd);
            }

            return d;
        }


        // An elevation made from a marker placed over the lowest floor plan,
        // below the middle of the source's crop box, facing the source's view
        // direction (turned if no index faces it), cropped to its box.
        static bool Elevation(Document doc, ViewDto vd, ViewFamilyType fam, out View made, out string why)
        {
            // made stays null and why holds a short reason on every false return. Build discards
            // why and falls back to a section with the same box.
            made = null; why = null;
            if (fam == null) { why = "no elevation type"; return false; }
            // An elevation marker's views are created in a plan view, so the lowest floor plan by
            // level elevation is used. Without one no elevation can be made.
            var lowestPlan = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .Where(p => !p.IsTemplate && p.ViewType == ViewType.FloorPlan && p.GenLevel != null)
                .OrderBy(p => p.GenLevel.ProjectElevation).FirstOrDefault();
            if (lowestPlan == null) { why = "no plan view"; return false; }
            var box = Box(vd.Crop);
            // The centre of the crop box in its local X and Y, at its Max.Z, taken to model
            // coordinates through the box's transform.
            var mid = box.Transform.OfPoint(new XYZ((box.Min.X + box.Max.X) / 2,
                (box.Min.Y + box.Max.Y) / 2, box.Max.Z));
            // The marker goes at that centre's X and Y, at the elevation of the lowest plan's
            // level.
            var markerAt = new XYZ(mid.X, mid.Y, lowestPlan.GenLevel.ProjectElevation);
            var dir = X(vd.ViewDir).Normalize();
            ElevationMarker marker = null;
            try
            {
                // The marker is made at the source's scale, with a floor of 1.
                marker = ElevationMarker.CreateElevationMarker(doc, fam.Id, markerAt, Math.Max(1, vd.Scale));
                // Each free index of the four is tried, and a candidate is kept only if its
                // direction is within about 2.6 degrees of the source's (dot product above 0.999).
                // Every rejected candidate is deleted before the next index is tried.
                for (int i = 0; i < 4; i++)
                {
                    if (!marker.IsAvailableIndex(i)) continue;
                    var cand = marker.CreateElevation(doc, lowestPlan.Id, i);
                    if (cand.ViewDirection.DotProduct(dir) > 0.999) { made = cand; break; }
                    doc.Delete(cand.Id);
                }
                // The angle is signed in the XY plane, from the first elevation's direction to the
                // source's. For example, a = (0,1,0) and b = (1,0,0) give atan2(-1, 0), a quarter
                // turn clockwise, made about a vertical line through the marker.
                if (made == null)
                {
                    // The marker turned about its point until the first
                    // elevation faces the source's direction.
                    var cand = marker.CreateElevation(doc, lowestPlan.Id, 0);
                    var a = cand.ViewDirection; var b = dir;
                    double ang = Math.Atan2(a.X * b.Y - a.Y * b.X, a.X * b.X + a.Y * b.Y);
                    ElementTransformUtils.RotateElement(doc, marker.Id,
                        Line.CreateBound(markerAt, markerAt + XYZ.BasisZ), ang);
                    // After turning the marker, the candidate's direction is read again. If it
                    // still does not match, the whole marker is deleted and the method fails with
                    // "direction".
                    if (cand.ViewDirection.DotProduct(dir) > 0.999) made = cand;
                    else { why = "direction"; doc.Delete(marker.Id); return false; }
                }
                // A crop error only sets why; the method still returns true with the elevation
                // made.
                try { made.CropBoxActive = true; made.CropBox = box; }
                catch (Exception e) { why = "crop: " + e.Message; }
                // The stored far clip is applied only when it is above 0.
                if (vd.FarClip > 0)
                {
                    try { made.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR)?.Set(vd.FarClip); }
                    catch { }
                }
                return true;
            }
            catch (Exception e)
            {
                // Any other error deletes the marker, if it was made, and reports failure with the
                // exception's message.
                why = e.Message;
                if (marker != null && marker.IsValidObject) try { doc.Delete(marker.Id); } catch { }
                return false;
            }
        }

        // The reference to a face of an element by its normal and a point on
        // its plane, of the element itself or of its family geometry.
        static Reference FaceRef(Element el, XYZ n, XYZ p, bool either = false)
        {
            // The face's normal must match n within a dot product of 0.999, or match it in either
            // direction when either is set. The point must lie within 0.003 ft of the face's
            // plane, or 0.01 ft when either is set. Only the plane is tested, not the face's
            // extent, and the first face whose reference can be made wins.
            foreach (var f in PlanarFaces(el))
            {
                var d = f.Item2.DotProduct(n);
                // Either of the two facing directions where told to.
                if ((either ? Math.Abs(d) : d) <= 0.999) continue;
                if (Math.Abs((p - f.Item3).DotProduct(f.Item2)) >= (either ? 0.01 : 0.003)) continue;
                // A family face whose instance reference cannot be parsed gives null, and the
                // search moves on to the next face.
                var r = f.Item4(); if (r != null) return r;
            }
            return null;
        }

        // Of a detail line, its own reference when it runs across the
        // dimension; when it runs along it, the reference of the end at the
        // witness point, or none.
        static Reference LineRef(DetailCurve dc, XYZ dimDir, P at)
        {
            // A curve that is not a line, or that lies less than about 8 degrees from square to
            // the dimension (|dot| below 0.99), is referenced as a whole. A line running along the
            // dimension is referenced by the end nearer the witness point, and only if that end
            // lies within 0.01 ft of it along the dimension.
            var c = dc.GeometryCurve;
            if (c == null) return null;
            var ln = c as Line;
            if (ln == null || Math.Abs(ln.Direction.DotProduct(dimDir)) < 0.99) return c.Reference;
            if (at == null) return null;
            var w = X(at);
            // For example, with the dimension along X, a line from x = 0 to x = 5 and a witness
            // point at x = 5.005, end 1 is chosen, and 0.005 ft is within the tolerance.
            int end = Math.Abs((c.GetEndPoint(0) - w).DotProduct(dimDir))
                   <= Math.Abs((c.GetEndPoint(1) - w).DotProduct(dimDir)) ? 0 : 1;
            if (Math.Abs((c.GetEndPoint(end) - w).DotProduct(dimDir)) > 0.01) return null;
            return c.GetEndPointReference(end);
        }

        // The reference to a face of an element that has the normal n, where
        // given, and on which the point p lies.
        static Reference FaceAt(Element el, XYZ p, XYZ n)
        {
            // Used for spot dimensions. When n is given, the face's normal must match it within a
            // dot product of 0.99. The point must lie within 0.02 ft of the face's plane and
            // project onto the face itself within 0.02 ft.
            foreach (var f in PlanarFaces(el))
            {
                if (n != null && f.Item2.DotProduct(n) < 0.99) continue;
                if (Math.Abs((p - f.Item3).DotProduct(f.Item2)) > 0.02) continue;
                // The point must lie on the face itself, not only on its plane.
                XYZ q = f.Item5 == null ? p : f.Item5.Inverse.OfPoint(p);
                IntersectionResult near = null;
                try { near = f.Item1.Project(q); } catch { }
                // A point beyond the face's edges has no projection or a distant one, and that
                // face is passed over.
                if (near == null || near.Distance > 0.02) continue;
                var r = f.Item4(); if (r != null) return r;
            }
            return null;
        }

        // Every planar face of an element with its normal and origin in model
        // coordinates, a way to get its reference, and for family geometry the
        // instance's transform; such a face's reference is made through the
        // instance when asked for.
        static List<Tuple<PlanarFace, XYZ, XYZ, Func<Reference>, Transform>> PlanarFaces(Element el)
        {
            // Tuple parts: the face as Revit returns it, its normal and origin in model
            // coordinates, a function that makes its reference, and the instance transform or
            // null. Only faces that have a reference are listed, since refOpts computes
            // references.
            var res = new List<Tuple<PlanarFace, XYZ, XYZ, Func<Reference>, Transform>>();
            GeometryElement geo;
            // An element whose geometry cannot be read gives an empty list, so callers simply find
            // no face.
            try { geo = el.get_Geometry(refOpts); } catch { return res; }
            if (geo == null) return res;
            var doc = el.Document;
            foreach (var obj in geo)
            {
                // Top-level solids are used as they are. Geometry instances are opened only for
                // family instances, and only the solids directly in their symbol geometry are
                // read.
                if (obj is Solid s)
                {
                    foreach (Face f in s.Faces)
                        if (f is PlanarFace pf && pf.Reference != null)
                        {
                            var r = pf.Reference;
                            // Each lambda captures its own reference r, so calling Item4 later
                            // returns the reference of that face.
                            res.Add(Tuple.Create(pf, pf.FaceNormal, pf.Origin, (Func<Reference>)(() => r), (Transform)null));
                        }
                }
                else if (obj is GeometryInstance gi && el is FamilyInstance)
                {
                    var tf = gi.Transform;
                    GeometryElement sym;
                    try { sym = gi.GetSymbolGeometry(); } catch { continue; }
                    foreach (var so in sym)
                    {
                        if (!(so is Solid ss)) continue;
                        foreach (Face f in ss.Faces)
                        {
                            if (!(f is PlanarFace pf) || pf.Reference == null) continue;
                            var sr = pf.Reference;
                            res.Add(Tuple.Create(pf, tf.OfVector(pf.FaceNormal).Normalize(),
                                tf.OfPoint(pf.Origin),
                                (Func<Reference>)(() =>
                                {
                                    // The reference of a symbol face is made through the instance
                                    // by putting the element's UniqueId and ":0:INSTANCE:" in
                                    // front of the face's stable string. A parse failure gives
                                    // null, so the caller tries the next face.
                                    try { return Reference.ParseFromStableRepresentation(doc,
                                        el.UniqueId + ":0:INSTANCE:" + sr.ConvertToStableRepresentation(doc)); }
                                    catch { return null; }
                                }), tf));
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// True when two segments share both ends within 0.02 ft, in either order. For example, a
        /// stored (0,0,0)-(10,0,0) matches (10,0.01,0)-(0,0,0).
        /// </summary>
        static bool Same(Tuple<XYZ, XYZ> h, XYZ p0, XYZ p1)
        {
            return h.Item1.DistanceTo(p0) < 0.02 && h.Item2.DistanceTo(p1) < 0.02
                || h.Item1.DistanceTo(p1) < 0.02 && h.Item2.DistanceTo(p0) < 0.02;
        }

        // Paths of travel, detail lines, filled regions, notes and tags in one
        // transaction; dimensions view by view; then dimensions and tags that
        // Revit removed or that measure something else are told.
        static void Annotate(Document doc, DocsDto d, Dictionary<long, View> made, Func<string, Rebuild.Tally> T)
        {
            // Note types, filled region types and line styles by name are looked up once for every
            // view. A line style whose subcategory has no projection style is left out of the map,
            // and lines of that style keep the default.
            var noteTypes = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().ToList();
            var defNote = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
            var regionTypes = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().ToList();
            var styles = new Dictionary<string, GraphicsStyle>();
            foreach (Category sub in doc.Settings.Categories[BuiltInCategory.OST_Lines].SubCategories)
            {
                var gs = sub.GetGraphicsStyle(GraphicsStyleType.Projection);
                if (gs != null) styles[sub.Name] = gs;
            }
            // Dimensions and tags are collected with what they were made from, so they can be
            // checked after their transactions are committed and Revit may have removed or changed
            // them.
            var dims = new List<Tuple<ElementId, DimDto>>();
            var tags = new List<Tuple<ElementId, string>>();
            // Paths, detail lines, regions, notes and tags of every view share this single
            // transaction. Dimensions get one transaction per view further down.
            using (var t = new Transaction(doc, "CAM notes and tags"))
            {
                t.Start();
                Preprocessor.Attach(t);
                foreach (var v in d.Views)
                {
                    // Progress for this first pass covers three fifths of the bar, measured by
                    // view index.
                    Log.Tick(d.Views.IndexOf(v) * 3, d.Views.Count * 5);
                    // Views that were not built, and schedules, get no annotations.
                    if (!made.TryGetValue(v.Id, out var w) || w is ViewSchedule) continue;
                    foreach (var tr in v.Travel)
                    {
                        try
                        {
                            // PathOfTravel.Create gives null when no route is found. The status
                            // then goes into the failure reason, for example "no route found ("
                            // followed by the status.
                            var pot = Autodesk.Revit.DB.Analysis.PathOfTravel.Create(w, X(tr.Start), X(tr.End),
                                out Autodesk.Revit.DB.Analysis.PathOfTravelCalculationStatus status);
                            if (pot == null)
                            {
                                T("Paths of travel").Fail("no route found (" + status.ToString() + ")");
                                continue;
                            }
                            // Waypoints are inserted at the same indices they had. A waypoint that
                            // fails is left out, and Update recomputes the route once, after all
                            // of them.
                            for (int i = 0; i < tr.Waypoints.Count; i++)
                                try { pot.InsertWaypoint(X(tr.Waypoints[i]), i); } catch { }
                            if (tr.Waypoints.Count > 0)
                                try { pot.Update(); } catch { }
                            // Recorded so that dimensions and tags that refer to the path's source
                            // id can find it.
                            Rebuild.NewIds[tr.Id] = pot.Id;
                            T("Paths of travel").Made++;
                        }
                        catch (Exception ex) { T("Paths of travel").Fail(ex.Message); }
                    }

                    // With many tags and dimensions, only the tagged categories
                    // and the usual hosts are shown while they are placed.
                    bool isolated = false;
                    // The count includes dimensions, but dimensions are placed in a later
                    // transaction, after the isolation has been turned off. For example, 3 tags
                    // and 3 dimensions give 6, which is above 5, so the view is isolated.
                    if (v.Tags.Count + v.Dims.Count > 5)
                    {
                        try
                        {
                            // keep holds the categories of the tag targets already rebuilt, plus
                            // walls, levels, grids, floors and rooms, each listed once.
                            var keep = new List<ElementId>();
                            foreach (var tg in v.Tags)
                            {
                                if (!Rebuild.NewIds.TryGetValue(tg.Target, out var tid)) continue;
                                var cat = doc.GetElement(tid)?.Category;
                                if (cat != null && !keep.Contains(cat.Id)) keep.Add(cat.Id);
                            }
                            foreach (var bic in new[] { BuiltInCategory.OST_Walls, BuiltInCategory.OST_Levels,
                                BuiltInCategory.OST_Grids, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Rooms })
                            {
                                var cid = new ElementId(bic);
                                if (!keep.Contains(cid)) keep.Add(cid);
                            }
                            w.IsolateCategoriesTemporary(keep);
                            isolated = true;
                        }
                        catch { }
                    }

                    // Detail lines are recorded in Rebuild.NewIds, so dimensions referencing them
                    // can find them in the dimension pass below. A style not found by name leaves
                    // the line's default style.
                    foreach (var ln in v.Lines)
                    {
                        try
                        {
                            var dc = doc.Create.NewDetailCurve(w, C(ln.Curve));
                            if (ln.Style != null && styles.TryGetValue(ln.Style, out var style)) dc.LineStyle = style;
                            Rebuild.NewIds[ln.Id] = dc.Id;
                            T("Detail lines").Made++;
                        }
                        catch (Exception ex) { T("Detail lines").Fail(ex.Message); }
                    }

                    // The filled region type is found by name, else the first type is used.
                    // Without any type the region fails.
                    foreach (var rg in v.Regions)
                    {
                        try
                        {
                            var rt = regionTypes.FirstOrDefault(x => x.Name == rg.Type) ?? regionTypes.FirstOrDefault();
                            if (rt == null) { T("Filled regions").Fail("no filled region type"); continue; }
                            // Each stored loop becomes one CurveLoop of rebuilt lines and arcs.
                            FilledRegion.Create(doc, rt.Id, w.Id,
                                rg.Loops.Select(lp => CurveLoop.Create(lp.Select(C).ToList())).ToList());
                            T("Filled regions").Made++;
                        }
                        catch (Exception ex) { T("Filled regions").Fail(ex.Message); }
                    }

                    foreach (var n in v.Notes)
                    {
                        try
                        {
                            // The note type is matched by name, else the default text note type is
                            // used. The width gets a floor of 0.01. If creation with a width
                            // throws, the note is made again without one, and only a second error
                            // counts as a failure.
                            var nt = noteTypes.FirstOrDefault(x => x.Name == n.Type)?.Id ?? defNote;
                            try { TextNote.Create(doc, w.Id, X(n.Point), Math.Max(n.Width, 0.01), n.Text, nt); }
                            catch { TextNote.Create(doc, w.Id, X(n.Point), n.Text, nt); }
                            T("Text notes").Made++;
                        }
                        catch (Exception ex) { T("Text notes").Fail(ex.Message); }
                    }

                    // Tags in a 3D view need it locked.
                    if (w is View3D v3 && !v3.IsLocked && v.Tags.Count > 0)
                    {
                        try { v3.SaveOrientationAndLock(); }
                        catch (Exception ex) { Count("3D view not locked for tags: " + ex.Message); }
                    }

                    foreach (var tg in v.Tags)
                    {
                        // Room tags and other tags are tallied under separate names.
                        string what = tg.Room ? "Room tags" : "Tags";
                        try
                        {
                            // A tag whose target is missing from Rebuild.NewIds fails and is
                            // counted by its Cat text from Read.
                            if (!Rebuild.NewIds.TryGetValue(tg.Target, out var target))
                            {
                                T(what).Fail("tagged element not rebuilt");
                                Count("tag target missing: " + tg.Cat);
                                continue;
                            }
                            if (tg.Room)
                            {
                                // Room tags are placed by the X and Y of the head, as a UV point,
                                // in this view.
                                var roomTag = doc.Create.NewRoomTag(new LinkElementId(target), new UV(tg.Head.X, tg.Head.Y), w.Id);
                                if (roomTag == null) { T(what).Fail("room tag not made"); continue; }
                                tags.Add(Tuple.Create(roomTag.Id, what));
                            }
                            else
                            {
                                // Tags on a DirectShape are still made, but they are reported
                                // under "Tags changed" in the final loop.
                                var tagged = doc.GetElement(target);
                                bool shape = tagged is DirectShape;
                                var orient = tg.Vertical ? TagOrientation.Vertical : TagOrientation.Horizontal;
                                bool multi = false;
                                IndependentTag tag;
                                // Tagging by category is tried first. If it throws, a
                                // multi-category tag is made instead and flagged.
                                try
                                {
                                    tag = IndependentTag.Create(doc, w.Id, new Reference(tagged), tg.Leader,
                                        TagMode.TM_ADDBY_CATEGORY, orient, X(tg.Head));
                                }
                                catch
                                {
                                    tag = IndependentTag.Create(doc, w.Id, new Reference(tagged), tg.Leader,
                                        TagMode.TM_ADDBY_MULTICATEGORY, orient, X(tg.Head));
                                    multi = true;
                                }
                                // The head position is set again after creation, and an error
                                // doing so is ignored.
                                try { tag.TagHeadPosition = X(tg.Head); } catch { }
                                // The suffixes "|multi" and "|shape" carry what the final loop
                                // must report. It strips them to get the tally name back.
                                tags.Add(Tuple.Create(tag.Id, (multi ? what + "|multi" : what) + (shape ? "|shape" : "")));
                            }
                        }
                        catch (Exception ex) { T(what).Fail(ex.Message); }
                    }

                    // The isolation is turned off for this view before the next view is annotated.
                    if (isolated)
                    {
                        try { w.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate); } catch { }
                    }
                }
                Preprocessor.Commit(t);
            }

            // Only linear dimension types are matched by name. A name with no match falls back to
            // the document's default type.
            var dimTypes = new FilteredElementCollector(doc).OfClass(typeof(DimensionType)).Cast<DimensionType>()
                .Where(x => x.StyleType == DimensionStyleType.Linear).ToList();
            int done = 0;
            // Views that only had skipped dimensions are counted too, so their losses are still
            // tallied.
            int withDims = d.Views.Count(x => x.Dims.Count > 0 || x.DimsSkipped > 0);
            foreach (var v in d.Views)
            {
                if (v.Dims.Count == 0 && v.DimsSkipped == 0) continue;
                // The dimension pass fills the last two fifths of the bar, one step per view that
                // had dimensions.
                Log.Tick(3 * withDims + 2 * done++, Math.Max(1, 5 * withDims));
                if (!made.TryGetValue(v.Id, out var w) || w is ViewSchedule) continue;
                // Each view's dimensions are committed separately, so if Revit rejects a commit,
                // only that view's dimensions are lost, and the loss is logged.
                using (var t = new Transaction(doc, "CAM dimensions"))
                {
                    t.Start();
                    Preprocessor.Attach(t);
                    foreach (var dd in v.Dims)
                    {
                        try
                        {
                            string why = null;
                            // Spot path. Refs[0] is the host's source id and FaceP[0] the spot's
                            // point, where FaceAt must find a face.
                            if (dd.Kind != null)
                            {
                                Element host = null;
                                if (Rebuild.NewIds.TryGetValue(dd.Refs[0], out var hid)) host = doc.GetElement(hid);
                                if (host == null || !host.IsValidObject)
                                {
                                    T("Dimensions").Fail("a referenced element or face was not found");
                                    Count("spot: element not rebuilt");
                                    continue;
                                }
                                if (host is DirectShape)
                                {
                                    T("Dimensions").Fail("what it measures is kept as a shape");
                                    Count("spot: on a shape");
                                    continue;
                                }
                                // The stored normal is null for family instance hosts, so any face
                                // that holds the point is accepted there.
                                var face = FaceAt(host, X(dd.FaceP[0]), dd.FaceN[0] == null ? null : X(dd.FaceN[0]));
                                if (face == null)
                                {
                                    T("Dimensions").Fail("a referenced element or face was not found");
                                    Count("spot: " + host.GetType().Name + " face not found");
                                    continue;
                                }
                                var org = X(dd.Origin);
                                // The origin doubles as the reference point. A missing end falls
                                // back to the origin, and a missing bend to the end.
                                var end = dd.End != null ? X(dd.End) : org;
                                var bend = dd.Bend != null ? X(dd.Bend) : end;
                                SpotDimension spot = dd.Kind == "spotcoord"
                                    ? doc.Create.NewSpotCoordinate(w, face, org, bend, end, org, dd.Leader)
                                    : doc.Create.NewSpotElevation(w, face, org, bend, end, org, dd.Leader);
                                if (spot == null) { T("Dimensions").Fail("not made"); continue; }
                                // The type is matched by name and by the style of the type the
                                // spot was made with, so an elevation never takes a coordinate
                                // type. A type change that throws is ignored.
                                var spotType = new FilteredElementCollector(doc).OfClass(typeof(SpotDimensionType))
                                    .FirstOrDefault(x => x.Name == dd.Type
                                        && ((DimensionType)x).StyleType == spot.DimensionType.StyleType);
                                if (spotType != null && spotType.Id != spot.GetTypeId())
                                {
                                    try { spot.ChangeTypeId(spotType.Id); } catch { }
                                }
                                dims.Add(Tuple.Create(spot.Id, dd));
                                continue;
                            }

                            // Linear path. Each stored reference is resolved in order, and the
                            // first one that fails sets refs to null and leaves its reason in why.
                            var refs = new ReferenceArray();
                            // The dimension's direction, from A to B, is used both by LineRef and
                            // by the stable-reference test.
                            var dir = (X(dd.B) - X(dd.A)).Normalize();
                            for (int i = 0; i < dd.Refs.Count; i++)
                            {
                                if (!Rebuild.NewIds.TryGetValue(dd.Refs[i], out var nid)) { refs = null; why = "element not rebuilt"; break; }
                                var el = doc.GetElement(nid);
                                if (el == null || !el.IsValidObject) { refs = null; why = "element gone"; break; }
                                if (el is DirectShape) { refs = null; why = "on a shape"; break; }
                                // why is set before any search, so if every search fails it
                                // already names what was missing, for example "FamilyInstance
                                // family reference Left not found" or "Wall face not found".
                                why = el.GetType().Name
                                    + (dd.FaceN[i] != null ? " face"
                                        : i < dd.FiRef.Count && dd.FiRef[i] >= 0
                                            ? " family reference " + ((FamilyInstanceReferenceType)dd.FiRef[i]).ToString() : "")
                                    + " not found";
                                // Grids, levels, reference planes and detail lines give their
                                // references directly. Other elements go on to the face, stable
                                // and family searches.
                                Reference r = el is Grid gr ? new Reference(gr)
                                    : el is Level lvl ? lvl.GetPlaneReference()
                                    : el is ReferencePlane rpl ? rpl.GetReference()
                                    : el is DetailCurve dcv ? LineRef(dcv, dir, i < dd.At.Count ? dd.At[i] : null)
                                    : null;
                                // either is set only for slots marked -2, which were accepted in
                                // Read with a face on either side.
                                if (r == null && dd.FaceN[i] != null)
                                    r = FaceRef(el, X(dd.FaceN[i]), X(dd.FaceP[i]), i < dd.FiRef.Count && dd.FiRef[i] == -2);
                                // The new element's UniqueId plus the stored suffix is parsed into
                                // a reference. The result is then tested against the dimension
                                // before it is used.
                                if (r == null && i < dd.Stable.Count && dd.Stable[i] != null && el is HostObject)
                                {
                                    try
                                    {
                                        r = Reference.ParseFromStableRepresentation(doc, el.UniqueId + dd.Stable[i]);
                                        var go = r == null ? null : el.GetGeometryObjectFromReference(r);
                                        // A face must lie across the dimension and at
                                        // the witness point; a duplicate is refused.
                                        if (go is PlanarFace pf
                                            && (Math.Abs(pf.FaceNormal.DotProduct(dir)) < 0.999
                                                || i < dd.At.Count && dd.At[i] != null
                                                   && Math.Abs((X(dd.At[i]) - pf.Origin).DotProduct(pf.FaceNormal)) > 0.01))
                                            r = null;
                                        else if (!(go is PlanarFace) && !(go is Edge))
                                            r = null;
                                        // A reference already in refs, compared by stable string,
                                        // is refused. This keeps two slots from landing on the
                                        // same face.
                                        if (r != null)
                                        {
                                            var rs = r.ConvertToStableRepresentation(doc);
                                            foreach (Reference have in refs)
                                                if (have.ConvertToStableRepresentation(doc) == rs) { r = null; break; }
                                        }
                                    }
                                    catch { r = null; }
                                }
                                // A named family reference is taken as the first reference of that
                                // type on the new instance.
                                if (r == null && i < dd.FiRef.Count && dd.FiRef[i] >= 0 && el is FamilyInstance fi)
                                    r = fi.GetReferences((FamilyInstanceReferenceType)dd.FiRef[i]).FirstOrDefault();
                                if (r == null) { refs = null; break; }
                                refs.Append(r);
                            }
                            // A dimension on a DirectShape gets its own failure reason. Every
                            // other unresolved reference gives the generic one, and the detailed
                            // why is counted in Why.
                            if (refs == null)
                            {
                                T("Dimensions").Fail(why == "on a shape" ? "what it measures is kept as a shape"
                                    : "a referenced element or face was not found");
                                Count("dimension: " + why);
                                continue;
                            }
                            // The line from A to B and the type matched by name decide where and
                            // how the dimension is drawn.
                            var dl = Line.CreateBound(X(dd.A), X(dd.B));
                            var dt = dimTypes.FirstOrDefault(x => x.Name == dd.Type);
                            var nd = dt != null ? doc.Create.NewDimension(w, dl, refs, dt) : doc.Create.NewDimension(w, dl, refs);
                            if (nd != null) dims.Add(Tuple.Create(nd.Id, dd));
                            else T("Dimensions").Fail("not made");
                        }
                        catch (Exception ex) { T("Dimensions").Fail(ex.Message); }
                    }
                    // Dimensions Read could not keep count as losses of this view.
                    if (v.DimsSkipped > 0) T("Dimensions").Loss += v.DimsSkipped;
                    if (Preprocessor.Commit(t) != TransactionStatus.Committed)
                        Log.Add("diag dimensions of view '" + v.Name + "' undone by Revit");
                }
            }

            // Each dimension's value against the source's: off by more than
            // 2 inches, it measures something else and is removed.
            var wrong = new List<ElementId>();
            int told = 0;
            // Every dimension made is checked against the source. A dimension that no longer
            // exists after the commits counts as removed by Revit, and the first 12 removals log
            // their reference kinds, with "s" marking a stable string.
            foreach (var md in dims)
            {
                var dim = doc.GetElement(md.Item1) as Dimension;
                if (dim == null || !dim.IsValidObject)
                {
                    T("Dimensions").Fail("Revit removed it again: what it measured did not line up");
                    Count("dimension: removed by Revit");
                    if (told++ < 12)
                        Log.Add("diag dimension removed: kind " + (md.Item2.Kind ?? "linear") + ", refs "
                            + string.Join(",", md.Item2.Refs.Select((r, i) =>
                                (Rebuild.NewIds.TryGetValue(r, out var rid) ? doc.GetElement(rid)?.GetType().Name : "?")
                                + ":" + (i < md.Item2.FiRef.Count ? md.Item2.FiRef[i] : 0).ToString()
                                + (i < md.Item2.Stable.Count && md.Item2.Stable[i] != null ? "s" : ""))));
                    continue;
                }
                // With no numbers and no text to compare, off stays 0 and the dimension counts as
                // made.
                var want = md.Item2.Values;
                double off = 0;
                bool unread = false;
                bool textDiff = false;
                try
                {
                    if (want != null)
                    {
                        // A segment without a value, or a different number of segments, makes off
                        // double.MaxValue, so the dimension is treated as measuring something
                        // else. off is the largest difference of any segment.
                        var got = dim.NumberOfSegments != 0
                            ? dim.Segments.Cast<DimensionSegment>().Select(x => x.Value ?? double.NaN).ToList()
                            : new List<double> { dim.Value ?? double.NaN };
                        if (got.Count != want.Count) off = double.MaxValue;
                        else
                            for (int i = 0; i < got.Count; i++)
                                off = Math.Max(off, double.IsNaN(got[i]) ? double.MaxValue : Math.Abs(got[i] - want[i]));
                    }
                    else if (md.Item2.ValueText != null && dim.ValueString != md.Item2.ValueText)
                        textDiff = true;
                }
                catch { unread = true; }
                // The values are in feet. Above 0.164 ft (about 50 mm) the dimension is removed.
                // Above 0.0033 ft (about 1 mm) it is kept and reported in mm, for example off 0.01
                // ft gives "3 mm". A text that differs at all also means removal.
                if (off > 0.164 || textDiff) wrong.Add(dim.Id);
                else if (unread)
                {
                    var ch = T("Dimensions changed");
                    ch.Made++;
                    // At most 20 reasons are kept in a tally's Why list.
                    if (ch.Why.Count < 20) ch.Why.Add("a dimension whose value could not be read back to check it");
                }
                else if (off > 0.0033)
                {
                    var ch = T("Dimensions changed");
                    ch.Made++;
                    if (ch.Why.Count < 20)
                        ch.Why.Add(string.Format("a dimension measures {0:0} mm more or less than the source's", off * 304.8));
                }
                else T("Dimensions").Made++;
            }
            // All wrong dimensions are deleted in one transaction first. If that commit fails,
            // each one still present is deleted in its own transaction, and then each is checked
            // to see whether it is gone.
            if (wrong.Count > 0)
            {
                using (var t = new Transaction(doc, "CAM wrong dimensions"))
                {
                    t.Start();
                    Preprocessor.Attach(t);
                    foreach (var id in wrong)
                        try { doc.Delete(id); } catch { }
                    if (Preprocessor.Commit(t) != TransactionStatus.Committed)
                        Log.Add("diag: dimensions measuring something else not removed together; one by one");
                }
                foreach (var id in wrong)
                {
                    if (doc.GetElement(id) == null) continue;
                    using (var t = new Transaction(doc, "CAM wrong dimension"))
                    {
                        t.Start();
                        Preprocessor.Attach(t);
                        try { doc.Delete(id); } catch { }
                        Preprocessor.Commit(t);
                    }
                }
                foreach (var id in wrong)
                {
                    if (doc.GetElement(id) == null)
                    {
                        T("Dimensions").Fail("its references came back on other faces, so it was removed");
                        Count("dimension: measured something else, removed");
                    }
                    else
                    {
                        var ch = T("Dimensions changed");
                        ch.Made++;
                        if (ch.Why.Count < 20)
                            ch.Why.Add("a dimension that measures something else than the source's, and Revit would not remove it");
                    }
                }
            }

            // Tags removed by Revit fail. Tags on a shape count as changed, with their reason
            // written once. All others count as made under their own tally name.
            foreach (var tg in tags)
            {
                string what = tg.Item2.Replace("|multi", "").Replace("|shape", "");
                var el = doc.GetElement(tg.Item1);
                if (el == null || !el.IsValidObject)
                {
                    T(what).Fail("Revit removed it again");
                    continue;
                }
                if (tg.Item2.EndsWith("|shape"))
                {
                    var ch = T("Tags changed");
                    ch.Made++;
                    if (ch.Why.Count == 0)
                        ch.Why.Add("tags a shape: what it tags is kept as a shape, so the tag shows the shape's category, not the source's family and type");
                }
                else T(what).Made++;
                // A multi-category tag is counted in an extra tally as well as in its main one.
                if (tg.Item2.Contains("|multi"))
                    T("Tags (multi-category, no tag of that category in the template)").Made++;
            }
        }

        // Builds the read content in doc: view templates, views, areas, line
        // styles and reference planes, annotations, and sheets.
        internal static void Build(Document doc, DocsDto d, Dictionary<long, Level> levels, Func<string, Rebuild.Tally> T)
        {
            // Stages run in order: templates, views, areas, line styles and reference planes,
            // annotations, then sheets. Each stage looks up what earlier ones made through made,
            // templates and Rebuild.NewIds.
            if (d == null) return;
            var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().ToList();
            // Gives the first view family type of a family, or null. A null type throws at .Id,
            // and that error is caught per item.
            ViewFamilyType Family(ViewFamily f) => vft.FirstOrDefault(x => x.ViewFamily == f);
            // The level by its source id, or else the highest one at or below z.
            Level LevelAt(long id, double z)
            {
                // An unknown id falls back to the highest level at or below z, with 0.01 ft of
                // slack. For example, with levels at 0 and 12 ft, z = 11.995 gives the 12 ft
                // level.
                if (levels.TryGetValue(id, out var found)) return found;
                return levels.Values.Where(x => x.ProjectElevation <= z + 0.01)
                    .OrderByDescending(x => x.ProjectElevation).FirstOrDefault();
            }
            // Maps each source view id to the view built for it. Annotate and the sheet stage only
            // use views listed here.
            var made = new Dictionary<long, View>();
            // Names are kept as view type plus name, since the renaming below only checks for
            // clashes within one view type.
            var names = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Select(v => v.ViewType.ToString() + "|" + v.Name));
            var templates = new Dictionary<long, ElementId>();

            // Each template is made from a throwaway view of its kind: settings are applied,
            // CreateViewTemplate is called, and the view is deleted. Plan templates need at least
            // one level.
            if (d.Templates != null && d.Templates.Count > 0)
            {
                using (var t = new Transaction(doc, "CAM view templates"))
                {
                    t.Start();
                    Preprocessor.Attach(t);
                    var low = levels.Values.OrderBy(x => x.ProjectElevation).FirstOrDefault();
                    var taken = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                        .Where(x => x.IsTemplate).Select(x => x.Name));
                    foreach (var td in d.Templates)
                    {
                        var tally = T("View templates");
                        try
                        {
                            View tv = null;
                            // Elevation templates were stored as "Section", so they come back as
                            // section templates. A section uses an arbitrary 2 ft cube as its box.
                            if ((td.Kind == "FloorPlan" || td.Kind == "CeilingPlan") && low != null)
                                tv = ViewPlan.Create(doc, Family(td.Kind == "FloorPlan" ? ViewFamily.FloorPlan : ViewFamily.CeilingPlan).Id, low.Id);
                            else if (td.Kind == "Section")
                                tv = ViewSection.CreateSection(doc, Family(ViewFamily.Section).Id,
                                    new BoundingBoxXYZ { Min = new XYZ(-1, -1, -1), Max = new XYZ(1, 1, 1) });
                            else if (td.Kind == "ThreeD")
                                tv = View3D.CreateIsometric(doc, Family(ViewFamily.ThreeDimensional).Id);
                            if (tv == null) { tally.Fail("'" + td.Name + "': kind not supported"); continue; }
                            try { tv.Scale = Math.Max(1, td.Scale); } catch { }
                            try { tv.DetailLevel = (ViewDetailLevel)td.Detail; } catch { }
                            try { tv.DisplayStyle = (DisplayStyle)td.Style; } catch { }
                            if (td.PartsVis >= 0)
                            {
                                try { tv.PartsVisibility = (PartsVisibility)td.PartsVis; } catch { }
                            }
                            // Every model and annotation category is set to match: hidden if it is
                            // in Hidden, shown otherwise.
                            var hide = new HashSet<long>(td.Hidden);
                            foreach (Category c in doc.Settings.Categories)
                            {
                                if (c.CategoryType != CategoryType.Model && c.CategoryType != CategoryType.Annotation) continue;
                                try
                                {
                                    bool hidden = hide.Contains(c.Id.Value);
                                    if (tv.CanCategoryBeHidden(c.Id) && tv.GetCategoryHidden(c.Id) != hidden)
                                        tv.SetCategoryHidden(c.Id, hidden);
                                }
                                catch { }
                            }
                            var tmpl = tv.CreateViewTemplate();
                            string name = td.Name;
                            // Template names that are taken get a counter. For example, "A" taken
                            // gives "A (2)", and if that is taken too, "A (3)".
                            int n = 2;
                            while (taken.Contains(name)) name = string.Format("{0} ({1})", td.Name, n++);
                            try { tmpl.Name = name; taken.Add(name); } catch { }
                            doc.Delete(tv.Id);
                            // Maps the source template id to the new one, for views assigned to it
                            // below.
                            templates[td.Id] = tmpl.Id;
                            tally.Made++;
                        }
                        catch (Exception ex) { tally.Fail("'" + td.Name + "': " + ex.Message); }
                    }
                    Preprocessor.Commit(t);
                }
            }

            Log.Stage("views");
            using (var t = new Transaction(doc, "CAM views"))
            {
                t.Start();
                Preprocessor.Attach(t);
                // Plans already in the document are collected once, so each plan can be reused by
                // at most one source view.
                var plans = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                    .Where(x => !x.IsTemplate && x.GenLevel != null).ToList();
                var reused = new HashSet<ElementId>();
                foreach (var vd in d.Views)
                {
                    Log.Tick(d.Views.IndexOf(vd), d.Views.Count);
                    var tally = T("Views: " + vd.Kind);
                    try
                    {
                        View view = null;
                        if (vd.Kind == "FloorPlan" || vd.Kind == "CeilingPlan")
                        {
                            // A plan whose level was not rebuilt fails; plans do not use the
                            // LevelAt fallback.
                            if (!levels.TryGetValue(vd.LevelId, out var planLevel)) { tally.Fail("no level"); continue; }
                            var vtype = vd.Kind == "FloorPlan" ? ViewType.FloorPlan : ViewType.CeilingPlan;
                            // A plan the template already has, by kind, level and name, is used once.
                            var old = plans.FirstOrDefault(x => x.ViewType == vtype && x.GenLevel.Id == planLevel.Id
                                && x.Name == vd.Name && !reused.Contains(x.Id));
                            if (old != null) { reused.Add(old.Id); view = old; }
                            else view = ViewPlan.Create(doc,
                                Family(vd.Kind == "FloorPlan" ? ViewFamily.FloorPlan : ViewFamily.CeilingPlan).Id, planLevel.Id);
                        }
                        else if (vd.Kind == "AreaPlan")
                        {
                            if (!levels.TryGetValue(vd.LevelId, out var areaLevel)) { tally.Fail("no level"); continue; }
                            var schemes = new FilteredElementCollector(doc).OfClass(typeof(AreaScheme)).Cast<AreaScheme>().ToList();
                            var scheme = schemes.FirstOrDefault(x => x.Name == vd.Scheme) ?? schemes.FirstOrDefault();
                            if (scheme == null) { tally.Fail("no area scheme"); continue; }
                            if (scheme.Name != vd.Scheme)
                                tally.Lossy("'" + vd.Name + "': area scheme '" + vd.Scheme + "' not in the template, '" + scheme.Name + "' used");
                            // An area plan view is always created new for its scheme and level.
                            // The area stage finds area plans through its own search.
                            view = ViewPlan.CreateAreaPlan(doc, scheme.Id, areaLevel.Id);
                        }
                        else if (vd.Kind == "Elevation" && vd.Crop != null && vd.ViewDir != null
                            && Elevation(doc, vd, Family(ViewFamily.Elevation), out var elev, out _))
                            view = elev;
                        else if (vd.Kind == "Section" || vd.Kind == "Elevation")
                        {
                            if (vd.Crop == null) { tally.Fail("no crop box"); continue; }
                            view = ViewSection.CreateSection(doc, Family(ViewFamily.Section).Id, Box(vd.Crop));
                            if (vd.Kind == "Elevation") tally.Lossy("'" + vd.Name + "' rebuilt as a section (same box)");
                        }
                        else if (vd.Kind == "ThreeD")
                        {
                            var fam3 = Family(ViewFamily.ThreeDimensional);
                            var v3 = vd.Perspective ? View3D.CreatePerspective(doc, fam3.Id) : View3D.CreateIsometric(doc, fam3.Id);
                            // Orientation is set only when an eye was stored. The section box is
                            // turned on before it is set.
                            if (vd.Eye != null) v3.SetOrientation(new ViewOrientation3D(X(vd.Eye), X(vd.Up), X(vd.Forward)));
                            if (vd.SectionBox != null)
                            {
                                v3.IsSectionBoxActive = true;
                                v3.SetSectionBox(Box(vd.SectionBox));
                            }
                            view = v3;
                        }
                        else if (vd.Kind == "Schedule")
                        {
                            // The category id is turned back into an ElementId. Category -2003200
                            // is given the first area scheme of the target document.
                            var cat = RevitCompat.Id(vd.CategoryId);
                            ViewSchedule vs;
                            if (vd.ScheduleKind == "sheetlist") vs = ViewSchedule.CreateSheetList(doc);
                            else if (vd.ScheduleKind == "viewlist") vs = ViewSchedule.CreateViewList(doc);
                            else if (vd.ScheduleKind == "takeoff") vs = ViewSchedule.CreateMaterialTakeoff(doc, cat);
                            else if (vd.CategoryId == -2003200)
                                vs = ViewSchedule.CreateSchedule(doc, cat,
                                    new FilteredElementCollector(doc).OfClass(typeof(AreaScheme)).FirstElementId());
                            else vs = ViewSchedule.CreateSchedule(doc, cat);
                            var def = vs.Definition;
                            var can = def.GetSchedulableFields().ToList();
                            int added = 0;
                            var missing = new List<string>();
                            for (int i = 0; i < vd.Fields.Count; i++)
                            {
                                string fname = vd.Fields[i];
                                long pid = i < vd.FieldIds.Count ? vd.FieldIds[i] : 0;
                                // A built-in parameter by its id, any other by name.
                                SchedulableField sf = null;
                                // Negative ids belong to built-in parameters and are matched
                                // first. A field not found that way is matched by its name, and
                                // fields found by neither are listed as missing.
                                if (pid < 0) sf = can.FirstOrDefault(x => x.ParameterId != null && x.ParameterId.Value == pid);
                                if (sf == null) sf = can.FirstOrDefault(x => x.GetName(doc) == fname);
                                if (sf != null)
                                {
                                    try { def.AddField(sf); added++; }
                                    catch { missing.Add(fname); }
                                    continue;
                                }
                                missing.Add(fname);
                            }
                            if (missing.Count > 0)
                                Log.Add("diag schedule '" + vd.Name + "' missing: " + string.Join(", ", missing));
                            if (added < vd.Fields.Count)
                                tally.Lossy(string.Format("schedule '{0}': {1} of {2} columns", vd.Name, added, vd.Fields.Count));
                            view = vs;
                        }
                        // A kind no branch handles leaves view null, and the view is skipped
                        // without a tally.
                        if (view == null) continue;

                        string name = vd.Name;
                        int n = 2;
                        // Stops when the view already has the wanted name, for example a reused
                        // plan, or when that name is free for its type. Otherwise " (2)", " (3)"
                        // and so on are added.
                        while (view.Name != name && names.Contains(view.ViewType.ToString() + "|" + name))
                            name = string.Format("{0} ({1})", vd.Name, n++);
                        if (view.Name != name)
                        {
                            try { view.Name = name; } catch { }
                        }
                        names.Add(view.ViewType.ToString() + "|" + view.Name);

                        if (!(view is ViewSchedule))
                        {
                            try { view.Scale = Math.Max(1, vd.Scale); } catch { }
                            try { view.DetailLevel = (ViewDetailLevel)vd.Detail; } catch { }
                            // Crop boxes are not set on perspective 3D views, nor on sections and
                            // elevations, which already got their box on creation.
                            if (vd.Crop != null && !(view is View3D p3 && p3.IsPerspective)
                                && vd.Kind != "Section" && vd.Kind != "Elevation")
                            {
                                try { view.CropBox = Box(vd.Crop); } catch { }
                            }
                            try { view.CropBoxActive = vd.CropOn; } catch { }
                            if (vd.Style >= 0)
                            {
                                try { view.DisplayStyle = (DisplayStyle)vd.Style; } catch { }
                            }
                            if (vd.PartsVis >= 0)
                            {
                                try { view.PartsVisibility = (PartsVisibility)vd.PartsVis; } catch { }
                            }
                            // Categories are reset only when some were hidden or a display style
                            // was stored. All model and annotation categories are then shown or
                            // hidden to match Hidden.
                            if (vd.Hidden.Count > 0 || vd.Style >= 0)
                            {
                                var hide = new HashSet<long>(vd.Hidden);
                                foreach (Category c in doc.Settings.Categories)
                                {
                                    if (c.CategoryType != CategoryType.Model && c.CategoryType != CategoryType.Annotation) continue;
                                    try
                                    {
                                        bool hidden = hide.Contains(c.Id.Value);
                                        if (view.CanCategoryBeHidden(c.Id) && view.GetCategoryHidden(c.Id) != hidden)
                                            view.SetCategoryHidden(c.Id, hidden);
                                    }
                                    catch { }
                                }
                            }
                        }
                        // The template is assigned after the view's own settings, so settings the
                        // template controls take the template's values.
                        if (vd.TemplateId > 0 && templates.TryGetValue(vd.TemplateId, out var tid))
                        {
                            try
                            {
                                view.ViewTemplateId = tid;
                                T("Views with their template").Made++;
                            }
                            catch (Exception ex) { T("Views with their template").Fail(ex.Message); }
                        }
                        // Views count as made even when their template could not be assigned; that
                        // failure has its own tally.
                        made[vd.Id] = view;
                        tally.Made++;
                    }
                    catch (Exception ex) { tally.Fail(ex.Message); }
                }
                Preprocessor.Commit(t);
            }

            // Area lines from the source come first, then lines from area outlines where none lies
            // yet. After a regeneration areas are placed, and plans with a wrong-sized area are
            // redrawn.
            if (d.Areas.Count > 0 || d.AreaLines.Count > 0)
            {
                using (var t = new Transaction(doc, "CAM areas"))
                {
                    t.Start();
                    Preprocessor.Attach(t);
                    var schemes = new FilteredElementCollector(doc).OfClass(typeof(AreaScheme)).Cast<AreaScheme>().ToList();
                    var planFor = new Dictionary<string, ViewPlan>();
                    var haveLines = new Dictionary<long, List<Tuple<XYZ, XYZ>>>();
                    AreaScheme Scheme(string sn) => schemes.FirstOrDefault(x => x.Name == sn) ?? schemes.FirstOrDefault();
                    // One area plan per scheme and level, found or made.
                    ViewPlan PlanFor(AreaScheme sc, Level lv)
                    {
                        // One area plan per scheme and level. The plan is found among the existing
                        // area plans or made, then cached under both ids, for example "123|456".
                        string key = sc.Id.Value.ToString() + "|" + lv.Id.Value.ToString();
                        if (planFor.TryGetValue(key, out var known)) return known;
                        known = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                            .FirstOrDefault(x => x.ViewType == ViewType.AreaPlan && !x.IsTemplate
                                && x.AreaScheme?.Id == sc.Id && x.GenLevel?.Id == lv.Id)
                            ?? ViewPlan.CreateAreaPlan(doc, sc.Id, lv.Id);
                        planFor[key] = known;
                        return known;
                    }
                    List<Tuple<XYZ, XYZ>> Lines(ViewPlan plan)
                    {
                        if (!haveLines.TryGetValue(plan.Id.Value, out var list))
                            haveLines[plan.Id.Value] = list = new List<Tuple<XYZ, XYZ>>();
                        return list;
                    }
                    // The id of the plan where an area belongs. Redrawing uses it to group areas
                    // by plan.
                    long PlanId(Tuple<AreaDto, Area> pa) =>
                        PlanFor(Scheme(pa.Item1.Scheme), LevelAt(pa.Item1.LevelId, pa.Item1.Point.Z)).Id.Value;

                    foreach (var al in d.AreaLines)
                    {
                        try
                        {
                            var sc = Scheme(al.Scheme);
                            // Each line is moved vertically onto its level. For example, a curve
                            // starting at z = 10.0 on a level at 10.5 is moved up by 0.5.
                            var lvl = LevelAt(al.LevelId, al.Curve.Start.Z);
                            if (sc == null || lvl == null) { T("Area lines").Fail("scheme or level missing"); continue; }
                            var cv = C(al.Curve);
                            cv = cv.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, lvl.ProjectElevation - cv.GetEndPoint(0).Z)));
                            var plan = PlanFor(sc, lvl);
                            doc.Create.NewAreaBoundaryLine(SketchPlane.Create(doc, lvl.Id), cv, plan);
                            // Each line drawn is remembered per plan, so outline segments that
                            // Same matches are not drawn twice.
                            Lines(plan).Add(Tuple.Create(cv.GetEndPoint(0), cv.GetEndPoint(1)));
                            T("Area lines").Made++;
                        }
                        catch (Exception ex) { T("Area lines").Fail(ex.Message); }
                    }
                    // The areas' own outlines, where no line lies there yet.
                    foreach (var ad in d.Areas)
                    {
                        var sc = Scheme(ad.Scheme);
                        var lvl = LevelAt(ad.LevelId, ad.Point.Z);
                        if (sc == null || lvl == null) continue;
                        var plan = PlanFor(sc, lvl);
                        var have = Lines(plan);
                        foreach (var cd in ad.Loops.SelectMany(x => x))
                        {
                            try
                            {
                                var cv = C(cd);
                                cv = cv.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, lvl.ProjectElevation - cv.GetEndPoint(0).Z)));
                                var a0 = cv.GetEndPoint(0);
                                var a1 = cv.GetEndPoint(1);
                                // Segments already drawn, in either direction, and segments
                                // shorter than 0.01 ft are skipped.
                                if (have.Any(h => Same(h, a0, a1))) continue;
                                if (cv.Length < 0.01) continue;
                                doc.Create.NewAreaBoundaryLine(SketchPlane.Create(doc, lvl.Id), cv, plan);
                                have.Add(Tuple.Create(a0, a1));
                                T("Area lines added from area outlines").Made++;
                            }
                            catch (Exception ex) { T("Area lines added from area outlines").Fail(ex.Message); }
                        }
                    }
                    // Regenerates so the new boundary lines enclose regions before areas are
                    // placed in them.
                    doc.Regenerate();

                    var built = new List<Tuple<AreaDto, Area>>();
                    foreach (var ad in d.Areas)
                    {
                        try
                        {
                            var sc = Scheme(ad.Scheme);
                            var lvl = LevelAt(ad.LevelId, ad.Point.Z);
                            if (sc == null || lvl == null) { T("Areas").Fail("scheme or level missing"); continue; }
                            // Each area is placed at the inside point found by Read, in the plan
                            // for its scheme and level.
                            var ar = doc.Create.NewArea(PlanFor(sc, lvl), new UV(ad.Point.X, ad.Point.Y));
                            try { ar.Name = ad.Name; } catch { }
                            try { ar.Number = ad.Number; } catch { }
                            if (ad.AreaType >= 0)
                            {
                                try { ar.get_Parameter(BuiltInParameter.AREA_TYPE)?.Set(ad.AreaType); } catch { }
                            }
                            // Recorded so tags and dimensions on areas can find the new area.
                            Rebuild.NewIds[ad.Id] = ar.Id;
                            built.Add(Tuple.Create(ad, ar));
                            T("Areas").Made++;
                        }
                        catch (Exception ex) { T("Areas").Fail(ex.Message); }
                    }
                    doc.Regenerate();

                    // Plans with an area of the wrong size are redrawn from the
                    // areas' outlines alone, and their areas placed again.
                    var redo = new HashSet<long>(built.Where(pa => BadArea(pa.Item1, pa.Item2)).Select(PlanId));
                    foreach (var pid in redo)
                    {
                        try
                        {
                            var plan = (ViewPlan)doc.GetElement(RevitCompat.Id(pid));
                            var lvl = plan.GenLevel;
                            var mine = built.Where(pa => PlanId(pa) == pid).ToList();
                            // The plan's areas and all its area lines are deleted before the
                            // outlines are drawn again as straight lines between the points from
                            // Spatial.Closed.
                            var oldLines = new FilteredElementCollector(doc, plan.Id)
                                .OfCategory(BuiltInCategory.OST_AreaSchemeLines).WhereElementIsNotElementType().ToElementIds();
                            foreach (var pa in mine)
                                try { doc.Delete(pa.Item2.Id); } catch { }
                            foreach (var oid in oldLines)
                                try { doc.Delete(oid); } catch { }
                            var drawn = new List<Tuple<XYZ, XYZ>>();
                            foreach (var pa in mine)
                                foreach (var loop in pa.Item1.Loops)
                                {
                                    var pts = Spatial.Closed(loop);
                                    for (int i = 0; i < pts.Count; i++)
                                    {
                                        var p0 = new XYZ(pts[i].X, pts[i].Y, lvl.ProjectElevation);
                                        // The index wraps, so the last point is joined back to the
                                        // first.
                                        var p1 = new XYZ(pts[(i + 1) % pts.Count].X, pts[(i + 1) % pts.Count].Y, lvl.ProjectElevation);
                                        if (p0.DistanceTo(p1) < 0.01 || drawn.Any(h => Same(h, p0, p1))) continue;
                                        try
                                        {
                                            doc.Create.NewAreaBoundaryLine(SketchPlane.Create(doc, lvl.Id), Line.CreateBound(p0, p1), plan);
                                            drawn.Add(Tuple.Create(p0, p1));
                                            T("Area plans redrawn from area outlines (lines)").Made++;
                                        }
                                        catch { }
                                    }
                                }
                            doc.Regenerate();
                            // Each area of the plan is placed again, and its entry in built is
                            // replaced, so the final check sees the new area.
                            for (int i = 0; i < built.Count; i++)
                            {
                                var pa = built[i];
                                if (!mine.Contains(pa)) continue;
                                try
                                {
                                    var ad = pa.Item1;
                                    var ar = doc.Create.NewArea(plan, new UV(ad.Point.X, ad.Point.Y));
                                    try { ar.Name = ad.Name; } catch { }
                                    try { ar.Number = ad.Number; } catch { }
                                    if (ad.AreaType >= 0)
                                    {
                                        try { ar.get_Parameter(BuiltInParameter.AREA_TYPE)?.Set(ad.AreaType); } catch { }
                                    }
                                    Rebuild.NewIds[ad.Id] = ar.Id;
                                    built[i] = Tuple.Create(ad, ar);
                                }
                                catch { }
                            }
                            T("Area plans redrawn from area outlines").Made++;
                        }
                        catch (Exception ex) { T("Area plans redrawn from area outlines").Fail(ex.Message); }
                    }
                    if (redo.Count > 0) doc.Regenerate();

                    // Runs after any redraw. An area not placed again, or still wrong in size, is
                    // taken out of Made and reported.
                    foreach (var pa in built)
                    {
                        // An area deleted for its redrawn plan and not placed again is gone.
                        if (!pa.Item2.IsValidObject) { T("Areas").Made--; T("Areas").Fail("area " + pa.Item1.Number + " not placed again"); continue; }
                        if (!BadArea(pa.Item1, pa.Item2)) continue;
                        T("Areas").Made--;
                        // Square feet are shown as square metres at 0.0929 per square foot.
                        T("Areas").Lossy(string.Format("area {0} '{1}' {2:0.0} m2, was {3:0.0} m2",
                            pa.Item1.Number, pa.Item1.Name, pa.Item2.Area * 0.0929, pa.Item1.Area * 0.0929));
                        // Diagnostics are logged only while the loss count is 8 or fewer.
                        if (T("Areas").Loss <= 8)
                        {
                            var segs = pa.Item2.GetBoundarySegments(new SpatialElementBoundaryOptions());
                            var owner = doc.GetElement(pa.Item2.OwnerViewId) as View;
                            int count = owner == null ? -1
                                : new FilteredElementCollector(doc, owner.Id).OfCategory(BuiltInCategory.OST_AreaSchemeLines).GetElementCount();
                            Log.Add(string.Format("diag area {0}: loops {1}, segments {2}, view '{3}' scheme {4} level {5}, area lines in view {6}, point {7:0.0},{8:0.0}",
                                pa.Item1.Number, segs != null ? segs.Count : 0, segs != null ? segs.Sum(sg => sg.Count) : 0,
                                owner?.Name, (owner as ViewPlan)?.AreaScheme?.Name, (owner as ViewPlan)?.GenLevel?.Name,
                                count, pa.Item1.Point.X, pa.Item1.Point.Y));
                        }
                    }
                    Preprocessor.Commit(t);
                }
            }

            // A line style with a matching subcategory updates it; otherwise a new subcategory of
            // Lines is made. Color is always set, weight only when above 0, and pattern only when
            // one is found by name.
            if (d.RefPlanes.Count > 0 || d.LineStyles.Count > 0)
            {
                using (var t = new Transaction(doc, "CAM reference planes and line styles"))
                {
                    t.Start();
                    Preprocessor.Attach(t);
                    var lineCat = doc.Settings.Categories[BuiltInCategory.OST_Lines];
                    var rpNames = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(ReferencePlane))
                        .Cast<ReferencePlane>().Select(x => x.Name).Where(nm => !string.IsNullOrEmpty(nm)));
                    var patterns = new FilteredElementCollector(doc).OfClass(typeof(LinePatternElement)).Cast<LinePatternElement>().ToList();
                    foreach (var ls in d.LineStyles)
                    {
                        try
                        {
                            Category sub = null;
                            foreach (Category c in lineCat.SubCategories)
                                if (c.Name == ls.Name) sub = c;
                            if (sub == null) sub = doc.Settings.Categories.NewSubcategory(lineCat, ls.Name);
                            sub.LineColor = new Color(ls.R, ls.G, ls.B);
                            if (ls.Weight > 0) sub.SetLineWeight(ls.Weight, GraphicsStyleType.Projection);
                            var pat = patterns.FirstOrDefault(x => x.Name == ls.Pattern);
                            if (pat != null) sub.SetLinePatternId(pat.Id, GraphicsStyleType.Projection);
                            T("Line styles").Made++;
                        }
                        catch (Exception ex) { T("Line styles").Fail(ls.Name + ": " + ex.Message); }
                    }
                    // New reference planes are made in the first rebuilt floor plan, or else in
                    // any non-template plan.
                    var refView = made.Values.OfType<ViewPlan>().FirstOrDefault(x => x.ViewType == ViewType.FloorPlan)
                        ?? new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().FirstOrDefault(x => !x.IsTemplate);
                    foreach (var rp in d.RefPlanes)
                    {
                        try
                        {
                            // The plane is rebuilt from its bubble end, free end and cut vector,
                            // as Read stored them.
                            var np = doc.Create.NewReferencePlane(X(rp.Bubble), X(rp.Free), X(rp.Cut), refView);
                            // A name is set only when it is not empty, not "Reference Plane", and
                            // not yet in use. HashSet.Add returns false for a taken name, so a
                            // second plane with that name keeps its default.
                            if (!string.IsNullOrEmpty(rp.Name) && rp.Name != "Reference Plane" && rpNames.Add(rp.Name))
                            {
                                try { np.Name = rp.Name; } catch { }
                            }
                            // Recorded so dimensions referencing the plane can find it in
                            // Annotate.
                            Rebuild.NewIds[rp.Id] = np.Id;
                            T("Reference planes").Made++;
                        }
                        catch (Exception ex) { T("Reference planes").Fail(ex.Message); }
                    }
                    Preprocessor.Commit(t);
                }
            }

            Log.Stage("notes, tags, dimensions");
            // Annotate runs after views, areas and reference planes exist, since it finds them
            // through made and Rebuild.NewIds. An error it throws is tallied under Tags.
            try { Annotate(doc, d, made, T); }
            catch (Exception ex) { T("Tags").Fail("notes and tags: " + ex.Message); }

            Log.Stage("sheets");
            using (var t = new Transaction(doc, "CAM sheets"))
            {
                t.Start();
                Preprocessor.Attach(t);
                // The first title block type found is used on every sheet. Without one, sheets are
                // made with an invalid id.
                var title = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .OfClass(typeof(FamilySymbol)).FirstElementId();
                var placed = T("Views placed on sheets");
                foreach (var sd in d.Sheets)
                {
                    Log.Tick(d.Sheets.IndexOf(sd), d.Sheets.Count);
                    try
                    {
                        // The number and name are set in their own tries; a clash leaves Revit's
                        // defaults.
                        var sheet = ViewSheet.Create(doc, title ?? ElementId.InvalidElementId);
                        try { sheet.SheetNumber = sd.Number; } catch { }
                        try { sheet.Name = sd.Name; } catch { }
                        T("Sheets").Made++;
                        foreach (var pv in sd.Views)
                        {
                            if (!made.TryGetValue(pv.ViewId, out var view)) { placed.Fail("view not rebuilt"); continue; }
                            try
                            {
                                // Views that Revit will not put on this sheet fail by name.
                                if (!Viewport.CanAddViewToSheet(doc, sheet.Id, view.Id))
                                {
                                    placed.Fail("'" + view.Name + "' cannot go on a sheet");
                                    continue;
                                }
                                Viewport.Create(doc, sheet.Id, view.Id, X(pv.Point));
                                placed.Made++;
                            }
                            catch (Exception ex) { placed.Fail(ex.Message); }
                        }
                        foreach (var ps in sd.Schedules)
                        {
                            if (!made.TryGetValue(ps.ViewId, out var sv)) { placed.Fail("schedule not rebuilt"); continue; }
                            try
                            {
                                // Schedules are placed at their stored point, without a
                                // CanAddViewToSheet check.
                                ScheduleSheetInstance.Create(doc, sheet.Id, sv.Id, X(ps.Point));
                                placed.Made++;
                            }
                            catch (Exception ex) { placed.Fail(ex.Message); }
                        }
                    }
                    catch (Exception ex) { T("Sheets").Fail(ex.Message); }
                }
                Preprocessor.Commit(t);
            }
        }

        // Geometry with references, at fine detail.
        static readonly Options refOpts = new Options { ComputeReferences = true, DetailLevel = ViewDetailLevel.Fine };

        // True where a rebuilt area differs from the source's by more than
        // 2 % or 1 square foot, whichever is larger.
        internal static bool BadArea(AreaDto ad, Area a)
        {
            // For example, a source of 100 sq ft allows max(2, 1) = 2, so 97.5 is bad. A source of
            // 30 sq ft allows max(0.6, 1) = 1, so 30.8 is fine.
            return Math.Abs(a.Area - ad.Area) > Math.Max(0.02 * ad.Area, 1.0);
        }
    }
}
