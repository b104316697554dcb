/*
 * Helpers for the rebuild step: they turn point and curve records into Revit geometry, clear the
 * shared per-panel state, map a skip reason back to the new element ids it names, and measure how
 * far a placed element's bounding box sits from its authored box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Cam.Downgrade
{
    public static partial class Rebuild
    {
        private const double Tolerance = 0.10;
        private const int MaxFreeLooks = 120;
        private const int MaxTypes = 60;

        private static XYZ X(P p) { return new XYZ(p.X, p.Y, p.Z); }
        private static Curve C(CurveDto c)
        {
            // When a mid point is given, the curve is an arc through start, mid and end; otherwise
            // it is a straight bound line.
            if (c.Mid != null) return Arc.Create(X(c.Start), X(c.End), X(c.Mid));
            return Line.CreateBound(X(c.Start), X(c.End));
        }

        /// <summary>
        /// Clears every shared collection and counter listed here so the next pass starts empty;
        /// WhyIds reads NewIds, so stale entries would point at old elements.
        /// </summary>
        internal static void ResetForPanel()
        {
            NewIds.Clear();
            mullionWalls.Clear(); realMullionIds.Clear(); realPanelIds.Clear(); realSweepIds.Clear();
            defTypes.Clear(); defLibKey.Clear(); CappedLooks.Clear(); LooksSummary = "";
            MullionTally = new Tally(); OpeningFamilies.SolidLooks = 0; OpeningFamilies.NestedLooks = 0;
            Docs.Why.Clear(); Docs.SkipWhy.Clear();
        }

        // the live element ids a skip reason names
        private static long[] WhyIds(string why, CamModel m, ILookup<long, long> owners)
        {
            try {
                var me = WhyElem.Match(why ?? "");
                if (me.Success && long.TryParse(me.Groups[1].Value, out long src)) {
                    // source element id → the target it became (or its target owner)
                    if (NewIds.TryGetValue(src, out var self)) return new[] { RevitCompat.get_Value(self) };
                    // The lookup yields an empty sequence for an unknown source, so an unmapped id
                    // gives an empty array.
                    return owners[src].Where(NewIds.ContainsKey).Select(o => RevitCompat.get_Value(NewIds[o])).ToArray(); // nested source → host owner
                }
                var mr = WhyRoom.Match(why ?? "");
                if (mr.Success) {
                    var num = mr.Groups[2].Value; var name = mr.Groups[3].Value;
                    // Rooms and areas match on both number and name, with null treated as empty;
                    // the first match that has a new id wins.
                    IEnumerable<long> srcIds = mr.Groups[1].Value == "room"
                        ? m.Rooms.Where(r => (r.Number ?? "") == num && (r.Name ?? "") == name).Select(r => r.Id)
                        : (m.Docs?.Areas ?? new List<AreaDto>()).Where(a => (a.Number ?? "") == num && (a.Name ?? "") == name).Select(a => a.Id);
                    foreach (var sid in srcIds) if (NewIds.TryGetValue(sid, out var tid)) return new[] { RevitCompat.get_Value(tid) };
                }
            } catch { }
            return new long[0];
        }

        // max six-face distance from the authored box
        private static double Dev(P min, P max, Element e)
        {
            if (min == null || max == null) return 0.0;
            var b = e.get_BoundingBox(null);
            // A missing box gives the largest possible deviation.
            if (b == null) return double.MaxValue;
            // For example, a box whose min X is 0.03 below the authored min, with the other faces
            // exact, gives 0.03, because signs are dropped.
            return Enumerable.Max(new[] { b.Min.X - min.X, b.Min.Y - min.Y, b.Min.Z - min.Z,
                b.Max.X - max.X, b.Max.Y - max.Y, b.Max.Z - max.Z }, Math.Abs);
        }
    }
}
