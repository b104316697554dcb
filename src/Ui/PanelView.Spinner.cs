using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Cam.Downgrade.Ui
{
    public partial class PanelView
    {
        /// <summary>
        /// A quarter arc in the accent colour turning on a faint ring, once a second, for as long
        /// as it is shown.
        /// </summary>
        public static FrameworkElement Spinner(double size, double thickness)
        {
            var g = new Grid { Width = size, Height = size };
            g.Children.Add(new Ellipse { Stroke = C.Ring, StrokeThickness = thickness, Opacity = 0.6 });
            // The arc runs on the ring's centre line, half a stroke in from the edge.
            double r = (size - thickness) / 2, c = size / 2;
            var fig = new PathFigure { StartPoint = new Point(c, c - r) };
            fig.Segments.Add(new ArcSegment(new Point(c + r, c), new Size(r, r), 0, false, SweepDirection.Clockwise, true));
            var arc = new Path
            {
                Data = new PathGeometry(new[] { fig }), Stroke = C.Accent, StrokeThickness = thickness,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
            };
            var turn = new RotateTransform(0, c, c);
            arc.RenderTransform = turn;
            turn.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever });
            g.Children.Add(arc);
            return g;
        }
    }
}
