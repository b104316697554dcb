// The stand-in Revit program (not Revit): it does Revit's part and no more. It makes the
// application, writes Revit's installed templates that the add-in looks for, starts the add-in
// through App.OnStartup, and, since the WPF panel cannot show here, presses the panel's two jobs
// through the add-in's own IRevitHost.
//   RevitProgram build <model.json> <out.rvt>
//   RevitProgram export <model.rvt> <out.json>
// The Revit version is the setting REVIT_VERSION (default 2024).
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Cam.Downgrade;
using Cam.Downgrade.Ui;

namespace RevitProgram
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3 || args[0] != "build" && args[0] != "export")
            {
                Console.Error.WriteLine("usage: RevitProgram build <model.json> <out.rvt> | export <model.rvt> <out.json>");
                return 2;
            }
            var app = Start(Environment.GetEnvironmentVariable("REVIT_VERSION") ?? "2024");
            var r = args[0] == "build" ? Build(app, args[1], args[2], Console.WriteLine) : Export(app, args[1], args[2], Console.WriteLine);
            Console.WriteLine("ok: " + r.Ok + (r.Cancelled ? " (cancelled)" : "") + (r.Error != null ? " error: " + r.Error : ""));
            Console.WriteLine("seconds: " + r.Seconds.ToString("0.00"));
            if (r.Made != null) Console.WriteLine("tally: " + r.Made.ToString(Newtonsoft.Json.Formatting.Indented));
            if (r.Counts != null) foreach (var kv in r.Counts) Console.WriteLine("count: " + kv.Key + " " + kv.Value);
            return r.Ok ? 0 : 1;
        }

        // Revit starts: its templates are in place, then the add-in starts and Revit is ready.
        public static Application Start(string version)
        {
            var app = new Application(version);
            WriteTemplates(app);
            var ui = new UIControlledApplication(app);
            new App().OnStartup(ui);
            ui.ControlledApplication.RaiseInitialized();
            return app;
        }

        public static JobResult Build(Application app, string json, string rvt, Action<string> say)
        {
            return RevitUi.Host.Build(Path.GetFullPath(json), Path.GetFullPath(rvt), Stage(say), () => false).Result;
        }

        public static JobResult Export(Application app, string rvt, string json, Action<string> say)
        {
            new UIApplication(app).OpenAndActivateDocument(Path.GetFullPath(rvt));
            return RevitUi.Host.Export(Path.GetFullPath(json), Stage(say), () => false).Result;
        }

        // Stage names only; the plan and tick messages are for the progress bar.
        static Action<string> Stage(Action<string> say)
        {
            return s => { if (!s.StartsWith("plan|") && !s.StartsWith("at|")) say("stage: " + s); };
        }

        // Revit's installed templates, each an empty document of its kind, at the names the add-in
        // checks (relative names under the working folder where the system has no C: drive).
        static void WriteTemplates(Application app)
        {
            var root = @"C:\ProgramData\Autodesk\RVT " + app.VersionNumber;
            foreach (var u in new[] { UnitSystem.Metric, UnitSystem.Imperial })
            {
                var rel = u == UnitSystem.Metric ? @"English\Default-Multi-Discipline_Metric.rte" : @"English-Imperial\Default-Multi-discipline.rte";
                var path = Path.Combine(root + @"\Templates", rel);
                Application.EmptyProject(u).SaveAs(path);
            }
            var fams = new[] {
                Tuple.Create("Metric Generic Model.rft", BuiltInCategory.OST_GenericModel),
                Tuple.Create("Metric Door.rft", BuiltInCategory.OST_Doors),
                Tuple.Create("Metric Window.rft", BuiltInCategory.OST_Windows),
                Tuple.Create("Metric Door - Curtain Wall.rft", BuiltInCategory.OST_Doors),
                Tuple.Create("Metric Window - Curtain Wall.rft", BuiltInCategory.OST_Windows),
                Tuple.Create("Metric Curtain Wall Panel.rft", BuiltInCategory.OST_CurtainWallPanels),
                Tuple.Create("Metric Profile.rft", BuiltInCategory.OST_ProfileFamilies),
                Tuple.Create("Metric Structural Column.rft", BuiltInCategory.OST_StructuralColumns),
                Tuple.Create("Metric Structural Framing - Beams and Braces.rft", BuiltInCategory.OST_StructuralFraming) };
            foreach (var f in fams)
            {
                var path = Path.Combine(root + @"\Family Templates\English", f.Item1);
                Application.EmptyFamily(f.Item2).SaveAs(path);
            }
        }
    }
}
