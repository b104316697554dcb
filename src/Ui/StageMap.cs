using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Cam.Downgrade.Ui
{
    /// <summary>
    /// The stages of a run, in the order the worker reports them through Log.Stage, grouped into
    /// the few steps the panel lists. Each stage owns a share of the bar: its weight over the
    /// total. Until a plan arrives the weights are the fixed parts of the worker's own plan.
    /// </summary>
    public class StageMap
    {
        /// <summary>The step labels the panel lists.</summary>
        public readonly string[] Steps;
        private readonly string[] names;
        private readonly int[] step;
        private readonly double[] weight;

        public bool Planned { get; private set; }
        public int Count { get { return names.Length; } }

        // Each step is its label followed by its stages as "name=weight".
        private StageMap(params string[][] steps)
        {
            Steps = steps.Select(s => s[0]).ToArray();
            var n = new List<string>(); var st = new List<int>(); var w = new List<double>();
            for (int i = 0; i < steps.Length; i++)
                foreach (var s in steps[i].Skip(1))
                {
                    int eq = s.LastIndexOf('=');
                    n.Add(s.Substring(0, eq)); st.Add(i);
                    w.Add(double.Parse(s.Substring(eq + 1), CultureInfo.InvariantCulture));
                }
            names = n.ToArray(); step = st.ToArray(); weight = w.ToArray();
        }

        // Extract.Read, with the panel's "start" before it and "pack" after.
        public static StageMap Export()
        {
            return new StageMap(
                new[] { "Getting ready", "start=1" },
                new[] { "Reading levels, walls and floors", "read levels=0.5", "read curtain walls=0.5", "read floors=0.5", "read toposolids, roofs=0.5" },
                new[] { "Reading doors, rooms and stairs", "read doors and windows=0.5", "read rooms=0.5", "read stairs and railings=0.5" },
                new[] { "Reading shapes", "read shapes=1" },
                new[] { "Reading views and sheets", "read views and sheets=0.5", "read notes and tags=0.5", "read areas=0.5", "read line styles=0.5", "read dimensions=0.5", "read sheets=0.5" },
                new[] { "Reading parameters", "read parameters=2", "read write=0.5" },
                new[] { "Packing the .camx file", "pack=2" });
        }

        // The panel's "unpack", then Rebuild.Run from "start" to "save", then "open".
        public static StageMap Build()
        {
            return new StageMap(
                new[] { "Unpacking the file", "unpack=1", "start=8" },
                new[] { "Levels, walls and floors", "levels and types=3", "grids, walls, floors, roofs=3", "curtain walls=1", "wall sweeps=1" },
                new[] { "Doors, windows, rooms and stairs", "door/window families=1", "doors and windows=1", "rooms=1", "stairs and railings=1" },
                new[] { "Families and shapes", "parts=2", "real families=1", "shapes=3", "parameters=1" },
                new[] { "Views and sheets", "views, sheets, notes=5", "views=2", "notes, tags, dimensions=1", "sheets=1" },
                new[] { "Saving the model", "purge=8", "save=8", "open=5" });
        }

        public bool Find(string name, out int idx)
        {
            idx = Array.IndexOf(names, name);
            return idx >= 0;
        }

        public int StepOf(int idx) { return step[idx]; }

        private double Total { get { return weight.Sum(); } }

        // The share of the bar before stage idx.
        public double StartOf(int idx)
        {
            double s = 0;
            for (int k = 0; k < idx; k++) s += weight[k];
            return s / Total;
        }

        public double WidthOf(int idx) { return weight[idx] / Total; }

        /// <summary>The seconds the plan gives stage idx; 0 before a plan, or past the end.</summary>
        public double PlannedSeconds(int idx)
        {
            return Planned && idx >= 0 && idx < weight.Length ? weight[idx] : 0;
        }

        /// <summary>
        /// Takes the worker's seconds per stage. A stage the plan leaves out is given none; a plan
        /// naming none of these stages is ignored.
        /// </summary>
        public void SetPlan(IDictionary<string, double> plan)
        {
            if (!names.Any(plan.ContainsKey)) return;
            for (int k = 0; k < names.Length; k++)
            {
                double v;
                weight[k] = plan.TryGetValue(names[k], out v) ? Math.Max(0, v) : 0;
            }
            Planned = true;
        }
    }

    /// <summary>The phrases that rotate under the progress bar.</summary>
    public static class Quips
    {
        public static readonly string[] All =
        {
            "Counting every wall twice, just in case",
            "Asking the doors politely to fit",
            "Straightening the stairs",
            "Teaching new families old tricks",
            "Folding the roofs neatly",
            "Giving each room its name back",
            "Sweeping up stray lines",
            "Checking the levels are still level",
            "Hanging the sheets out to dry",
            "Lining up the grids"
        };
    }
}
