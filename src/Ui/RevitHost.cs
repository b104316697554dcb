using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace Cam.Downgrade.Ui {

    /// <summary>
    /// The panel's link to Revit. Jobs run inside Revit's API context through one external event;
    /// each returns its result through a task that completes when Revit has run it.
    /// </summary>
    public class RevitHost : IRevitHost {
        private readonly Runner runner = new Runner();
        private readonly ExternalEvent ev;
        private UIApplication uiapp;

        public event Action ModelChanged;

        // Made at startup, which is an API context, as ExternalEvent.Create needs.
        public RevitHost() { ev = ExternalEvent.Create(runner); }

        internal void Attach(UIApplication ui)
        {
            uiapp = ui;
            ui.Application.DocumentOpened += (s, e) => Changed();
            ui.Application.DocumentClosed += (s, e) => Changed();
            ui.ViewActivated += (s, e) => Changed();
        }

        private void Changed()
        {
            // A broken listener must not break Revit's own event.
            try { Action a = ModelChanged; if (a != null) a(); } catch { }
        }

        public int RevitVersion { get { return int.Parse(uiapp.Application.VersionNumber); } }

        public ModelInfo Model
        {
            get
            {
                var doc = uiapp?.ActiveUIDocument?.Document;
                if (doc == null) return new ModelInfo();
                // An unsaved model has no file, so its size stays 0.
                long bytes = 0;
                try { if (File.Exists(doc.PathName)) bytes = new FileInfo(doc.PathName).Length; } catch { }
                return new ModelInfo { Exists = true, Name = doc.Title, Path = doc.PathName, Bytes = bytes, IsFamily = doc.IsFamilyDocument };
            }
        }

        public Task<JobResult> Export(string jsonPath, Action<string> stage, Func<bool> cancel)
        {
            return Run(stage, cancel, ui =>
            {
                var doc = ui.ActiveUIDocument.Document;
                Extract.ResetForPanel();
                // Read writes the model to the output file itself and leaves its summary in Log.Extra.
                Extract.Read(ui.Application, doc, new JobFile { Input = doc.PathName, Output = jsonPath });
                return new JobResult { Counts = Counts(Log.Extra) };
            });
        }

        public Task<JobResult> Build(string jsonPath, string rvtPath, Action<string> stage, Func<bool> cancel)
        {
            return Run(stage, cancel, ui =>
            {
                Rebuild.ResetForPanel();
                Rebuild.Run(ui.Application, new JobFile { Input = jsonPath, Output = rvtPath });
                return new JobResult { Made = Made(Log.Extra) };
            });
        }

        // Queues the job for Revit's API context; the task ends when Revit has run it.
        private Task<JobResult> Run(Action<string> stage, Func<bool> cancel, Func<UIApplication, JobResult> work)
        {
            var done = new TaskCompletionSource<JobResult>();
            runner.Jobs.Enqueue(ui => done.SetResult(Job(ui, stage, cancel, work)));
            ev.Raise();
            return done.Task;
        }

        // One job with the log wired to the panel and Revit's failures handled while it runs.
        private static JobResult Job(UIApplication ui, Action<string> stage, Func<bool> cancel, Func<UIApplication, JobResult> work)
        {
            Log.Lines.Clear();
            Log.Extra = null; Log.Ok = false; Log.Seconds = 0;
            Log.OnProgress = stage;
            Log.CancelRequested = cancel;
            var clock = Stopwatch.StartNew();
            var app = ui.Application;
            app.FailuresProcessing += Failures.Handle;
            JobResult res;
            try { res = work(ui); res.Ok = true; }
            // Log.Stage throws this when the cancel delegate says so.
            catch (OperationCanceledException) { res = new JobResult { Cancelled = true }; }
            catch (Exception e) { Log.Add("error: " + e.Message); res = new JobResult { Error = e.Message }; }
            finally
            {
                app.FailuresProcessing -= Failures.Handle;
                Log.OnProgress = null;
                Log.CancelRequested = null;
            }
            Log.Ok = res.Ok;
            res.Seconds = Log.Seconds = clock.Elapsed.TotalSeconds;
            return res;
        }

        // Per category, the elements the export carried, natively or as shapes.
        private static Dictionary<string, long> Counts(object extra)
        {
            var counts = new Dictionary<string, long>();
            var found = JObject.FromObject(extra)["Found"] as JObject;
            if (found == null) return counts;
            foreach (var p in found.Properties())
                counts[p.Name] = (long)p.Value["Native"] + (long)p.Value["Shape"];
            return counts;
        }

        // The build's tally, row by row, as the report reads it.
        private static JObject Made(object extra)
        {
            return JObject.FromObject(extra)["tally"] as JObject ?? new JObject();
        }

        public void Show(string modelPath, long[] ids, string viewName)
        {
            // Opening a document and changing the view need Revit's API context too.
            runner.Jobs.Enqueue(ui =>
            {
                try { ShowIn(ui, modelPath, ids, viewName); }
                catch (Exception e) { Log.Add("show: " + e.Message); }
            });
            ev.Raise();
        }

        // Makes the built model the active one, then selects and shows the ids, or else opens the view by name.
        private static void ShowIn(UIApplication ui, string modelPath, long[] ids, string viewName)
        {
            var uidoc = ui.ActiveUIDocument;
            if (uidoc == null || !string.Equals(uidoc.Document.PathName, modelPath, StringComparison.OrdinalIgnoreCase))
                uidoc = ui.OpenAndActivateDocument(modelPath);
            var doc = uidoc.Document;
            var found = ids.Select(RevitCompat.Id).Where(id => doc.GetElement(id) != null).ToList();
            if (found.Count > 0)
            {
                uidoc.Selection.SetElementIds(found);
                uidoc.ShowElements(found);
                return;
            }
            if (string.IsNullOrEmpty(viewName)) return;
            var view = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .FirstOrDefault(v => !v.IsTemplate && v.Name == viewName);
            if (view != null) uidoc.RequestViewChange(view);
        }

        public void OpenUrl(string url)
        {
            try { Process.Start(url); }
            catch (Exception e) { Log.Add("open: " + e.Message); }
        }

        public void ShowInFolder(string path)
        {
            try
            {
                if (File.Exists(path)) Process.Start("explorer.exe", "/select,\"" + path + "\"");
                else Process.Start(Path.GetDirectoryName(path));
            }
            catch (Exception e) { Log.Add("folder: " + e.Message); }
        }

        // Runs what was queued, in order, each time Revit raises the event.
        private class Runner : IExternalEventHandler {
            public readonly ConcurrentQueue<Action<UIApplication>> Jobs = new ConcurrentQueue<Action<UIApplication>>();

            public void Execute(UIApplication app)
            {
                Action<UIApplication> job;
                while (Jobs.TryDequeue(out job)) job(app);
            }

            public string GetName() { return "Downgrade"; }
        }
    }
}
