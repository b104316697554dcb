/*
 * Shows a conversion report window with a headline percentage and summary, a four-part proportion
 * bar with its legend, a category table whose problem rows expand into item lists, and a footer
 * for saving an HTML copy. Body builds the fixed layout once and calls FillTable, which rebuilds
 * every table row from scratch. Row clicks, Show more links, Show buttons, OpenRows and Select all
 * change the shared open, all and selected state and then call FillTable again. Show buttons hand
 * an item's element ids and view name to the host. SaveHtml writes the report beside the output
 * model, and on later clicks it opens that file instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Cam.Downgrade.Ui {

    public class ReportWindow : Window {
        /// <summary>
        /// Column widths shared by the header row and every category row through RowGrid, so the
        /// columns line up. The first column takes the leftover width and the other four have fixed
        /// pixel widths.
        /// </summary>
        private static readonly GridLength[] Cols = { new GridLength(1, GridUnitType.Star), new GridLength(110), new GridLength(130), new GridLength(150), new GridLength(130) };

        private readonly ReportData d;
        private readonly IRevitHost host;
        private readonly StackPanel tbody = new StackPanel();
        /// <summary>
        /// Rows whose item panel is expanded. FillTable draws a panel for any row in this set.
        /// </summary>
        private readonly HashSet<ReportRow> open = new HashSet<ReportRow>();
        /// <summary>
        /// Expanded rows that list every item instead of only the first five.
        /// </summary>
        private readonly HashSet<ReportRow> all = new HashSet<ReportRow>();
        /// <summary>
        /// Highlighted item, compared by reference in ItemRow.
        /// </summary>
        private ReportItem selected;
        private TextBlock note;
        private Button saveBtn;
        /// <summary>
        /// Path of the written report. Once it is set and the file still exists, the save button
        /// opens the file instead of writing it again.
        /// </summary>
        private string savedHtml;

        public ReportWindow(ReportData d, IRevitHost host) {
            this.d = d; this.host = host;
            Title = "ConvertAnyModel report"; Width = 960; MinWidth = 720; MinHeight = 420;
            // Height is capped at 860 or the work area minus 60, whichever is smaller, so the
            // window fits on short screens.
            Height = Math.Min(860, SystemParameters.WorkArea.Height - 60);
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            UseLayoutRounding = true;
            Icon = Mark.Bitmap(32);
            // At most one row starts expanded: the first row that has problems and items. This
            // must run before Body, because Body calls FillTable, which reads the open set.
            foreach (ReportRow row in d.Rows.Where(r => r.HasProblems && r.Items.Count > 0).Take(1)) open.Add(row);
            Frame.Chrome(this, "ConvertAnyModel report", Body(), true, 32, C.B("#f3f4f6"));
            KeyDown += (s, e) => { if (e.Key == Key.Escape) Close(); };
        }

        /// <summary>
        /// Replaces the expanded set with the rows whose category is among cats. Names that match
        /// no row are ignored, and passing no names collapses every row.
        /// </summary>
        public void OpenRows(params string[] cats) { open.Clear(); foreach (ReportRow r in d.Rows.Where(x => cats.Contains(x.Cat))) open.Add(r); FillTable(); }

        /// <summary>
        /// Finds the first row with the given category. An unknown category or an index past its
        /// item count clears the highlight. The row is not expanded here, so the highlight shows
        /// only when that row is open and the item is among those listed.
        /// </summary>
        public void Select(string cat, int i) {
            ReportRow row = d.Rows.FirstOrDefault(x => x.Cat == cat);
            selected = (row != null && i < row.Items.Count) ? row.Items[i] : null;
            FillTable();
        }

        private UIElement Body() {
            Grid g = new Grid { Background = C.White }; g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); g.RowDefinitions.Add(new RowDefinition()); g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            StackPanel head = new StackPanel { Margin = new Thickness(22, 18, 22, 0) };
            Grid top = new Grid(); top.ColumnDefinitions.Add(new ColumnDefinition()); top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            StackPanel left = new StackPanel();
            TextBlock big = U.T("", 26, FontWeights.SemiBold, C.Ink, true);
            big.Inlines.Add(new Run(d.Percent + "%") { Foreground = C.Accent });
            big.Inlines.Add(new Run(" rebuilt as real Revit elements"));
            left.Children.Add(big);
            TextBlock sum = U.T(d.Summary, 12.5, null, C.Muted, true); sum.Margin = new Thickness(0, 6, 0, 0); left.Children.Add(sum);
            top.Children.Add(left);
            // The duration is rounded and never shown below 1. For example, 0.3 becomes 1 min, and
            // 2.5 becomes 2 min because Math.Round rounds halves to even.
            TextBlock fileLine = U.T(d.Src + "\n→ " + d.Out + " · " + Math.Max(1, Math.Round(d.Minutes)) + " min", 11.5, null, C.B("#3a3f47"), true);
            fileLine.FontFamily = U.Mono; fileLine.TextAlignment = TextAlignment.Right; fileLine.VerticalAlignment = VerticalAlignment.Bottom; fileLine.Margin = new Thickness(18, 0, 0, 0);
            Grid.SetColumn(fileLine, 1); top.Children.Add(fileLine);
            head.Children.Add(top);
            // A floor of 1 avoids dividing by zero when Total is 0. Star widths act only relative
            // to each other, so the bar's proportions come from the four counts themselves. For
            // example, 60, 30, 10 and 0 give widths of 0.6, 0.3, 0.1 and 0 star.
            double tot = Math.Max(1, d.Total);
            Grid mix = new Grid { Height = 10, Margin = new Thickness(0, 14, 0, 0) };
            foreach (Tuple<long, SolidColorBrush> p in new[] { Tuple.Create(d.Made, C.MixMade), Tuple.Create(d.Changed, C.MixChg), Tuple.Create(d.Shape, C.MixShape), Tuple.Create(d.NotCarried, C.MixNot) })
                mix.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0, p.Item1 / tot), GridUnitType.Star) });
            int ix = 0;
            // The segment colours must follow the same order as the column tuples above, because
            // each segment is placed by its index.
            foreach (SolidColorBrush b in new[] { C.MixMade, C.MixChg, C.MixShape, C.MixNot }) {
                Border seg = new Border { Background = b }; Grid.SetColumn(seg, ix++); mix.Children.Add(seg);
            }
            // The rounded clip has no size until layout runs, so its rectangle is reset to the
            // bar's actual size on every resize.
            mix.Clip = new RectangleGeometry { RadiusX = 5, RadiusY = 5 }; mix.SizeChanged += (s, e) => ((RectangleGeometry)mix.Clip).Rect = new Rect(0, 0, mix.ActualWidth, mix.ActualHeight);
            head.Children.Add(new Border { Background = C.B("#eef0f3"), CornerRadius = new CornerRadius(5), Child = mix, Margin = new Thickness(0, 14, 0, 0) });
            // The margin moves from the bar to the outer border so the grey track and the bar
            // share the same bounds.
            mix.Margin = new Thickness(0);
            WrapPanel leg = new WrapPanel { Margin = new Thickness(0, 7, 0, 0) };
            foreach (Tuple<string, long, SolidColorBrush> f in new[] { Tuple.Create("Made", d.Made, C.MixMade), Tuple.Create("Changed", d.Changed, C.MixChg), Tuple.Create("Kept as shape", d.Shape, C.MixShape), Tuple.Create("Not carried", d.NotCarried, C.MixNot) }) {
                StackPanel ls = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 16, 0) };
                ls.Children.Add(new Border { Width = 9, Height = 9, CornerRadius = new CornerRadius(2), Background = f.Item3, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
                ls.Children.Add(U.T(f.Item1 + " " + U.N(f.Item2), 11.5, null, C.B("#3a3f47")));
                leg.Children.Add(ls);
            }
            head.Children.Add(leg);
            g.Children.Add(head);
            Grid cont = new Grid { Margin = new Thickness(22, 14, 22, 0) };
            cont.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); cont.RowDefinitions.Add(new RowDefinition());
            Grid hr = RowGrid(); hr.Background = C.B("#f4f5f7"); hr.Height = 30;
            string[] hds = { "Category", "Made", "Changed", "Kept as shape", "Not carried" };
            // Only the Category header is left-aligned. The count headers are right-aligned with a
            // 12 px inset to match the numbers that Cell places.
            for (int c = 0; c < 5; c++) { TextBlock ht = U.T(hds[c], 11.5, FontWeights.SemiBold, C.B("#4a4f58")); ht.VerticalAlignment = VerticalAlignment.Center; ht.HorizontalAlignment = c == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right; ht.Margin = new Thickness(12, 0, 12, 0); Grid.SetColumn(ht, c); hr.Children.Add(ht); }
            cont.Children.Add(new Border { Child = hr, BorderBrush = C.B("#dfe2e7"), BorderThickness = new Thickness(0, 0, 0, 1) });
            ScrollViewer sv = new ScrollViewer { Content = tbody, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
            Grid.SetRow(sv, 1); cont.Children.Add(sv);
            Border tb = new Border { BorderBrush = C.B("#dfe2e7"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Child = cont, Margin = new Thickness(22, 14, 22, 0), ClipToBounds = true };
            // As with the bar, the margin now sits on the border that wraps the table.
            cont.Margin = new Thickness(0);
            Grid.SetRow(tb, 1); g.Children.Add(tb);
            FillTable();
            Grid foot = new Grid { Background = C.B("#f7f8f9"), Margin = new Thickness(0, 14, 0, 0) }; foot.ColumnDefinitions.Add(new ColumnDefinition()); foot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            note = U.T(d.Note ?? "", 11.5, null, C.Muted, true); note.VerticalAlignment = VerticalAlignment.Center; note.Margin = new Thickness(22, 14, 10, 14);
            foot.Children.Add(note);
            StackPanel fb = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 22, 14) };
            saveBtn = U.Btn("Save report", SaveHtml, "Btn", U.Ic.Doc, 14); saveBtn.Height = 34; saveBtn.MinWidth = 110; saveBtn.FontSize = 13.5;
            Button cl = U.Btn("Close", Close, "Primary", null, 13); cl.Height = 34; cl.MinWidth = 110; cl.FontSize = 13.5; cl.Margin = new Thickness(8, 0, 0, 0);
            fb.Children.Add(saveBtn); fb.Children.Add(cl);
            Grid.SetColumn(fb, 1); foot.Children.Add(fb);
            Border fwrap = new Border { BorderBrush = C.B("#e6e8ec"), BorderThickness = new Thickness(0, 1, 0, 0), Child = foot };
            Grid.SetRow(fwrap, 2); g.Children.Add(fwrap);
            return g;
        }

        private static Grid RowGrid() { Grid g = new Grid(); foreach (GridLength w in Cols) g.ColumnDefinitions.Add(new ColumnDefinition { Width = w }); return g; }

        /// <summary>
        /// Clears and rebuilds every row each time it is called, so it always reflects the current
        /// open, all and selected state without patching existing elements.
        /// </summary>
        private void FillTable() {
            tbody.Children.Clear();
            foreach (ReportRow row in d.Rows) {
                bool isOpen = open.Contains(row);
                Grid g = RowGrid(); g.Height = 30;
                g.Background = isOpen ? C.B("#f7f9ff") : Brushes.White;
                StackPanel nm = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
                // The chevron slot keeps its 14 px width even when empty, so category names stay
                // aligned in every row.
                Border ch = new Border { Width = 14, Margin = new Thickness(0, 0, 7, 0) };
                if (row.HasProblems && row.Items.Count > 0) ch.Child = U.Icon(isOpen ? U.Ic.Down : U.Ic.Right, 9, C.B("#8a909a"), null, 1.6);
                nm.Children.Add(ch);
                nm.Children.Add(U.T(row.Cat, 12.5, null, C.Ink));
                if (!string.IsNullOrEmpty(row.Sub)) {
                    TextBlock sub = U.T(row.Sub, 11, null, C.Faint); sub.Margin = new Thickness(8, 1, 0, 0); sub.VerticalAlignment = VerticalAlignment.Center;
                    nm.Children.Add(sub);
                }
                g.Children.Add(nm);
                Cell(g, 1, row.Made, C.Ink, false); Cell(g, 2, row.Changed, C.Amber, true); Cell(g, 3, row.Shape, C.Slate, true); Cell(g, 4, row.NotCarried, C.Red, true);
                if (row.HasProblems && row.Items.Count > 0) {
                    g.Cursor = Cursors.Hand;
                    // Remove returns false when the row was collapsed, and the row is then added,
                    // so a single handler toggles both ways.
                    g.MouseLeftButtonUp += (s, e) => { if (!open.Remove(row)) open.Add(row); FillTable(); };
                }
                // An open row drops its bottom rule so its item panel joins it without a line in
                // between.
                tbody.Children.Add(new Border { Child = g, BorderBrush = isOpen ? Brushes.Transparent : C.B("#eef0f3"), BorderThickness = new Thickness(0, 0, 0, 1) });
                if (isOpen) {
                    StackPanel pn = new StackPanel { Margin = new Thickness(33, 2, 12, 8) };
                    List<ReportItem> shown = all.Contains(row) ? row.Items : row.Items.Take(5).ToList();
                    for (int i = 0; i < shown.Count; i++) pn.Children.Add(ItemRow(shown[i], i == 0));
                    // For example, 12 items with the row not in all gives 5 shown and a link
                    // reading Show 7 more. Clicking it adds the row to all, which lists every
                    // item.
                    long more = row.Items.Count - shown.Count;
                    if (more > 0) {
                        TextBlock sm = U.Link("Show " + more + " more", () => { all.Add(row); FillTable(); }, 11.5);
                        sm.Margin = new Thickness(0, 6, 0, 2); pn.Children.Add(sm);
                    }
                    // The unlisted count appears only after every listed item is shown, so it
                    // never sits beside a Show more link.
                    if (row.Unlisted > 0 && more == 0) { TextBlock un = U.T(U.N(row.Unlisted) + " more not listed here.", 11.5, null, C.Muted, true); un.Margin = new Thickness(0, 6, 0, 2); pn.Children.Add(un); }
                    tbody.Children.Add(new Border { Background = C.B("#f7f9ff"), BorderBrush = C.B("#e3e8f8"), BorderThickness = new Thickness(0, 0, 0, 1), Child = pn });
                }
            }
        }

        /// <summary>
        /// Zero values use the zero colour and are never bold. The bold flag affects non-zero
        /// values only.
        /// </summary>
        private static void Cell(Grid g, int col, long v, Brush fg, bool bold) {
            TextBlock t = U.T(U.N(v), 12.5, bold && v != 0 ? FontWeights.SemiBold : FontWeights.Normal, v == 0 ? C.Zero : fg);
            t.HorizontalAlignment = HorizontalAlignment.Right; t.VerticalAlignment = VerticalAlignment.Center; t.Margin = new Thickness(0, 0, 12, 0);
            Grid.SetColumn(t, col); g.Children.Add(t);
        }

        private UIElement ItemRow(ReportItem it, bool first) {
            Grid g = new Grid { Height = 32 };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Kind "chg" gets amber, "shape" gets slate, and any other value, null included, gets
            // red. The badge text comes from ReportData.KindName.
            Brush bg = it.Kind == "chg" ? C.AmberSoft : it.Kind == "shape" ? C.SlateSoft : C.RedSoft;
            Brush fg = it.Kind == "chg" ? C.Amber : it.Kind == "shape" ? C.Slate : C.Red;
            Border b = new Border { Background = bg, CornerRadius = new CornerRadius(3), Padding = new Thickness(6, 1, 6, 2), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0), Child = U.T(ReportData.KindName(it.Kind), 11, FontWeights.SemiBold, fg) };
            g.Children.Add(b);
            TextBlock nm = U.T(it.Label ?? "", 12, null, C.B("#4a4f58")); nm.VerticalAlignment = VerticalAlignment.Center; nm.ToolTip = it.Label; nm.Margin = new Thickness(10, 0, 10, 0);
            Grid.SetColumn(nm, 1); g.Children.Add(nm);
            TextBlock reason = U.T(it.Reason ?? "", 12.5, null, C.Ink); reason.VerticalAlignment = VerticalAlignment.Center; reason.ToolTip = it.Reason;
            Grid.SetColumn(reason, 2); g.Children.Add(reason);
            // Sets the highlight and redraws before asking the host to show the item's ids in the
            // output model under its view name.
            Button show = U.Btn("Show", () => { selected = it; FillTable(); host.Show(d.OutPath, it.Ids, it.ViewName); }, "Btn", U.Ic.Zoom, 12);
            show.Height = 26; show.Padding = new Thickness(10, 0, 10, 0); show.FontSize = 11.5; show.Margin = new Thickness(10, 0, 0, 0);
            show.IsEnabled = it.CanShow;
            // A disabled button normally shows no tooltip, so ShowOnDisabled is needed for the
            // reason to appear.
            if (!it.CanShow) { show.ToolTip = "Not in the new model"; ToolTipService.SetShowOnDisabled(show, true); }
            Grid.SetColumn(show, 3); g.Children.Add(show);
            bool on = it == selected;
            // A selected item pulls 8 px to the left with 8 px of padding, so the highlight
            // extends outward while the content stays in place. The top rule is hidden on the
            // first item and on the selected one.
            return new Border { Child = g, Background = on ? C.B("#e3e9fd") : Brushes.Transparent, CornerRadius = new CornerRadius(4), Margin = on ? new Thickness(-8, 0, 0, 0) : new Thickness(0), Padding = on ? new Thickness(8, 0, 0, 0) : new Thickness(0), BorderBrush = (on || first) ? Brushes.Transparent : C.B("#e6eaf6"), BorderThickness = new Thickness(0, 1, 0, 0) };
        }

        private void SaveHtml() {
            // If the saved file was deleted since, the report is written again.
            if (savedHtml != null && File.Exists(savedHtml)) { host.OpenUrl(savedHtml); return; }
            try {
                // The file goes in the output model's folder, named after it. For example,
                // Tower.rvt gives Tower_report.html.
                string f = Path.Combine(Path.GetDirectoryName(d.OutPath), Path.GetFileNameWithoutExtension(d.OutPath) + "_report.html");
                // Writes UTF-8 without a byte order mark.
                File.WriteAllText(f, d.Html(), new UTF8Encoding(false));
                savedHtml = f;
                // The colour is reset because an earlier failed attempt left the note red.
                note.Text = "Saved: " + f; note.Foreground = C.Muted;
                ((TextBlock)((StackPanel)saveBtn.Content).Children[1]).Text = "Open report";
            } catch (Exception e) { note.Text = "The report could not be saved: " + e.Message; note.Foreground = C.Red; }
        }
    }
}
