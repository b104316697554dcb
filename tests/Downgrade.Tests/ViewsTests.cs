/*
 * Round-trips views.json once and checks what the build made and what the export gives back. This
 * covers project parameters and their values, phases, worksets, a view template, plan, section, 3D
 * and schedule views with their notes, tags and dimensions, and a sheet. Exported ids are found
 * through walls, levels and views picked by content, not reused from the file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Cam.Downgrade.Ui;
using Xunit;

namespace Cam.Downgrade.Tests
{
    public class ViewsTests
    {
        // One round trip for both tests; the model names the phase parameter by its number here.
        static readonly string Phase = "@" + (int)BuiltInParameter.PHASE_CREATED;
        /// <summary>
        /// Lazy runs the slow round trip on first use, and both tests read the same result.
        /// </summary>
        static readonly Lazy<Tuple<JobResult, JobResult, CamModel>> Run = new Lazy<Tuple<JobResult, JobResult, CamModel>>(() =>
            Revit.RoundTrip(Revit.Data("views.json").Replace("@PHASE_CREATED", Phase)));

        [Fact]
        public void BuildMakesParametersPhasesWorksetsViewsNotesAndSheets()
        {
            var r = Run.Value.Item1;
            Assert.True(r.Ok, r.Error);
            var want = new Dictionary<string, long>
            {
                { "Project parameters", 1 }, { "Parameter values", 3 }, { "Phases", 2 }, { "Worksets", 3 }, { "Elements put on their workset", 2 },
                { "View templates", 1 }, { "Views with their template", 1 }, { "Views: FloorPlan", 1 }, { "Views: Section", 1 },
                { "Views: ThreeD", 1 }, { "Views: Schedule", 2 }, { "Text notes", 1 }, { "Tags", 1 }, { "Room tags", 1 },
                { "Dimensions", 1 }, { "Sheets", 1 }, { "Views placed on sheets", 3 },
            };
            // The message carries the actual count, so a failure names the row and its value.
            foreach (var kv in want) Assert.True(kv.Value == Revit.Made(r, kv.Key), kv.Key + ": " + Revit.Made(r, kv.Key));
        }

        [Fact]
        public void ExportGivesThemBack()
        {
            Assert.True(Run.Value.Item2.Ok, Run.Value.Item2.Error);
            var m = Run.Value.Item3;
            // The two walls are told apart by where their curves start on Y, at 0 or at 20.
            var w0 = m.Walls.Single(w => w.Curve.Start.Y == 0).Id;
            var w1 = m.Walls.Single(w => w.Curve.Start.Y == 20).Id;

            var def = m.Params.Defs.Single();
            Assert.Equal("Fire Rating|spec:string-1.0.0|True|-2000037", def.Name + "|" + def.DataType + "|" + def.Instance + "|" + string.Join(",", def.Categories));
            Assert.Equal(new[] { "Existing", "Phase 2" }, m.Params.Phases);
            Assert.Equal("s:EI 60", m.Params.Values[w0]["Fire Rating"]);
            Assert.Equal("s:EI 90", m.Params.Values[w1]["Fire Rating"]);
            // Phase values are keyed by the numbered name and hold the phase's name after p:.
            Assert.Equal("p:Phase 2", m.Params.Values[w0][Phase]);
            // Assert.Subset passes when the second set lies within the first, so the export may
            // hold further worksets besides these two.
            Assert.Subset(new HashSet<string>(m.Worksets), new HashSet<string> { "Architecture", "Structure" });
            Assert.Equal("Architecture", m.WorksetOf[w0]);
            Assert.Equal("Structure", m.WorksetOf[w1]);

            var d = m.Docs;
            var tpl = d.Templates.Single();
            Assert.Equal("Plan 1:50|FloorPlan|50|-2000012", tpl.Name + "|" + tpl.Kind + "|" + tpl.Scale + "|" + string.Join(",", tpl.Hidden));
            var plan = d.Views.Single(v => v.Kind == "FloorPlan" && v.Name == "Level 1");
            Assert.Equal(m.Levels.Single(l => l.Name == "Level 1").Id, plan.LevelId);
            Assert.Equal(tpl.Id, plan.TemplateId);
            Assert.Equal(new[] { -2000003L }, plan.Hidden);
            Assert.True(plan.CropOn && ModelTests.Near(plan.Crop.Max, new P(35, 25, 1)));
            Assert.Equal("Stair core", plan.Notes.Single().Text);
            Assert.Equal(w0, plan.Tags.Single(t => !t.Room).Target);
            Assert.Single(plan.Tags, t => t.Room);
            var dim = plan.Dims.Single();
            Assert.Equal(new[] { w0, w1 }, dim.Refs);
            Assert.Equal(19.0, dim.Values.Single(), 6);

            var sec = d.Views.Single(v => v.Kind == "Section");
            Assert.True(ModelTests.Near(sec.Crop.Min, new P(-20, -1, 0)) && ModelTests.Near(sec.Crop.Max, new P(20, 14, 30)) && sec.Crop.Tf[0] == 15);
            var v3 = d.Views.Single(v => v.Kind == "ThreeD");
            Assert.True(ModelTests.Near(v3.Eye, new P(-30, -30, 30)) && ModelTests.Near(v3.SectionBox.Max, new P(30, 20, 6)));
            // Two schedules come back; the regular one is told from the sheet list by
            // ScheduleKind.
            var sch = d.Views.Single(v => v.Kind == "Schedule" && v.ScheduleKind == "regular");
            Assert.Equal(-2000037, sch.CategoryId);
            Assert.Equal(new[] { "Fire Rating", "ALL_MODEL_MARK" }, sch.Fields);
            Assert.Equal(new[] { "ALL_MODEL_MARK", "VIEWER_BOUND_OFFSET_FAR" }, d.Views.Single(v => v.ScheduleKind == "sheetlist").Fields);

            var sheet = d.Sheets.Single();
            Assert.Equal("A101|Plans", sheet.Number + "|" + sheet.Name);
            // The sheet must list the plan before the section, with the schedule kept apart.
            Assert.Equal(new[] { plan.Id, sec.Id }, sheet.Views.Select(x => x.ViewId));
            Assert.Equal(sch.Id, sheet.Schedules.Single().ViewId);
        }
    }
}
