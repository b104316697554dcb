using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cam.Downgrade.Ui;
using Xunit;

namespace Cam.Downgrade.Tests
{
    public class JobTests
    {
        [Fact]
        public void CamxCarriesItsHeaderAndModel()
        {
            var dir = Path.Combine(Path.GetTempPath(), "camx-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var json = Path.Combine(dir, "m.json"); File.WriteAllText(json, "{\"Title\":\"T\"}");
            var camx = Path.Combine(dir, Camx.ExportName("Tower", 2022));
            Camx.Write(camx, new CamxHeader { SourceVersion = 2025, TargetVersion = 2022, Ticket = "t1", Model = "Tower" }, json);
            var h = Camx.ReadHeader(camx);
            Assert.Equal(2022, h.TargetVersion);
            Assert.Equal("t1", h.Ticket);
            var back = Path.Combine(dir, "back.json");
            // Unpacking must give back the model text exactly as it was written, not just an equal
            // model.
            Camx.Unpack(camx, back);
            Assert.Equal(File.ReadAllText(json), File.ReadAllText(back));
            // A file that is not a .camx, or none at all, has no header and throws nothing.
            Assert.Null(Camx.ReadHeader(json));
            Assert.Null(Camx.ReadHeader(Path.Combine(dir, "none.camx")));
        }

        [Fact]
        public void StageMapsFollowTheStagesOfARunAndTheTallyHasTheReportsFields()
        {
            var built = new List<string>(); var read = new List<string>();
            // Substring(7) drops the seven characters of a "stage: " prefix, such as Program.Stage
            // adds, leaving the bare stage name to look up in the map.
            var r = Revit.RoundTrip(Revit.Example("model.json"), s => built.Add(s.Substring(7)), s => read.Add(s.Substring(7)));
            foreach (var run in new[] { System.Tuple.Create(StageMap.Build(), built), System.Tuple.Create(StageMap.Export(), read) })
            {
                Assert.NotEmpty(run.Item2);
                // Starting at -1 lets the first stage sit at index 0; each later stage must lie
                // strictly after the one before, so a repeated or out-of-order stage fails.
                int last = -1;
                foreach (var s in run.Item2)
                {
                    Assert.True(run.Item1.Find(s, out int i), s);
                    Assert.True(i > last, s);
                    last = i;
                }
            }
            // The row fields under the names that ReportData.From reads (it needs WPF, which does not run here).
            var walls = r.Item1.Made["Walls"];
            Assert.Equal(4, (long)walls["Made"]);
            Assert.Equal(0, (long)walls["Failed"] + (long)walls["Loss"]);
            Assert.NotNull(walls["Why"]); Assert.NotNull(walls["Ids"]);
        }
    

        [Fact]
        public void CancelStopsTheBuildBeforeTheNextStage()
        {
            RevitProgram.Program.Start("2024");
            var dir = Path.Combine(Path.GetTempPath(), "cancel-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var json = Path.Combine(dir, "m.json"); File.WriteAllText(json, Revit.Example("model.json"));
            var stages = new List<string>();
            // Messages holding a bar are plan or tick messages and are not counted. The cancel
            // check turns true once two stage names have come, so the build must stop before a
            // third and leave no .rvt behind.
            var r = RevitUi.Host.Build(json, Path.Combine(dir, "m.rvt"), s => { if (!s.Contains("|")) stages.Add(s); }, () => stages.Count >= 2).Result;
            Assert.True(r.Cancelled);
            Assert.False(r.Ok);
            Assert.Equal(2, stages.Count);
            Assert.False(File.Exists(Path.Combine(dir, "m.rvt")));
        }
    

        [Fact]
        public void ShowOpensTheBuiltModelAndSelectsTheItemsIds()
        {
            // Each Start makes a new Application, so Session.Of gives it a fresh session whose
            // active document starts out null.
            var app = RevitProgram.Program.Start("2024");
            var dir = Path.Combine(Path.GetTempPath(), "show-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var json = Path.Combine(dir, "m.json"); File.WriteAllText(json, Revit.Example("model.json"));
            var rvt = Path.Combine(dir, "m.rvt");
            Assert.True(RevitUi.Host.Build(json, rvt, s => { }, () => false).Result.Ok);
            var doc = app.OpenDocumentFile(rvt);
            var wall = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Wall)).FirstElementId().Value;
            doc.Close(false);
            // The second id is not in the model; the selection check below shows that only the
            // wall is selected.
            RevitUi.Host.Show(rvt, new[] { wall, 999999999L }, null);
            // A new UIApplication over the same Application shares its Session, so it sees the
            // document that Show made active.
            var ui = new Autodesk.Revit.UI.UIApplication(app).ActiveUIDocument;
            Assert.Equal(rvt, ui.Document.PathName);
            Assert.Equal(new[] { wall }, ui.Selection.Ids.Select(i => i.Value));
            Assert.Equal(rvt, RevitUi.Host.Model.Path);
        }
    }
}
