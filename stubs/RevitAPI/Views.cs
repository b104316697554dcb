// Stand-in for Revit's API (not Revit): views and what they keep (kind, level, scale, detail level,
// display style, crop box, template, hidden categories), plans, sections, elevation markers and
// their elevations, 3D views, schedules with their fields, view templates, sheets with viewports and
// schedule instances. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class View : Element
    {
        internal ViewType type;
        internal int scale = 100;
        internal ViewDetailLevel detail;
        internal DisplayStyle style;
        internal PartsVisibility parts;
        internal BoundingBoxXYZ crop;
        internal bool cropOn, isTemplate;
        internal long template = -1;
        [Newtonsoft.Json.JsonIgnore] internal List<long> isolated;

        public ViewType ViewType { get { return type; } }
        public XYZ ViewDirection { get { return Direction(); } }
        internal virtual XYZ Direction() { return XYZ.BasisZ; }
        public int Scale { get { return scale; } set { scale = value; } }
        public ViewDetailLevel DetailLevel { get { return detail; } set { detail = value; } }
        public DisplayStyle DisplayStyle { get { return style; } set { style = value; } }
        public PartsVisibility PartsVisibility { get { return parts; } set { parts = value; } }
        public BoundingBoxXYZ CropBox { get { return Copy(crop); } set { crop = Copy(value); } }
        public bool CropBoxActive { get { return cropOn; } set { cropOn = value; } }
        public bool IsTemplate { get { return isTemplate; } }
        public ElementId ViewTemplateId
        {
            get { return new ElementId(template); }
            set
            {
                if (value.v >= 0 && !(doc.Get(value.v) is View t && t.isTemplate)) throw new ArgumentException("The element is not a view template.");
                template = value.v;
            }
        }
        // Names are unique among the views (or templates) of one type; sheets may share names.
        public override string Name
        {
            get { return name; }
            set
            {
                if (type != ViewType.DrawingSheet && doc != null
                    && doc.All<View>().Any(v => v != this && v.type == type && v.isTemplate == isTemplate && v.name == value))
                    throw new ArgumentException("The name " + value + " is already in use.");
                name = value;
            }
        }
        public bool CanCategoryBeHidden(ElementId id) { return Category.GetCategory(doc, id) != null; }
        public bool GetCategoryHidden(ElementId id) { return hidden.Contains(id.v); }
        public void SetCategoryHidden(ElementId id, bool hide)
        {
            if (!CanCategoryBeHidden(id)) throw new ArgumentException("The category cannot be hidden in this view.");
            if (hide) hidden.Add(id.v); else hidden.Remove(id.v);
        }
        // A template with this view's settings, on no level.
        public View CreateViewTemplate()
        {
            var t = (View)MemberwiseClone();
            t.pars = new Dictionary<string, Parameter>(); t.hidden = new HashSet<long>(hidden); t.crop = Copy(crop);
            t.isTemplate = true; t.template = -1; t.levelId = -1;
            return doc.Add(t);
        }
        public void IsolateCategoriesTemporary(ICollection<ElementId> ids) { isolated = ids.Select(i => i.v).ToList(); }
        /// <summary>
        /// The mode is ignored in this stub and any temporary isolation is cleared, unlike Revit,
        /// which ends only the temporary mode it is given.
        /// </summary>
        public void DisableTemporaryViewMode(TemporaryViewMode m) { isolated = null; }

        internal static BoundingBoxXYZ Copy(BoundingBoxXYZ b)
        {
            if (b == null) return null;
            var t = b.tf;
            return new BoundingBoxXYZ { min = b.min, max = b.max, tf = new Transform { o = t.o, bx = t.bx, by = t.by, bz = t.bz } };
        }
        // The name Revit gives a new view: the first of name, "name (2)", ... not taken.
        internal static string Free(Document doc, ViewType t, string name)
        {
            var taken = new HashSet<string>(doc.All<View>().Where(v => v.type == t && !v.isTemplate).Select(v => v.name));
            var s = name;
            for (int n = 2; taken.Contains(s); n++) s = name + " (" + n + ")";
            return s;
        }
        internal static ViewFamilyType Family(Document doc, ElementId id, params ViewFamily[] kinds)
        {
            if (!(doc.Get(id.v) is ViewFamilyType f) || !kinds.Contains(f.ViewFamily)) throw new ArgumentException("The view family type is not of the right kind.");
            return f;
        }

        // The annotation types and line pattern of Revit's empty project.
        internal static void Empty(Document d)
        {
            d.Add(new TextNoteType { name = "2.5mm Arial" });
            d.Add(new DimensionType { name = "Linear - 2.5mm Arial", style = DimensionStyleType.Linear }, BuiltInCategory.OST_Dimensions);
            d.Add(new SpotDimensionType { name = "Spot Elevation", style = DimensionStyleType.SpotElevation }, BuiltInCategory.OST_Dimensions);
            d.Add(new SpotDimensionType { name = "Spot Coordinate", style = DimensionStyleType.SpotCoordinate }, BuiltInCategory.OST_Dimensions);
            d.Add(new FilledRegionType { name = "Solid Black" });
            d.Add(new LinePatternElement { name = "Dash" });
        }
    }

    public partial class ViewPlan : View
    {
        public Level GenLevel { get { return doc.Get(levelId) as Level; } }
        public static ViewPlan Create(Document doc, ElementId viewFamilyTypeId, ElementId levelId)
        {
            var f = Family(doc, viewFamilyTypeId, ViewFamily.FloorPlan, ViewFamily.CeilingPlan);
            if (!(doc.Get(levelId.v) is Level l)) throw new ArgumentException("The element is not a level.");
            var t = f.ViewFamily == ViewFamily.FloorPlan ? ViewType.FloorPlan : ViewType.CeilingPlan;
            return doc.Add(new ViewPlan { typeId = f.id, levelId = l.id, type = t, name = Free(doc, t, l.name) });
        }
        // A plan goes with its level.
        internal override bool Depends(long other) { return other == levelId; }
    }

    public partial class ViewSection : View
    {
        internal long marker = -1;
        internal int index;
        public static ViewSection CreateSection(Document doc, ElementId viewFamilyTypeId, BoundingBoxXYZ box)
        {
            var f = Family(doc, viewFamilyTypeId, ViewFamily.Section);
            if (box == null) throw new ArgumentNullException("box");
            var n = doc.All<View>().Count(v => v.type == ViewType.Section) + 1;
            return doc.Add(new ViewSection { typeId = f.id, type = ViewType.Section, crop = Copy(box), cropOn = true, name = Free(doc, ViewType.Section, "Section " + n) });
        }
        // An elevation faces as its marker turns it; a section along its box's z.
        internal override XYZ Direction()
        {
            return doc.Get(marker) is ElevationMarker m ? m.Facing(index) : crop?.tf.bz ?? XYZ.BasisZ;
        }
        internal override bool Depends(long other) { return other == marker; }
    }

    // A marker of four elevations a quarter turn apart, turned with the marker.
    public partial class ElevationMarker : Element
    {
        internal int scale;
        public static ElevationMarker CreateElevationMarker(Document doc, ElementId viewFamilyTypeId, XYZ origin, int scale)
        {
            var f = View.Family(doc, viewFamilyTypeId, ViewFamily.Elevation);
            return doc.Add(new ElevationMarker { typeId = f.id, scale = scale, loc = new LocationPoint { point = origin } });
        }
        public bool IsAvailableIndex(int i) { return i >= 0 && i < 4 && !doc.All<ViewSection>().Any(v => v.marker == id && v.index == i); }
        public ViewSection CreateElevation(Document doc, ElementId planViewId, int index)
        {
            if (!IsAvailableIndex(index)) throw new ArgumentException("The index is not available.");
            if (!(doc.Get(planViewId.v) is ViewPlan)) throw new ArgumentException("The view is not a plan.");
            var n = doc.All<ElevationMarker>().Count(m => m.id <= id);
            var name = View.Free(doc, ViewType.Elevation, "Elevation " + n + " - " + "abcd"[index]);
            return doc.Add(new ViewSection { typeId = typeId, type = ViewType.Elevation, marker = id, index = index, scale = scale, name = name });
        }
        internal XYZ Facing(int i)
        {
            var a = i * Math.PI / 2 + ((LocationPoint)loc).rotation;
            return new XYZ(Math.Cos(a), Math.Sin(a), 0);
        }
    }

    public partial class View3D : View
    {
        internal bool locked, perspective, boxOn;
        internal BoundingBoxXYZ box;
        internal XYZ eye = XYZ.Zero, up = new XYZ(1, 1, 2).Normalize(), forward = new XYZ(1, 1, -1).Normalize();
        public bool IsLocked { get { return locked; } }
        public bool IsPerspective { get { return perspective; } }
        public bool IsSectionBoxActive { get { return boxOn; } set { boxOn = value; } }
        public void SetSectionBox(BoundingBoxXYZ b) { box = Copy(b); }
        public BoundingBoxXYZ GetSectionBox() { return Copy(box); }
        public void SaveOrientationAndLock() { locked = true; }
        public ViewOrientation3D GetOrientation() { return new ViewOrientation3D(eye, up, forward); }
        public void SetOrientation(ViewOrientation3D o)
        {
            if (locked) throw new InvalidOperationException("The view is locked.");
            eye = o.eye; up = o.up; forward = o.forward;
        }
        public static View3D CreateIsometric(Document doc, ElementId viewFamilyTypeId) { return Make(doc, viewFamilyTypeId, false); }
        public static View3D CreatePerspective(Document doc, ElementId viewFamilyTypeId) { return Make(doc, viewFamilyTypeId, true); }
        static View3D Make(Document doc, ElementId vft, bool perspective)
        {
            var f = Family(doc, vft, ViewFamily.ThreeDimensional);
            var n = doc.All<View>().Count(v => v.type == ViewType.ThreeD) + 1;
            return doc.Add(new View3D { typeId = f.id, type = ViewType.ThreeD, perspective = perspective, name = Free(doc, ViewType.ThreeD, "3D View " + n) });
        }
        internal override XYZ Direction() { return -forward; }
    }

    public partial class ViewOrientation3D
    {
        internal XYZ eye, up, forward;
        public XYZ EyePosition { get { return eye; } }
        public XYZ UpDirection { get { return up; } }
        public XYZ ForwardDirection { get { return forward; } }
        public ViewOrientation3D(XYZ eye, XYZ up, XYZ forward) { this.eye = eye; this.up = up; this.forward = forward; }
    }

    public partial class ViewSchedule : View
    {
        internal ScheduleDefinition def;
        public ScheduleDefinition Definition { get { def.doc = doc; return def; } }
        /// <summary>
        /// Always false in this stub, unlike Revit, which reports true for a title block revision
        /// schedule.
        /// </summary>
        public bool IsTitleblockRevisionSchedule { get { return false; } }
        /// <summary>
        /// Always false in this stub, unlike Revit, which reports true for a keynote legend's
        /// internal schedule.
        /// </summary>
        public bool IsInternalKeynoteSchedule { get { return false; } }
        public static ViewSchedule CreateSchedule(Document doc, ElementId categoryId) { return Make(doc, categoryId.v, false, " Schedule"); }
        /// <summary>
        /// The area scheme is ignored in this stub, unlike Revit, which uses it to make an area
        /// schedule for that scheme.
        /// </summary>
        public static ViewSchedule CreateSchedule(Document doc, ElementId categoryId, ElementId areaSchemeId) { return Make(doc, categoryId.v, false, " Schedule"); }
        public static ViewSchedule CreateSheetList(Document doc) { return Make(doc, (long)BuiltInCategory.OST_Sheets, false, " List"); }
        public static ViewSchedule CreateViewList(Document doc) { return Make(doc, (long)BuiltInCategory.OST_Views, false, " List"); }
        public static ViewSchedule CreateMaterialTakeoff(Document doc, ElementId categoryId) { return Make(doc, categoryId.v, true, " Material Takeoff"); }
        static ViewSchedule Make(Document doc, long cat, bool takeoff, string suffix)
        {
            var c = Category.GetCategory(doc, new ElementId(cat));
            if (c == null) throw new ArgumentException("The category cannot be scheduled.");
            return doc.Add(new ViewSchedule { type = ViewType.Schedule, def = new ScheduleDefinition { cat = cat, takeoff = takeoff }, name = Free(doc, ViewType.Schedule, c.Name + suffix) });
        }
    }

    public partial class ScheduleDefinition
    {
        internal long cat;
        internal bool takeoff;
        internal List<ScheduleField> fields = new List<ScheduleField>();
        [Newtonsoft.Json.JsonIgnore] internal Document doc;
        public bool IsMaterialTakeoff { get { return takeoff; } }
        /// <summary>
        /// Always false in this stub, unlike Revit, which reports true for key schedules.
        /// </summary>
        public bool IsKeySchedule { get { return false; } }
        public ElementId CategoryId { get { return new ElementId(cat); } }
        // The built-in parameters that the category's elements carry, and the parameters bound to it.
        // Sheets and views, made after their lists, carry a view's.
        public IList<SchedulableField> GetSchedulableFields()
        {
            var els = doc.elements.Values.Where(e => (long)e.cat == cat && !(e is ElementType)).ToList();
            if (els.Count == 0) els.Add(cat == (long)BuiltInCategory.OST_Sheets || cat == (long)BuiltInCategory.OST_Views ? new View() : new Element());
            var r = els.SelectMany(Parameter.Owned).Distinct().Select(b => new SchedulableField { pid = (long)b, name = b.ToString() }).ToList();
            r.AddRange(doc.bound.Where(b => b.binding.cats.items.Any(c => c.id == cat)).Select(b => new SchedulableField { pid = b.id, name = b.def.name }));
            return r;
        }
        public ScheduleField AddField(SchedulableField f)
        {
            var s = new ScheduleField { pid = f.pid, name = f.name };
            fields.Add(s);
            return s;
        }
        public int GetFieldCount() { return fields.Count; }
        public ScheduleField GetField(int index) { return fields[index]; }
    }

    public partial class SchedulableField
    {
        internal long pid; internal string name;
        public ElementId ParameterId { get { return new ElementId(pid); } }
        public string GetName(Document doc) { return name; }
    }

    public partial class ScheduleField
    {
        internal long pid; internal string name;
        public ElementId ParameterId { get { return new ElementId(pid); } }
        public string GetName() { return name; }
    }

    public partial class ViewSheet : View
    {
        internal string number;
        internal long title = -1;
        public string SheetNumber
        {
            get { return number; }
            set
            {
                if (doc.All<ViewSheet>().Any(s => s != this && s.number == value)) throw new ArgumentException("The sheet number is already in use.");
                number = value;
            }
        }
        /// <summary>
        /// Always false in this stub, unlike Revit, which reports true for placeholder sheets.
        /// </summary>
        public bool IsPlaceholder { get { return false; } }
        public ISet<ElementId> GetAllViewports() { return new HashSet<ElementId>(doc.All<Viewport>().Where(v => v.ownerViewId == id).Select(v => v.Id)); }
        /// <summary>
        /// This stub only keeps the title block type's id and never checks it, unlike Revit, which
        /// places a title block instance of that type on the new sheet.
        /// </summary>
        public static ViewSheet Create(Document doc, ElementId titleBlockTypeId)
        {
            var n = 101;
            while (doc.All<ViewSheet>().Any(s => s.number == "A" + n)) n++;
            return doc.Add(new ViewSheet { type = ViewType.DrawingSheet, name = "Unnamed", number = "A" + n, title = titleBlockTypeId.v });
        }
    }

    public partial class Viewport : Element
    {
        internal long view = -1;
        internal XYZ center;
        public ElementId ViewId { get { return new ElementId(view); } }
        public XYZ GetBoxCenter() { return center; }
        // A view that is no template, sheet or schedule, and on no sheet yet.
        public static bool CanAddViewToSheet(Document doc, ElementId sheetId, ElementId viewId)
        {
            // Any view already on a sheet is refused in this stub, unlike Revit, which lets a
            // legend view be placed on several sheets.
            return doc.Get(sheetId.v) is ViewSheet && doc.Get(viewId.v) is View v && !v.isTemplate && !(v is ViewSheet) && !(v is ViewSchedule)
                && !doc.All<Viewport>().Any(p => p.view == v.id);
        }
        public static Viewport Create(Document doc, ElementId sheetId, ElementId viewId, XYZ point)
        {
            if (!CanAddViewToSheet(doc, sheetId, viewId)) throw new ArgumentException("The view cannot be placed on the sheet.");
            return doc.Add(new Viewport { ownerViewId = sheetId.v, view = viewId.v, center = point });
        }
        internal override bool Depends(long other) { return other == view; }
    }

    public partial class ScheduleSheetInstance : Element
    {
        internal long schedule = -1;
        internal XYZ point;
        /// <summary>
        /// Always false in this stub, unlike Revit, which reports true for a revision schedule
        /// shown in a title block.
        /// </summary>
        public bool IsTitleblockRevisionSchedule { get { return false; } }
        public XYZ Point { get { return point; } }
        public ElementId ScheduleId { get { return new ElementId(schedule); } }
        public static ScheduleSheetInstance Create(Document doc, ElementId sheetId, ElementId scheduleId, XYZ origin)
        {
            if (!(doc.Get(sheetId.v) is ViewSheet) || !(doc.Get(scheduleId.v) is ViewSchedule)) throw new ArgumentException("A schedule goes on a sheet.");
            return doc.Add(new ScheduleSheetInstance { ownerViewId = sheetId.v, schedule = scheduleId.v, point = origin });
        }
        internal override bool Depends(long other) { return other == schedule; }
    }
}
