/*
 * Treats loops of curves as flat XY polygons so callers can test whether a point lies in a region,
 * turn a curve loop into a closed vertex list, and find a point inside a region. Poly flattens the
 * curves and In does the crossing test. Inside picks the largest polygon as the boundary and
 * treats the others as holes. InsidePoint builds on Inside, trying cheaper candidates before a
 * grid search.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cam.Downgrade
{
    public static class Spatial
    {
        /// <summary>
        /// Each curve contributes its start and, when present, its mid point; end points are never
        /// added, so a loop of n plain lines gives n vertices.
        /// </summary>
        private static List<double[]> Poly(List<CurveDto> loop)
        {
            var p = new List<double[]>();
            foreach (var c in loop) { p.Add(new[] { c.Start.X, c.Start.Y }); if (c.Mid != null) p.Add(new[] { c.Mid.X, c.Mid.Y }); }
            return p;
        }
        private static bool In(List<double[]> poly, double x, double y)
        {
            bool inside = false; int j = poly.Count - 1;
            for (int i = 0; i < poly.Count; j = i++)
            {
                var a = poly[i]; var b = poly[j];
                // Even-odd ray cast: an edge flips the result when it straddles y and crosses to
                // the right of x, e.g. square (0,0)-(2,2) and point (1,1) flips once, at x=2, so
                // it is inside.
                if ((a[1] > y) != (b[1] > y) &&
                    x < (b[0] - a[0]) * (y - a[1]) / (b[1] - a[1] + 1e-12) + a[0]) inside = !inside;
            }
            return inside;
        }
        public static bool Inside(List<List<CurveDto>> loops, double x, double y)
        {
            if (loops == null || loops.Count == 0) return false;
            // Loops flattening to fewer than three vertices enclose no area and are dropped.
            var comps = loops.Select(Poly).Where(p => p.Count >= 3).ToList();
            if (comps.Count == 0) return false;
            // Shoelace formula, taken as absolute so winding direction does not matter.
            double AreaOf(List<double[]> p) { double a = 0; for (int i = 0, j = p.Count - 1; i < p.Count; j = i++) a += (p[j][0] + p[i][0]) * (p[j][1] - p[i][1]); return Math.Abs(a / 2); }
            var outer = comps.OrderByDescending(AreaOf).First();
            if (!In(outer, x, y)) return false;
            // A point inside any other polygon counts as outside.
            foreach (var h in comps.Where(p => !ReferenceEquals(p, outer))) if (In(h, x, y)) return false;
            return true;
        }
        /// <summary>
        /// Curves with a mid point become two chords, start-mid and mid-end; an empty loop returns
        /// an empty list.
        /// </summary>
        public static List<P> Closed(List<CurveDto> loop)
        {
            var segs = new List<P[]>();
            foreach (var c in loop)
                if (c.Mid != null) { segs.Add(new[] { c.Start, c.Mid }); segs.Add(new[] { c.Mid, c.End }); }
                else segs.Add(new[] { c.Start, c.End });
            var pts = new List<P>();
            for (int i = 0; i < segs.Count; i++)
            {
                // The modulo pairs the last segment with the first, closing the ring.
                var a = segs[i]; var b = segs[(i + 1) % segs.Count];
                var p = a[1]; var q = b[0];
                if (Math.Abs(p.X - q.X) < 1e-4 && Math.Abs(p.Y - q.Y) < 1e-4) { pts.Add(p); continue; }
                // intersect the two edges if they cross; otherwise a short closing run
                double x1 = a[0].X, y1 = a[0].Y, x2 = a[1].X, y2 = a[1].Y, x3 = b[0].X, y3 = b[0].Y, x4 = b[1].X, y4 = b[1].Y;
                // A zero denominator means the two lines are parallel and have no single crossing.
                double den = (x1 - x2) * (y3 - y4) - (y1 - y2) * (x3 - x4);
                if (Math.Abs(den) > 1e-9)
                {
                    double t = ((x1 - x3) * (y3 - y4) - (y1 - y3) * (x3 - x4)) / den;
                    double ix = x1 + t * (x2 - x1), iy = y1 + t * (y2 - y1);
                    // The crossing is used only within a Manhattan distance of 3.0 from the
                    // segment's end, and it takes that end's Z.
                    if (Math.Abs(ix - p.X) + Math.Abs(iy - p.Y) < 3.0) { pts.Add(new P(ix, iy, p.Z)); continue; }
                }
                // Otherwise both gap ends are kept, forming a short closing run.
                pts.Add(p); pts.Add(q);
            }
            var clean = new List<P>();
            foreach (var p in pts)
                if (clean.Count == 0 || Math.Abs(clean[clean.Count - 1].X - p.X) + Math.Abs(clean[clean.Count - 1].Y - p.Y) > 1e-3) clean.Add(p);
            if (clean.Count > 1 && Math.Abs(clean[0].X - clean[clean.Count - 1].X) + Math.Abs(clean[0].Y - clean[clean.Count - 1].Y) < 1e-3) clean.RemoveAt(clean.Count - 1);
            return clean;
        }
        public static P InsidePoint(List<List<CurveDto>> loops, P given)
        {
            if (loops == null || loops.Count == 0) return null;
            if (given != null && Inside(loops, given.X, given.Y)) return given;
            var all = loops.SelectMany(Poly).ToList();
            // Z comes from the given point, or else from the first curve's start.
            double z = given != null ? given.Z : loops[0][0].Start.Z;
            double cx = all.Average(p => p[0]), cy = all.Average(p => p[1]);
            // The vertex average can fall outside concave shapes, hence the grid fallback.
            if (Inside(loops, cx, cy)) return new P(cx, cy, z);
            double minx = all.Min(p => p[0]), maxx = all.Max(p => p[0]);
            double miny = all.Min(p => p[1]), maxy = all.Max(p => p[1]);
            P best = null; double bd = double.MaxValue;
            // Samples 23 by 23 interior points at 1/24 steps across the bounding box, keeping the
            // one nearest the average; null results when none is inside.
            for (int a = 1; a < 24; a++) for (int b = 1; b < 24; b++)
                {
                    double x = minx + (maxx - minx) * a / 24.0, y = miny + (maxy - miny) * b / 24.0;
                    if (!Inside(loops, x, y)) continue;
                    double d = (x - cx) * (x - cx) + (y - cy) * (y - cy);
                    if (d < bd) { bd = d; best = new P(x, y, z); }
                }
            return best;
        }
    }
}
