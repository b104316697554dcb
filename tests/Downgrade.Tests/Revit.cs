using System;
using System.Collections.Generic;
using System.IO;
using Cam.Downgrade;
using Cam.Downgrade.Ui;
using Newtonsoft.Json;

// Revit runs one job at a time, and the add-in keeps its run in static state.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Cam.Downgrade.Tests
{
    // Runs the panel's jobs through the add-in's own host, started by the stand-in Revit program.
    public static class Revit
    {
        // Builds the model into an .rvt, exports that back, and returns the tally and the model read back.
        public static Tuple<JobResult, JobResult, CamModel> RoundTrip(string modelJson, Action<string> buildStage = null, Action<string> exportStage = null)
        {
            var app = RevitProgram.Program.Start("2024");
            var dir = Path.Combine(Path.GetTempPath(), "cam-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var json = Path.Combine(dir, "model.json");
            File.WriteAllText(json, modelJson);
            var built = RevitProgram.Program.Build(app, json, Path.Combine(dir, "model.rvt"), buildStage ?? (s => { }));
            var back = Path.Combine(dir, "back.json");
            var read = RevitProgram.Program.Export(app, Path.Combine(dir, "model.rvt"), back, exportStage ?? (s => { }));
            var m = File.Exists(back) ? JsonConvert.DeserializeObject<CamModel>(File.ReadAllText(back)) : null;
            return Tuple.Create(built, read, m);
        }

        public static string Example(string name) { return File.ReadAllText(Path.Combine(Root(), "examples", name)); }

        // A model of the test data folder.
        public static string Data(string name) { return File.ReadAllText(Path.Combine(Root(), "tests", "Downgrade.Tests", "Data", name)); }

        static string Root()
        {
            var d = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "examples"))) d = Path.GetDirectoryName(d);
            return d;
        }

        public static long Made(JobResult r, string row) { return (long?)r.Made[row]?["Made"] ?? 0; }
    }
}
