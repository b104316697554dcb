using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Cam.Downgrade.Ui
{
    /// <summary>
    /// The running screen. Each stage owns its own share of the bar, so every stage visibly
    /// creeps toward its own end. How much each stage is worth comes from <see cref="StageMap"/>.
    /// </summary>
    public class ProgressView
    {
        private readonly StageMap map;
        public readonly Border Card;
        private readonly TextBlock pct, quip, metaL, metaR;
        private readonly Border fill;
        private readonly Grid barHost;
        public readonly StackPanel Steps = new StackPanel();
        private readonly List<Tuple<Grid, TextBlock>> stepRows = new List<Tuple<Grid, TextBlock>>();
        public Button CancelButton;
        public bool Locked;

        private int stage = -1, step = -1;
        private DateTime stageAt;               // where the time estimate observes from: the current stage
        private DateTime t0;                    // only ever used as "how long has this run been going"
        private double within = -1;             // the worker's own 0..1 within the current stage, when it has one
        private double shown;                   // what the bar is allowed to say, which never goes backwards
        private double leftSmooth = -1;         // the smoothed time remaining
        private DateTime lastLeft;              // when that was last updated
        private double plannedDone;             // the seconds the completed stages were planned to take
        private DateTime doneAt;                // when the last one finished, to tell pace without any stored elapsed
        public Func<DateTime> Now = () => DateTime.UtcNow;
        private readonly Random rnd = new Random();
        private int lastQuip = -1;
        private DispatcherTimer tick, quipTimer;

        public string TimeLeftText { get { return metaR.Text; } }
        public void ResetClock() { stageAt = t0 = lastLeft = doneAt = Now(); }

        public ProgressView(StageMap map, string file)
        {
            this.map = map;
            ResetClock();

            var body = new StackPanel();
            var head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition());
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.Children.Add(U.T(file, 13, FontWeights.SemiBold, C.Ink));
            pct = U.T("0%", 13, FontWeights.Bold, C.Accent);
            Grid.SetColumn(pct, 1);
            head.Children.Add(pct);
            body.Children.Add(head);

            barHost = new Grid { Height = 8, Margin = new Thickness(0, 10, 0, 0), ClipToBounds = true };
            barHost.Children.Add(new Border { Background = C.BarBg, CornerRadius = new CornerRadius(4) });
            fill = new Border { Background = C.Accent, CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Left, Width = 0, ClipToBounds = true };
            var sheen = new Border
            {
                Width = 60, HorizontalAlignment = HorizontalAlignment.Left,
                Background = new LinearGradientBrush(new GradientStopCollection
                {
                    new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.0),
                    new GradientStop(Color.FromArgb(90, 255, 255, 255), 0.5),
                    new GradientStop(Color.FromArgb(0, 255, 255, 255), 1.0)
                }, 0.0)
            };
            var slide = new TranslateTransform();
            sheen.RenderTransform = slide;
            // The sheen is as wide as its start offset, so it begins fully off the left edge. The
            // fill clips it, so it only shows over the filled part.
            slide.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(-60, 400, TimeSpan.FromSeconds(1.6)) { RepeatBehavior = RepeatBehavior.Forever });
            fill.Child = new Grid { Children = { sheen } };
            barHost.Children.Add(fill);
            // The fill width comes from ActualWidth, which is zero until layout, so the bar is
            // redrawn whenever the host is sized.
            barHost.SizeChanged += (s, e) => Draw();
            body.Children.Add(barHost);

            var wittyRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0), MinHeight = 20 };
            wittyRow.Children.Add(new Ellipse { Width = 7, Height = 7, Fill = C.Accent2, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
            quip = U.T(NextQuip(), 13.5, null, C.B("#15171c"));
            quip.VerticalAlignment = VerticalAlignment.Center;
            wittyRow.Children.Add(quip);
            body.Children.Add(wittyRow);

            var meta = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            meta.ColumnDefinitions.Add(new ColumnDefinition());
            meta.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            metaL = U.T("Step 1 of " + map.Steps.Length, 11.5, null, C.Muted); meta.Children.Add(metaL);
            metaR = U.T("Working out the time…", 11.5, null, C.Muted); Grid.SetColumn(metaR, 1); meta.Children.Add(metaR);
            body.Children.Add(meta);

            Card = U.Card(body, new Thickness(14, 16, 14, 14));

            for (int i = 0; i < map.Steps.Length; i++)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, i == 0 ? 0 : 5, 0, 0) };
                var mark = new Grid { Width = 14, Height = 14, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
                var lbl = U.T(map.Steps[i], 12, null, C.Muted);
                row.Children.Add(mark); row.Children.Add(lbl);
                Steps.Children.Add(row);
                stepRows.Add(Tuple.Create(mark, lbl));
            }
            // step starts at -1, so this first call passes the guard in SetStep and builds the
            // markers.
            SetStep(0);
        }

        /// <summary>
        /// The working phrases rotate under the bar so nothing sits still. Picked at random, not
        /// in order, and never the one shown last.
        /// </summary>
        private string NextQuip()
        {
            int i;
            // This needs Quips.All to hold at least two phrases, because every pick after the
            // first must differ from lastQuip before the loop exits.
            do { i = rnd.Next(Quips.All.Length); } while (i == lastQuip);
            lastQuip = i;
            return Quips.All[i];
        }

        public void StartTimers()
        {
            tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            tick.Tick += (s, e) => Draw();
            tick.Start();
            // the interval is picked anew each time at random, so the phrases do not change in a fixed rhythm
            quipTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(rnd.Next(2500, 4000)) };
            quipTimer.Tick += (s, e) =>
            {
                quip.Text = NextQuip();
                quipTimer.Interval = TimeSpan.FromMilliseconds(rnd.Next(2500, 4000));
            };
            quipTimer.Start();
        }

        public void StopTimers() { if (tick != null) tick.Stop(); if (quipTimer != null) quipTimer.Stop(); }

        /// <summary>
        /// Takes the worker's reports: a plan of stage durations, a position within the current
        /// stage, or the name of the stage it has moved on to.
        /// </summary>
        public void Stage(string name)
        {
            if (name == null) return;
            // "plan|a=12;b=40" carries the durations of the stages, keyed by the same stage names.
            if (name.StartsWith("plan|"))
            {
                var d = new Dictionary<string, double>();
                foreach (var r in name.Substring(5).Split(';'))
                {
                    int i = r.LastIndexOf('=');
                    double v;
                    // LastIndexOf lets a key contain '='. Entries with no '=', an empty key or an
                    // unreadable number are dropped, and a repeated key keeps its last value.
                    if (i > 0 && double.TryParse(r.Substring(i + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                        d[r.Substring(0, i)] = v;
                }
                map.SetPlan(d);
                plannedDone = 0;
                // Recomputed from the new plan for the stages already finished. Before the first
                // stage this stays 0.
                for (int k = 0; k < Math.Min(stage, map.Count); k++) plannedDone += map.PlannedSeconds(k);
                // the time left is forgotten, because plan replaces the thing the smoothing was plotting
                leftSmooth = -1;
                Draw();
                return;
            }
            // "at|0.45" lets a long stage move smoothly instead of hanging frozen the whole way
            // through. The worker says where it is inside the current stage; the bar asks the
            // stage map how much of the percentage that is worth.
            if (name.StartsWith("at|"))
            {
                double f;
                if (double.TryParse(name.Substring(3), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out f))
                    within = Math.Max(within, Math.Min(1, f));
                Draw();
                return;
            }
            int idx;
            // A stage may move the bar onto its own start, but never back.
            if (!map.Find(name, out idx) || idx <= stage) return;
            // stage starts at -1, hence the Max. Skipped stages count as done too: moving from 1
            // to 4 adds the plans of 1, 2 and 3.
            for (int s = Math.Max(0, stage); s < idx; s++) plannedDone += map.PlannedSeconds(s);
            stage = idx; stageAt = Now(); within = -1; doneAt = stageAt;
            // The bar jumps to at least the new stage's start, even if creeping lagged behind.
            shown = Math.Max(shown, map.StartOf(idx));
            SetStep(map.StepOf(idx));
            Draw();
        }

        /// <summary>
        /// Stops the timers and sets the bar, step, phrase and time left to fixed values. After
        /// this the creep never starts again.
        /// </summary>
        public void Freeze(double fraction, int stepIndex, string quipText, string timeLeft)
        {
            StopTimers();
            shown = fraction;
            SetStep(stepIndex);
            quip.Text = quipText;
            pct.Text = Math.Round(fraction * 100) + "%";
            metaR.Text = timeLeft;
            // stage is "already past the end", so the next Stage() does nothing and Draw(false) will not creep
            stage = int.MaxValue;
            Draw(false);
        }

        public void Cancelling()
        {
            if (CancelButton != null) { CancelButton.IsEnabled = false; CancelButton.Content = "Stopping after this step..."; }
        }

        private void SetStep(int s)
        {
            if (s == step) return;
            step = s;
            metaL.Text = "Step " + (s + 1) + " of " + map.Steps.Length;
            for (int i = 0; i < stepRows.Count; i++)
            {
                var g = stepRows[i].Item1; var lbl = stepRows[i].Item2;
                g.Children.Clear();
                if (i < s)
                {
                    g.Children.Add(new Ellipse { Fill = C.Accent });
                    g.Children.Add(U.Icon(U.Ic.Check, 8, C.White, null, 2.6));
                    lbl.Foreground = C.Ink2; lbl.FontWeight = FontWeights.Normal;
                }
                else if (i == s)
                {
                    g.Children.Add(PanelView.Spinner(14, 1.6));
                    lbl.Foreground = C.Ink; lbl.FontWeight = FontWeights.SemiBold;
                }
                else
                {
                    g.Children.Add(new Ellipse { Stroke = C.Ring, StrokeThickness = 1.5 });
                    lbl.Foreground = C.Muted; lbl.FontWeight = FontWeights.Normal;
                }
            }
        }

        public static string TimeLeft(double seconds, bool over)
        {
            // Minutes use Math.Round, which rounds halves to even: 150 s gives 2.5, shown as
            // "About 2 minutes left", and 200 s gives "About 3 minutes left".
            if (over || seconds < 10) return "Almost done";
            if (seconds < 45) return "Less than a minute left";
            if (seconds < 90) return "About 1 minute left";
            return "About " + Math.Round(seconds / 60.0) + " minutes left";
        }

        /// <summary>
        /// Seconds left in the run: what remains of the current stage's plan plus the plans of
        /// the later stages, scaled by how the run has kept pace with its plan so far, and blended
        /// with the worker's own position in the stage where it reports one. <paramref name="over"/>
        /// is set when the current stage is all but done and little is planned after it.
        /// </summary>
        private double PlanLeft(out bool over)
        {
            over = false;
            // A stage planned at zero still counts as half a second.
            double planned = Math.Max(0.5, map.PlannedSeconds(stage));
            double stageSecs = (Now() - stageAt).TotalSeconds;
            double done = (doneAt - t0).TotalSeconds;
            // what running has actually taken, against what it was going to
            double pace = (done + 60) / (plannedDone + 60);
            // Once the current stage overruns its scaled plan, its own time so far joins the ratio
            // so pace keeps growing.
            if (stageSecs > planned * pace) pace = (done + stageSecs + 60) / (plannedDone + planned + 60);
            // Pace is clamped so one odd stage cannot make the estimate a quarter or six times its
            // plan.
            pace = Math.Max(0.25, Math.Min(6.0, pace));
            double left = Math.Max(0, planned * pace - stageSecs);
            // the further the worker says it is through the stage, the more its own figure counts
            if (within > 0.05 && stageSecs > 3)
                left = within * (stageSecs * (1 - within) / within) + (1 - within) * left;
            double rest = 0;
            for (int k = stage + 1; k < map.Count; k++) rest += map.PlannedSeconds(k);
            // Only "over" when this stage is under a second from its plan and at most 10 s is
            // planned after it.
            if (left < 1 && rest <= 10) over = true;
            return left + rest * pace;
        }

        /// <summary>creep is on for the Draw() tick and off for a stage change, where the whole point is to set a value</summary>
        private void Draw(bool creep = true)
        {
            if (creep && stage >= 0 && stage != int.MaxValue)
            {
                double stageSecs = (Now() - stageAt).TotalSeconds;
                double frac;
                if (within >= 0) frac = within;
                else if (map.Planned) frac = Math.Min(0.95, stageSecs / Math.Max(1, map.PlannedSeconds(stage)));
                else frac = 0.9 * (1 - Math.Exp(-stageSecs / 20.0));           // a fallback only
                double p = map.StartOf(stage) + map.WidthOf(stage) * frac;
                // Only Freeze can show 100%.
                shown = Math.Max(shown, Math.Min(0.99, p));                 // never to "complete", never backwards
                // Floor keeps 0.999 at 99% where Round would say 100%.
                pct.Text = Math.Floor(shown * 100) + "%";

                double elapsed = (Now() - t0).TotalSeconds;
                bool over = false;
                // Without a plan, the rate so far is extrapolated: 30 s at 25% gives 30/0.25*0.75
                // = 90 s. Nothing is shown before 12 s and 3%.
                double left = map.Planned ? PlanLeft(out over) : (elapsed > 12 && shown > 0.03 ? elapsed / shown * (1 - shown) : -1);
                if (left >= 0)
                {
                    // The shown time counts down with the clock and eases toward the new estimate,
                    // more slowly when the estimate rises than when it falls.
                    var t = Now();
                    // Capped at 5 s so a stalled dispatcher does not dump a large drop at once.
                    double dt = Math.Min(5, (t - lastLeft).TotalSeconds);
                    lastLeft = t;
                    // The first estimate, and the first after a new plan, is taken as it is.
                    if (leftSmooth < 0) leftSmooth = left;
                    else
                    {
                        leftSmooth = Math.Max(0, leftSmooth - dt);
                        // With ticks of 0.25 s, a rising estimate closes about 0.55% of the gap
                        // per tick and a falling one about 1.2%.
                        leftSmooth += (left - leftSmooth) * (1.0 - Math.Exp(-dt / (left > leftSmooth ? 45.0 : 20.0)));
                    }
                    metaR.Text = TimeLeft(leftSmooth, over);
                }
            }
            if (barHost.ActualWidth > 0)
                fill.Width = Math.Max(8, barHost.ActualWidth * shown);
        }
    }
}
