using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Cam.Downgrade.Ui
{
    /// <summary>Everything the report window and the html file show, worked out once.</summary>
    public class ReportData
    {
        /// <summary>Every category, as the converter counted it.</summary>
        public List<ReportRow> Rows = new List<ReportRow>();

        /// <summary>
        /// Why and Ids run in parallel, one id list per reason; Ids may be shorter.
        /// </summary>
        private class Tally { public long Made, Loss, Failed; public List<string> Why = new List<string>(); public List<long[]> Ids = new List<long[]>(); }
        /// <summary>Combine several categories' tallies into one row's worth: counts added, reasons listed in turn so they stay in step.</summary>
        private static Tally Sum(params Tally[] ts)
        {
            var t = new Tally();
            foreach (var x in ts)
            {
                t.Made += x.Made;
                t.Loss += x.Loss;
                t.Failed += x.Failed;
                // Ids can be shorter than Why, so an empty id list pads each gap. Without it, a
                // later category's ids would shift onto the wrong reasons in the combined list.
                for (int n = 0; n < x.Why.Count; n++) { t.Why.Add(x.Why[n]); t.Ids.Add(n < x.Ids.Count ? x.Ids[n] : new long[0]); }
            }
            return t;
        }

        public string Src, Out, OutPath, Note;
        public double Minutes;

        /// <summary>Items made as Revit elements.</summary>
        public long Made { get { return Rows.Sum(r => r.Made); } }
        /// <summary>Items changed a little.</summary>
        public long Changed { get { return Rows.Sum(r => r.Changed); } }
        /// <summary>Items kept as shapes.</summary>
        public long Shape { get { return Rows.Sum(r => r.Shape); } }
        /// <summary>Items not carried.</summary>
        public long NotCarried { get { return Rows.Sum(r => r.NotCarried); } }
        /// <summary>Every item the report counted.</summary>
        public long Total { get { return Made + Changed + Shape + NotCarried; } }

        /// <summary>The summary's headline number: what can be picked up and worked on as Revit elements, out of everything that was carried.</summary>
        public int Percent
        {
            get
            {
                if (Total == 0) return 100;
                // Never print 100% when anything was left behind or kept as a shape: those read
                // as done, but they are not elements. Flooring holds it at 99%; the count itself
                // stays exact and is shown as made / total in the same sentence.
                if (Shape + NotCarried > 0) return Math.Min(99, (int)Math.Floor((Made + Changed) * 100.0 / Total));
                // With no shapes and nothing left out, made plus changed equals Total, so this
                // comes to 100.
                return (int)Math.Round((Made + Changed) * 100.0 / Total);
            }
        }

        /// <summary>The sentence under the headline. Specific, no wrapping.</summary>
        public string Summary
        {
            get
            {
                var parts = new List<string>();
                if (Changed > 0) parts.Add(U.N(Changed) + " changed a little");
                if (Shape > 0) parts.Add(U.N(Shape) + (Shape == 1 ? " kept as a shape" : " kept as shapes"));
                if (NotCarried > 0) parts.Add(U.N(NotCarried) + " not carried");
                // Made and changed count together in the first number. Example: Made 90, Changed 5,
                // Shape 3, NotCarried 2 gives "95 of 100 items. 5 changed a little, 3 kept as
                // shapes, 2 not carried." and a headline of 95%.
                return U.N(Made + Changed) + " of " + U.N(Total) + " items." +
                    (parts.Count > 0 ? " " + Capitalize(string.Join(", ", parts)) + "." : " Nothing changed.");
            }
        }

        /// <summary>The bare numbers the html report's script reads (data.json in the same folder).</summary>
        public JObject Numbers(double seconds)
        {
            var rows = new JObject();
            // A later row with the same Cat replaces an earlier one in the JSON.
            foreach (var r in Rows) rows[r.Cat] = new JObject { ["made"] = r.Made, ["changed"] = r.Changed, ["kept"] = r.Shape, ["not_carried"] = r.NotCarried };
            return new JObject
            {
                ["percent"] = Total == 0 ? 100.0 : Shape + NotCarried > 0 ? Math.Min(99.9, Math.Floor((Made + Changed) * 1000.0 / Total) / 10.0) : Math.Round((Made + Changed) * 1000.0 / Total) / 10.0,
                ["seconds"] = Math.Round(seconds),
                ["made"] = Made, ["changed"] = Changed, ["kept"] = Shape, ["not_carried"] = NotCarried, ["categories"] = rows
            };
        }

        /// <summary>
        /// Null or empty is returned as is; only the first character changes.
        /// </summary>
        internal static string Capitalize(string s) { return string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1); }

        /// <summary>Build the report from the made block and the log lines. Grouping, naming, counting: all here.</summary>
        /// <param name="made">The converter's counts per category (Made, Loss, Failed, Why).</param>
        /// <param name="src">Source file path, name is used.</param>
        /// <param name="outPath">The finished model.</param>
        /// <param name="seconds">Run time, used only for the html report.</param>
        public static ReportData From(JObject made, string src, string outPath, double seconds)
        {
            // Lines of detail for one kind: distinct reasons, each the count it repeats. One distinct reason is still a number,
            // never 1: '205 1st-F1 (cannot be rebuilt)'.
            void Lines(ReportRow row, Tally tally, long count, string kind)
            {
                // Many items sharing one reason become a single line carrying the count, and only
                // the first id list.
                if (tally.Why.Count == 1 && count > 1)
                {
                    var item = Plain(tally.Why[0]); item.Kind = kind;
                    item.Label = U.N(count) + (item.Label == null ? "" : " (" + item.Label + ")");
                    if (tally.Ids.Count > 0) item.Ids = tally.Ids[0];
                    row.Items.Add(item);
                    return;
                }
                for (int k = 0; k < tally.Why.Count && k < 20; k++)
                {
                    var item = Plain(tally.Why[k]); item.Kind = kind;
                    if (k < tally.Ids.Count) item.Ids = tally.Ids[k];
                    row.Items.Add(item);
                }
                // Only the first 20 reasons get a line; the rest of the count is added to what the
                // row already holds. Example: count 30 with 25 reasons lists 20 and adds 10
                // unlisted. The result is never negative when there are more reasons than items.
                row.Unlisted += Math.Max(0L, count - Math.Min(20, tally.Why.Count));
            }
            var d = new ReportData { Src = src, OutPath = outPath, Out = Path.GetFileName(outPath), Minutes = seconds / 60 };
            var all = new Dictionary<string, Tally>();
            // A null block gives a report with no rows.
            foreach (var p in made?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                if (!(p.Value is JObject o)) continue;
                // A missing count reads as 0.
                var t = new Tally { Made = (long?)o["Made"] ?? 0, Loss = (long?)o["Loss"] ?? 0, Failed = (long?)o["Failed"] ?? 0 };
                // Null reasons become empty strings, so later string calls on reasons never see
                // null.
                if (o["Why"] is JArray w) t.Why = w.Select(x => (string)x ?? "").ToList();
                // One id is a number, an item that is several elements is an array.
                if (o["Ids"] is JArray ids) t.Ids = ids.Select(x => x is JArray many ? many.Select(v => (long)v).ToArray() : x.Type == JTokenType.Integer ? new long[] { (long)x } : new long[0]).ToList();
                all[p.Name] = t;
            }
            // A missing category gives an empty tally, which every row builder skips as zero.
            Tally TallyOf(string k) { return all.TryGetValue(k, out var v) ? v : new Tally(); }
            // One row from a category's tally; reasons that were kept as shapes move to the shape column.
            void Group(string cat, Tally t, string sub = null, bool lossIsShape = false)
            {
                if (t.Made + t.Loss + t.Failed == 0) return;
                var row = new ReportRow { Cat = cat, Sub = sub, Made = t.Made };
                if (lossIsShape) row.Shape = t.Loss; // built, but kept as a shape
                else row.Changed = t.Loss;           // built, but changed a little
                row.NotCarried = t.Failed;
                for (int k = 0; k < t.Why.Count; k++)
                {
                    var it = Plain(t.Why[k]);
                    it.Ids = k < t.Ids.Count ? t.Ids[k] : new long[0];
                    // KindOf reads row.NotCarried and row.Changed, so the counts must be set above
                    // before any reason is classified.
                    it.Kind = KindOf(t.Why[k], row, lossIsShape);
                    row.Items.Add(it);
                }
                // A reason kept as a shape inside the converting count is a shape, not a change.
                if (!lossIsShape)
                {
                    int shapes = row.Items.Count(x => x.Kind == "shape");
                    // Reasons judged to be shapes leave the other columns: first out of NotCarried,
                    // then out of Changed, and Shape gains one per reason. Example: Changed 5,
                    // NotCarried 2 and 3 shape reasons give NotCarried 0, Changed 4, Shape 3.
                    if (shapes > 0) { long fromNot = Math.Min(row.NotCarried, shapes); row.NotCarried -= fromNot; row.Changed -= Math.Min(row.Changed, shapes - fromNot); row.Shape += shapes; }
                }
                // Counted items with no reason line of their own. Example: Changed 4, Shape 3 and 5
                // reason lines leave 2 unlisted.
                row.Unlisted = Math.Max(0, row.Changed + row.Shape + row.NotCarried - row.Items.Count);
                d.Rows.Add(row);
            }
            // A row from plain counts; the reasons for what was not carried are grouped, the most frequent first.
            void Counted(string cat, string noun, long count, long chg, long failed, IEnumerable<string> notWhy, string sub = null, string chgReason = null, string notReasonExtra = null, long extraNot = 0)
            {
                if (count + chg + failed + extraNot == 0) return;
                var row = new ReportRow { Cat = cat, Sub = sub, Made = count, Changed = chg, NotCarried = failed + extraNot };
                if (chg > 0 && chgReason != null) row.Items.Add(new ReportItem { Kind = "chg", Label = U.N(chg) + " " + noun, Reason = chgReason });
                if (extraNot > 0 && notReasonExtra != null) row.Items.Add(new ReportItem { Kind = "not", Label = U.N(extraNot) + " " + noun, Reason = notReasonExtra });
                // Reasons are grouped by their plain wording, so log lines that differ only in
                // element number fall into one group.
                var groups = notWhy.Select(w => Plain(w).Reason).GroupBy(x => x).OrderByDescending(g => g.Count()).ToList();
                if (failed > 0)
                {
                    // With one reason or none, a single line carries the whole failed count. With
                    // none, it reads "Not carried".
                    if (groups.Count <= 1) row.Items.Add(new ReportItem { Kind = "not", Label = U.N(failed) + " " + noun, Reason = groups.Count == 1 ? groups[0].Key : "Not carried" });
                    else
                    {
                        long listed = 0;
                        foreach (var grp in groups)
                        {
                            row.Items.Add(new ReportItem { Kind = "not", Label = U.N(grp.Count()) + " " + noun, Reason = grp.Key });
                            listed += grp.Count();
                        }
                        // Failures with no reason behind them are counted as unlisted. More
                        // reasons than failures give 0.
                        row.Unlisted = Math.Max(0, failed - listed);
                    }
                }
                d.Rows.Add(row);
            }
            // The row for a category, added when there is none yet.
            ReportRow RowFor(string cat)
            {
                var row = d.Rows.FirstOrDefault(r => r.Cat == cat);
                // A new row goes to the end, after the fixed rows above, and takes its place in
                // the table order.
                if (row == null) { row = new ReportRow { Cat = cat }; d.Rows.Add(row); }
                return row;
            }
            // Items kept as shapes in a category, with one line saying why.
            void AddShapes(string cat, long n, string label, string reason, long notCarried = 0)
            {
                if (n + notCarried <= 0) return;
                var row = RowFor(cat);
                row.Shape += n;
                row.NotCarried += notCarried;
                if (n > 0) row.Items.Add(new ReportItem { Kind = "shape", Label = label, Reason = reason });
            }
            // The order of these calls is the order of the table rows.
            Group("Walls", TallyOf("Walls")); Group("Floors", TallyOf("Floors")); Group("Ceilings", TallyOf("Ceilings")); Group("Roofs", TallyOf("Roofs"));
            Group("Toposolids", TallyOf("Toposolids")); Group("Topography", TallyOf("Topography")); Group("Doors", TallyOf("Doors")); Group("Windows", TallyOf("Windows"));
            var cws = TallyOf("Curtain walls"); var cps = TallyOf("Curtain panels"); var cms = TallyOf("Curtain mullions (real)");
            // Walls, panels and mullions share one row. The breakdown under the name appears only
            // when curtain walls themselves were counted.
            Group("Curtain walls", Sum(cws, cps, cms), cws.Made + cws.Loss + cws.Failed > 0 ? U.N(cws.Made + cws.Loss + cws.Failed) + " walls, " + U.N(cps.Made + cps.Loss + cps.Failed) + " panels, " + U.N(cms.Made + cms.Loss + cms.Failed) + " mullions" : null);
            // Stairs and railings pass true, so their Loss counts as shapes rather than changes.
            Group("Rooms", TallyOf("Rooms")); Group("Areas", TallyOf("Areas")); Group("Stairs", TallyOf("Stairs (real)"), null, true); Group("Railings", TallyOf("Railings (real)"), null, true); Group("Structural Columns", TallyOf("Structural columns (real)")); Group("Structural Framing", TallyOf("Structural beams (real)"));
            // Items placed as real families count as made in their category.
            foreach (var kv in all.Where(x => x.Key.StartsWith("Placed as families: ")).OrderByDescending(x => x.Value.Made))
            {
                var row = RowFor(kv.Key.Substring("Placed as families: ".Length)); row.Made += kv.Value.Made;
                if (string.IsNullOrEmpty(row.Sub)) row.Sub = "real families, same look";
            }
            foreach (var kv in all.Where(x => x.Key.StartsWith("Real: ")))
            {
                // The Substring lengths 6, 9, 13 and 15 here and below are the lengths of each key
                // prefix, so a renamed prefix needs its number changed too.
                var row = RowFor(kv.Key.Substring(6)); var v = kv.Value;
                row.Made += v.Made; row.Changed += v.Loss;
                if (v.Loss > 0) Lines(row, v, v.Loss, "chg");
            }
            foreach (var kv in all.Where(x => x.Key.StartsWith("Changed: ")))
            {
                // In "Changed:" and "Not carried:" tallies, Made holds the count for that column,
                // not items made.
                var row = RowFor(kv.Key.Substring(9)); row.Changed += kv.Value.Made;
                Lines(row, kv.Value, kv.Value.Made, "chg");
            }
            foreach (var kv in all.Where(x => x.Key.StartsWith("Not carried: ")))
            {
                var row = RowFor(kv.Key.Substring(13)); row.NotCarried += kv.Value.Made;
                Lines(row, kv.Value, kv.Value.Made, "not");
            }
            // Reasons for items kept as shapes, listed under their category.
            foreach (var kv in all.Where(x => x.Key.StartsWith("Shape reasons: ")))
            {
                var row = RowFor(kv.Key.Substring(15));
                // Adds reason lines only, not counts, capped at 20 with nothing added to Unlisted.
                foreach (var w in kv.Value.Why.Take(20)) { var ri = Plain(w); ri.Kind = "shape"; row.Items.Add(ri); }
            }
            // No door or window family in the Revit installed: the hole is cut and the element goes without its look, counted as a shape.
            foreach (var n in new[] { "Doors", "Windows" })
            { var sh = TallyOf(n + " kept as shapes"); AddShapes(n, sh.Made, U.N(sh.Made) + " " + n.ToLowerInvariant(), "No family for them in this Revit, so the hole is cut and their look is kept as a shape", sh.Failed); }
            var shapeWalls = TallyOf("Curtain walls kept as shapes").Made;
            AddShapes("Curtain walls", shapeWalls, U.N(shapeWalls) + (shapeWalls == 1 ? " curtain wall" : " curtain walls"), "Their base line is not a line or an arc, so only their panels and mullions are kept, as shapes", 0);
            // Pieces kept as shapes, per category.
            foreach (var kv in all.Where(x => x.Key.StartsWith("Kept as shapes: ")).OrderByDescending(x => x.Value.Made))
            { var type = kv.Key.Substring("Kept as shapes: ".Length); var noun = type == "Curtain walls" ? "panels and mullions" : "pieces"; AddShapes(type, kv.Value.Made, U.N(kv.Value.Made) + " " + (kv.Value.Made == 1 ? "piece" : noun), "Kept as shapes: the same look, but not real Revit elements", 0); }
            // Views: every kind but schedules, as one row.
            var views = new List<string>(all.Keys.Where(k => k.StartsWith("Views: ") && k != "Views: Schedule"));
            if (views.Count > 0) Group("Views", Sum(views.Select(k => TallyOf(k)).ToArray()), "plans, sections, elevations, 3D");
            var sheets = TallyOf("Sheets"); var placed = TallyOf("Views placed on sheets");
            // Made is the sheets; NotCarried is failed view placements plus failed sheets. The noun is
            // singular only for exactly one failure.
            Counted("Sheets", placed.Failed + sheets.Failed == 1 ? "view on a sheet" : "views on sheets", sheets.Made, 0, placed.Failed + sheets.Failed, placed.Why.Concat(sheets.Why),
                sheets.Made > 0 ? U.N(sheets.Made) + " sheets, " + U.N(placed.Made) + " of " + U.N(placed.Made + placed.Failed) + " views placed" : null,
                null, null, 0);
            Group("Schedules", TallyOf("Views: Schedule"));
            var tags = TallyOf("Tags"); var roomTags = TallyOf("Room tags"); var tagsChanged = TallyOf("Tags changed");
            Counted("Tags", tags.Failed + roomTags.Failed == 1 ? "tag" : "tags", tags.Made + roomTags.Made, tagsChanged.Made, tags.Failed + roomTags.Failed,
                tags.Why.Concat(roomTags.Why), roomTags.Made > 0 ? "incl. " + U.N(roomTags.Made) + " room tags" : null,
                tagsChanged.Why.Count > 0 ? Plain(tagsChanged.Why[0]).Reason : null, null, 0);
            var dims = TallyOf("Dimensions"); var dimsChanged = TallyOf("Dimensions changed");
            // Loss counts as not carried, under the fixed reason passed here.
            Counted("Dimensions", "dimensions", dims.Made, dimsChanged.Made, dims.Failed, dims.Why, null,
                dimsChanged.Why.Count > 0 ? Plain(dimsChanged.Why[0]).Reason : null,
                "What they measured is not carried, so they were left out", dims.Loss);
            // Notes are not elements and are not counted.
            var notes = new List<string>();
            // The converter counts "Kept as shapes"/"Placed as families" as well as the per-category breakdowns, so each total is counted
            // only where no per-category key carries the same amount.
            long kept = TallyOf("Kept as shapes").Made, fams = TallyOf("Placed as families").Made;
            // Counted only when no per-category key exists, so the same pieces are not counted
            // twice.
            if (kept > 0) { if (!all.Keys.Any(k => k.StartsWith("Kept as shapes: "))) AddShapes("Other", kept, U.N(kept) + " pieces", "Kept as shapes: the same look, but not real Revit elements"); }
            // Same rule as the shapes total above.
            if (fams > 0) { if (!all.Keys.Any(k => k.StartsWith("Placed as families: "))) RowFor("Other").Made += fams; }
            foreach (var kv in all.Where(x => x.Key.StartsWith("Notes: ")))
                foreach (var w in kv.Value.Why.Take(5)) notes.Add(kv.Key.Substring(7) + ": " + w + ".");
            d.Note = string.Join(" ", notes);

            // Rows whose counts were all moved away are dropped, along with their reason lines.
            // This includes rows that "Shape reasons:" created and that never got a count.
            d.Rows.RemoveAll(r => r.Made + r.Changed + r.Shape + r.NotCarried == 0);
            return d;
        }

        /// <summary>
        /// Matched as plain substrings in any case. The text is consulted only when both columns
        /// hold items, or for stairs and railings with failures.
        /// </summary>
        private static readonly Regex Fails = new Regex("not made|not found|no level|refused|not rebuilt|missing|could not|not bound|no route|not kept|no plan view|no geometry|not cut|not placed|cannot", RegexOptions.IgnoreCase);
        /// Which column a reason belongs in. Geometry Revit refused or that could not be read is not carried; geometry Revit accepted
        /// slightly differently is changed; anything kept as a shape is a shape.
        private static string KindOf(string why, ReportRow row, bool lossIsShape)
        {
            var s = why.ToLowerInvariant();
            // The shape wording outranks everything else, including failure words.
            if (s.Contains("kept as shape") || s.Contains("kept as its look") || s.Contains("kept as a shape")) return "shape";
            // For stairs and railings, a reason goes to "not" only when something failed and its
            // text reads as a failure. Otherwise it stays a shape.
            if (lossIsShape) return row.NotCarried > 0 && Fails.IsMatch(s) ? "not" : "shape";
            // When only one of the two columns has items, every reason goes there, whatever its
            // text.
            if (row.NotCarried == 0) return "chg";
            if (row.Changed == 0) return "not";
            return Fails.IsMatch(s) ? "not" : "chg";
        }

        // Rebuild the log's own sentences as plain language: element kind and number first, then why.
        private static readonly Regex ElemRx = new Regex(@"^(slanted wall|curtain wall|wall sweep|reveal|wall|floor|ceiling|roof|toposolid|topography|stairs|railing|doors?|windows?|column|beam)\s+(-?\d+)[:]?\s*(.*)$", RegexOptions.IgnoreCase);
        private static readonly Regex RoomRx = new Regex(@"^(room|area) (.+?) '(.*?)' (.*)$", RegexOptions.IgnoreCase);
        private static readonly Regex SchedRx = new Regex(@"^schedule '(.*)': (\d+) of (\d+) columns$", RegexOptions.IgnoreCase);
        private static readonly Regex SchemeRx = new Regex(@"^'(.*)': area scheme '(.*)' not in the template, '(.*)' used$", RegexOptions.IgnoreCase);
        private static readonly Regex SectionRx = new Regex(@"^'(.*)' rebuilt as a section \(same box\)$", RegexOptions.IgnoreCase);
        private static readonly Regex NamedRx = new Regex(@"^'(.*?)':\s*(.*)$");

        /// <summary>Name, number and reason, plain. What a report row shows; the log keeps the precise line.</summary>
        public static ReportItem Plain(string why)
        {
            why = (why ?? "").Trim();
            Match mt;
            if ((mt = ElemRx.Match(why)).Success)
            {
                // TrimEnd turns "doors" into "door" and "stairs" into "stair", which is put back
                // just below. The number may be negative, and the colon is optional.
                var kind = mt.Groups[1].Value.ToLowerInvariant().TrimEnd('s');
                if (kind == "stair") kind = "stairs";
                var label = Capitalize(kind) + " " + mt.Groups[2].Value;
                return new ReportItem { Label = label, Reason = ElementReason(mt.Groups[3].Value) };
            }
            if ((mt = RoomRx.Match(why)).Success)
            {
                var label = Capitalize(mt.Groups[1].Value.ToLowerInvariant()) + " " + mt.Groups[2].Value + " '" + mt.Groups[3].Value + "'";
                var r = mt.Groups[4].Value;
                var ar = Regex.Match(r, @"area ([\d.]+) m2, was ([\d.]+) m2");
                if (r.StartsWith("is not enclosed")) return new ReportItem { Label = label, Reason = "Not enclosed, so it has no area" };
                if (ar.Success) return new ReportItem { Label = label, Reason = "Area " + ar.Groups[1].Value + " m², was " + ar.Groups[2].Value + " m²" };
                // Fallback for a line whose remainder lacks the "area ... m2, was ... m2" form but
                // still carries the two figures somewhere.
                var am = Regex.Match(why, @"([\d.]+) m2, was ([\d.]+) m2");
                if (am.Success) return new ReportItem { Label = label, Reason = "Area " + am.Groups[1].Value + " m², was " + am.Groups[2].Value + " m²" };
                return new ReportItem { Label = label, Reason = Capitalize(r) };
            }
            if ((mt = SchedRx.Match(why)).Success) return new ReportItem { Label = "Schedule '" + mt.Groups[1].Value + "'", Reason = mt.Groups[2].Value + " of " + mt.Groups[3].Value + " columns carried", ViewName = mt.Groups[1].Value };
            if ((mt = SchemeRx.Match(why)).Success) return new ReportItem { Label = "Area plan '" + mt.Groups[1].Value + "'", Reason = "Area scheme '" + mt.Groups[2].Value + "' is missing here, '" + mt.Groups[3].Value + "' used", ViewName = mt.Groups[1].Value };
            if ((mt = SectionRx.Match(why)).Success) return new ReportItem { Label = "View '" + mt.Groups[1].Value + "'", Reason = "Rebuilt as a section with the same view box", ViewName = mt.Groups[1].Value };
            // Exact, case-sensitive match on the trimmed line.
            switch (why)
            {
                case "a referenced element or face was not found": return new ReportItem { Reason = "An element or face it measured was not found" };
                case "not made": return new ReportItem { Reason = "Revit did not make it" };
                case "tagged element not rebuilt": return new ReportItem { Reason = "The tagged element was not rebuilt" };
                case "room tag not made": return new ReportItem { Reason = "Revit did not make the room tag" };
                case "view not rebuilt": return new ReportItem { Reason = "Not placed, because the view itself was not rebuilt" };
                case "schedule not rebuilt": return new ReportItem { Reason = "Not placed, because the schedule was not rebuilt" };
            }
            if (why.StartsWith("There is no loaded tag type", StringComparison.OrdinalIgnoreCase)) return new ReportItem { Reason = "No tag family for this kind of element in the older template" };
            if ((mt = NamedRx.Match(why)).Success) return new ReportItem { Label = "'" + mt.Groups[1].Value + "'", Reason = Capitalize(Clean(mt.Groups[2].Value)) };
            return new ReportItem { Reason = Capitalize(Clean(why)) };
        }

        /// <summary>Revit's own sentence about an element, reduced to what matters, with the measurement it used.</summary>
        private static string ElementReason(string r)
        {
            Match mt;
            // Order matters: this fuller pattern must come before the plain height one below, or
            // it would never match. Likewise "sits" precedes the quoted "differs" line.
            if ((mt = Regex.Match(r, @"^height differs by (\d+) cm \(attached to a roof or floor in the source\)")).Success) return "Height differs by " + mt.Groups[1].Value + " cm. It was attached to a roof or floor, so its top is now flat.";
            if ((mt = Regex.Match(r, @"^height differs by (\d+) cm")).Success) return "Height differs by " + mt.Groups[1].Value + " cm";
            if ((mt = Regex.Match(r, @"^plan differs by (\d+) cm")).Success) return "Position differs by " + mt.Groups[1].Value + " cm";
            if ((mt = Regex.Match(r, @"^'(.*)' sits (\d+) cm off its source look")).Success) return "Sits " + mt.Groups[2].Value + " cm away from its original look";
            if ((mt = Regex.Match(r, @"^'(.*)' differs by (\d+) cm")).Success) return "Position differs by " + mt.Groups[2].Value + " cm";
            if ((mt = Regex.Match(r, @"^'(.*)' is a hole only: hole cut")).Success) return "'" + mt.Groups[1].Value + "' is only a hole, so the hole is cut";
            if ((mt = Regex.Match(r, @"^differs by (\d+) cm")).Success) return "Shape differs by " + mt.Groups[1].Value + " cm";
            if ((mt = Regex.Match(r, @"^bottom kept at its height with a type (\d+) cm (thicker|thinner) than '(.*)' \('(.*)'\)")).Success) return "Same shape. Its type is " + mt.Groups[1].Value + " cm " + mt.Groups[2].Value + " ('" + mt.Groups[4].Value + "'), so the bottom stays put";
            if ((mt = Regex.Match(r, @"^rebuilt as a topography surface \(Revit (\d+) has no toposolids\)")).Success) return "Now a topography surface: Revit " + mt.Groups[1].Value + " has no toposolids. Same top, no thickness";
            if ((mt = Regex.Match(r, @"^subdivision rebuilt as a subregion of the topography surface \(Revit (\d+) has no toposolids\)")).Success) return "Now a subregion of the topography surface: Revit " + mt.Groups[1].Value + " has no toposolids";
            if (r.StartsWith("subdivision whose toposolid was not rebuilt")) return "Its toposolid was not rebuilt, so the subdivision was not either";
            if ((mt = Regex.Match(r, @"^(\d+) of (\d+) shape points refused")).Success) return mt.Groups[1].Value + " of " + mt.Groups[2].Value + " shape points could not be set";
            if (r.StartsWith("shape points not set")) return "Its shape points could not be set";
            if (r.StartsWith("a panel has no match")) return "A panel has no match in the original";
            if (r.StartsWith("not all runs straight")) return "Not all runs are straight, so it was kept as a shape";
            if (r.StartsWith("edited profile not rebuilt")) return "Its edited profile could not be rebuilt, so it is a plain wall";
            if (r.StartsWith("taper not accepted")) return "Revit did not accept the taper, so it stands upright";
            if (r.StartsWith("slant not accepted")) return "Revit did not accept the slant, so it stands upright";
            if (r.StartsWith("Revit refused it")) return "Revit refused it, so it is not carried (its mullions stay as shapes)";
            if (r.StartsWith("level missing") || r.StartsWith("no level")) return "Its level was not found";
            if (r.StartsWith("not kept by Revit")) return "Revit did not keep it";
            if (r.StartsWith("a landing not made")) return "A landing could not be made";
            if (r.StartsWith("host not set")) return "Could not be attached to its stairs";
            if ((mt = Regex.Match(r, @"^(\d+) of (\d+) grid lines")).Success) return mt.Groups[1].Value + " of " + mt.Groups[2].Value + " grid lines placed";
            if (r.StartsWith("a grid line was not placed")) return "A grid line could not be placed";
            return Capitalize(Clean(r));
        }

        private static string Clean(string s)
        {
            // Only the first line is kept; Singleline lets the pattern run to the end of the
            // string.
            s = Regex.Replace(s ?? "", @"\r?\n.*$", "", RegexOptions.Singleline).Trim();
            // The result is at most 160 characters: 157 and "...".
            return s.Length <= 160 ? s : s.Substring(0, 157) + "...";
        }

        /// <summary>A self-contained html report, no outside files or styles.</summary>
        public string Html()
        {
            // Every piece of text from the model or log goes through this; null becomes empty.
            string E(string s) { return WebUtility.HtmlEncode(s ?? ""); }
            string Num(long v, string cls) { return v != 0 ? "<span class=" + cls + ">" + U.N(v) + "</span>" : "<span class=z>0</span>"; }
            var b = new StringBuilder();
            b.Append("<!doctype html><html lang=en><head><meta charset=utf-8><title>ConvertAnyModel report</title><style>");
            b.Append("body{font:13px/1.4 'Segoe UI',system-ui,sans-serif;color:#1b1d22;margin:32px auto;max-width:980px;padding:0 16px}h1{font-size:26px;font-weight:600;margin:0}h1 span{color:#1f3fd1}");
            b.Append(".sub{color:#5d636e;margin:6px 0 14px}.file{font:12px Consolas,monospace;color:#3a3f47}.mix{display:flex;height:10px;border-radius:99px;overflow:hidden;background:#eef0f3}.mix i{display:block}");
            b.Append(".leg{display:flex;gap:16px;font-size:12px;margin:7px 0 16px}.leg i{display:inline-block;width:9px;height:9px;border-radius:2px;margin-right:6px}");
            b.Append("table{width:100%;border-collapse:collapse;border:1px solid #dfe2e7}th{background:#f4f5f7;text-align:right;padding:7px 12px;font-size:12px;color:#4a4f58}th:first-child,td:first-child{text-align:left}");
            b.Append("td{padding:6px 12px;border-top:1px solid #eef0f3;text-align:right}td small{color:#9aa0aa;margin-left:6px}.z{color:#c3c7ce}.chg{color:#a9620a;font-weight:600}.shape{color:#4f5d75;font-weight:600}.not{color:#b4232a;font-weight:600}");
            b.Append("tr.d td{background:#f7f9ff;text-align:left;padding:4px 12px 4px 32px;color:#1b1d22}.k{font-size:11px;font-weight:600;border-radius:3px;padding:1px 6px;margin-right:10px}.k.chg{background:#fff4e2}.k.shape{background:#eceff4}.k.not{background:#fdecec}.lab{color:#4a4f58;margin-right:10px}");
            b.Append(".note{color:#5d636e;margin-top:14px;font-size:12px}</style></head><body>");
            b.Append(string.Format("<h1><span>{0}%</span> rebuilt as real Revit elements</h1><div class=sub>{1}</div>", Percent, E(Summary)));
            // The run time shows as at least 1 minute. Math.Round rounds halves to even, so 2.5
            // shows as 2.
            b.Append(string.Format("<div class=file>{0} &rarr; {1} &middot; {2} min</div><br>", E(Src), E(Out), Math.Max(1, Math.Round(Minutes))));
            // At least 1, so an empty report draws zero-width bars instead of dividing by zero.
            double tot = Math.Max(1, Total);
            // Invariant culture keeps the decimal point a dot in CSS on any locale. Example: 3 of
            // 8 is "37.50%".
            string w(long v) { return (v / tot * 100).ToString("0.00", CultureInfo.InvariantCulture) + "%"; }
            b.Append("<div class=mix><i style='width:" + w(Made) + ";background:#1f3fd1'></i><i style='width:" + w(Changed) + ";background:#e9a23b'></i><i style='width:" + w(Shape) + ";background:#8b96ab'></i><i style='width:" + w(NotCarried) + ";background:#d6454c'></i></div>");
            b.Append("<div class=leg><span><i style='background:#1f3fd1'></i>Made " + U.N(Made) + "</span><span><i style='background:#e9a23b'></i>Changed " + U.N(Changed) + "</span><span><i style='background:#8b96ab'></i>Kept as shape " + U.N(Shape) + "</span><span><i style='background:#d6454c'></i>Not carried " + U.N(NotCarried) + "</span></div>");
            b.Append("<table><tr><th>Category</th><th>Made</th><th>Changed</th><th>Kept as shape</th><th>Not carried</th></tr>");
            foreach (var r in Rows)
            {
                b.Append("<tr><td>" + E(r.Cat) + (string.IsNullOrEmpty(r.Sub) ? "" : "<small>" + E(r.Sub) + "</small>") + "</td><td>" + Num(r.Made, "") + "</td><td>" + Num(r.Changed, "chg") + "</td><td>" + Num(r.Shape, "shape") + "</td><td>" + Num(r.NotCarried, "not") + "</td></tr>");
                foreach (var x in r.Items)
                    b.Append("<tr class=d><td colspan=5><span class='k " + x.Kind + "'>" + KindName(x.Kind) + "</span><span class=lab>" + E(x.Label) + "</span>" + E(x.Reason) + "</td></tr>");
                if (r.Unlisted > 0) b.Append("<tr class=d><td colspan=5 style='color:#5d636e'>" + U.N(r.Unlisted) + " more not listed</td></tr>");
            }
            b.Append("</table>");
            if (!string.IsNullOrEmpty(Note)) b.Append("<div class=note>" + E(Note) + "</div>");
            // Local time of the machine writing the file.
            b.Append(string.Format("<div class=note>Made with ConvertAnyModel on {0:d MMM yyyy}.</div></body></html>", DateTime.Now));
            return b.ToString();
        }
        /// <summary>
        /// Any other kind, null included, reads "Not carried".
        /// </summary>
        public static string KindName(string k) { return k == "chg" ? "Changed" : k == "shape" ? "Kept as shape" : "Not carried"; }
    }
}
