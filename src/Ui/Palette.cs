/*
 * Supplies the panel's shared look: frozen brushes, the logo, and a custom title bar for windows.
 * Mark paints its drawing with C's brushes, and Frame.Chrome puts Mark.View, the title and caption
 * buttons in a bar above the caller's body, then sets that pair as the window's content. Once
 * Chrome has run, a StateChanged handler keeps the maximized margin and the maximize button's icon
 * in step with the window state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Shell;

namespace Cam.Downgrade.Ui
{
    /// <summary>The panel's colours. Every brush is frozen, so any thread may use it.</summary>
    public static class C
    {
        /// <summary>
        /// Freezing makes the brush read-only, so it can be shared across threads. A string that
        /// ColorConverter can't parse throws here, and because every field below calls B in its
        /// initializer, that throw would fail the whole class's initialization.
        /// </summary>
        public static SolidColorBrush B(string hex)
        {
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }

        public static readonly SolidColorBrush Ink = B("#1f2227");
        public static readonly SolidColorBrush Ink2 = B("#3a3f47");
        public static readonly SolidColorBrush Muted = B("#6b717c");
        public static readonly SolidColorBrush Faint = B("#9aa0aa");
        public static readonly SolidColorBrush White = B("#ffffff");
        public static readonly SolidColorBrush Panel = B("#f5f6f8");
        public static readonly SolidColorBrush Line2 = B("#dfe2e7");
        public static readonly SolidColorBrush SegBg = B("#e8eaee");
        public static readonly SolidColorBrush BarBg = B("#e6e8ee");
        public static readonly SolidColorBrush Ring = B("#c9cdd5");
        public static readonly SolidColorBrush Zero = B("#c3c7ce");

        public static readonly SolidColorBrush Accent = B("#1f3fd1");
        public static readonly SolidColorBrush Accent2 = B("#6e86f0");
        public static readonly SolidColorBrush AccentSoft = B("#eef1fd");
        public static readonly SolidColorBrush AccentLine = B("#cfd8fa");
        public static readonly SolidColorBrush NextInk = B("#1a2d8f");

        public static readonly SolidColorBrush Red = B("#c4302b");
        public static readonly SolidColorBrush RedSoft = B("#fdeeed");
        public static readonly SolidColorBrush Green = B("#1c7f46");
        public static readonly SolidColorBrush GreenSoft = B("#e4f4ea");
        public static readonly SolidColorBrush Amber = B("#a35f00");
        public static readonly SolidColorBrush AmberSoft = B("#fdf3e1");
        public static readonly SolidColorBrush Slate = B("#556070");
        public static readonly SolidColorBrush SlateSoft = B("#edf0f3");

        // The report's mix bar: made, changed, kept as shape, not carried.
        public static readonly SolidColorBrush MixMade = B("#1f3fd1");
        public static readonly SolidColorBrush MixChg = B("#e3a33b");
        public static readonly SolidColorBrush MixShape = B("#8d97a6");
        public static readonly SolidColorBrush MixNot = B("#d9534f");
    }

    /// <summary>The logo: a blue tile with a white stair stepping down.</summary>
    public static class Mark
    {
        /// <summary>
        /// Each call builds a new frozen group on a 32-unit square: a tile with corner radius 7,
        /// then a pen-only path from (7,9) through (13,9), (13,16), (19,16), (19,23) to (25,23),
        /// which is three steps. View and Bitmap both scale from this 32-unit box.
        /// </summary>
        private static Drawing Draw()
        {
            var g = new DrawingGroup();
            g.Children.Add(new GeometryDrawing(C.Accent, null, new RectangleGeometry(new Rect(0, 0, 32, 32), 7, 7)));
            var pen = new Pen(C.White, 3) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            g.Children.Add(new GeometryDrawing(null, pen, Geometry.Parse("M7 9h6v7h6v7h6")));
            g.Freeze();
            return g;
        }

        public static FrameworkElement View(double size)
        {
            // Stretch.Uniform scales the 32-unit drawing to fit; for a size of 16 it draws at half
            // scale.
            return new Image { Source = new DrawingImage(Draw()), Width = size, Height = size, Stretch = Stretch.Uniform };
        }

        /// <summary>The mark as a size × size pixel image, for window icons.</summary>
        public static ImageSource Bitmap(int size)
        {
            var v = new DrawingVisual();
            using (var dc = v.RenderOpen())
            {
                // The scale maps the 32-unit drawing onto size pixels; for example, size 48 gives
                // 1.5.
                dc.PushTransform(new ScaleTransform(size / 32.0, size / 32.0));
                dc.DrawDrawing(Draw());
            }
            // At 96 DPI one unit is one pixel, so the bitmap is exactly size × size. Pbgra32 keeps
            // the alpha, so the area outside the rounded corners stays transparent.
            var bmp = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(v);
            bmp.Freeze();
            return bmp;
        }
    }

    /// <summary>Our own title bar for a window, in place of the system one.</summary>
    public static class Frame
    {
        private static readonly Geometry MinIcon = Geometry.Parse("M3.5 8h9");
        /// <summary>
        /// StateChanged swaps this icon for RestoreIcon, which draws two offset squares, while the
        /// window is maximized.
        /// </summary>
        private static readonly Geometry MaxIcon = Geometry.Parse("M3.5 3.5h9v9h-9z");
        private static readonly Geometry RestoreIcon = Geometry.Parse("M5.5 5.5V3.5h7v7h-2 M3.5 5.5h7v7h-7z");

        /// <summary>
        /// Puts a title bar of the given height and colour above body and makes the pair the
        /// window's content. A resizable window gets resize borders and a maximize button.
        /// </summary>
        public static void Chrome(Window w, string title, UIElement body, bool resizable, double bar, Brush barBg)
        {
            w.Title = title;
            // A fixed window still gets CanMinimize, because the minimize button below is always
            // added.
            w.ResizeMode = resizable ? ResizeMode.CanResize : ResizeMode.CanMinimize;
            // CaptionHeight makes the top bar-high strip drag the window. Turning off the glass
            // frame and Aero caption buttons leaves the buttons built below as the only ones.
            WindowChrome.SetWindowChrome(w, new WindowChrome
            {
                CaptionHeight = bar,
                ResizeBorderThickness = new Thickness(resizable ? 6 : 0),
                GlassFrameThickness = new Thickness(0),
                CornerRadius = new CornerRadius(0),
                UseAeroCaptionButtons = false
            });

            var head = new Grid { Height = bar, Background = barBg };
            // The grid has three columns: the mark and the buttons size to fit, and the title
            // column takes the rest, which pushes the buttons to the right edge.
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.ColumnDefinitions.Add(new ColumnDefinition());
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The mark is half the bar's height; a bar of 32 gives a 16-unit mark.
            var mark = Mark.View(Math.Round(bar / 2));
            mark.Margin = new Thickness(10, 0, 8, 0);
            mark.VerticalAlignment = VerticalAlignment.Center;
            head.Children.Add(mark);
            var t = U.T(title, 12, null, C.Ink2, false);
            t.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(t, 1);
            head.Children.Add(t);

            var btns = new StackPanel { Orientation = Orientation.Horizontal };
            btns.Children.Add(CaptionButton(MinIcon, bar, () => SystemCommands.MinimizeWindow(w)));
            // This stays null for a fixed window, so the state handler swaps an icon only when a
            // maximize button exists.
            Path maxIcon = null;
            if (resizable)
            {
                var max = CaptionButton(MaxIcon, bar, () =>
                {
                    if (w.WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(w);
                    else SystemCommands.MaximizeWindow(w);
                });
                // The button's content is kept as a Path so the state handler can change its
                // geometry later.
                maxIcon = (Path)max.Content;
                btns.Children.Add(max);
            }
            btns.Children.Add(CaptionButton(U.Ic.X, bar, () => SystemCommands.CloseWindow(w)));
            Grid.SetColumn(btns, 2);
            head.Children.Add(btns);

            // Because the body is added last, it fills everything below the head docked at the
            // top.
            var dock = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(head, Dock.Top);
            dock.Children.Add(head);
            dock.Children.Add(body);
            // The 1-pixel border and white background stand in for the frame the system chrome
            // would draw.
            var root = new Border { Child = dock, BorderBrush = C.Line2, BorderThickness = new Thickness(1), Background = C.White };
            // A maximized window reaches past the screen by its resize border, so the content is
            // pulled in by as much.
            w.StateChanged += (s, e) =>
            {
                bool m = w.WindowState == WindowState.Maximized;
                // Without this margin, the edge of a maximized window, including part of the title
                // bar, would sit off screen.
                root.Margin = m ? SystemParameters.WindowResizeBorderThickness : new Thickness(0);
                if (maxIcon != null) maxIcon.Data = m ? RestoreIcon : MaxIcon;
            };
            w.Content = root;
        }

        private static Button CaptionButton(Geometry icon, double bar, Action click)
        {
            // Each button is 1.4 bars wide, rounded; a bar of 32 gives 45 (from 44.8).
            var b = new Button
            {
                Style = U.S("Bare"), Width = Math.Round(bar * 1.4), Height = bar,
                Content = U.Icon(icon, 10, C.Ink2, null, 1.3)
            };
            // Without this, WindowChrome treats clicks in the caption strip as drags and the
            // button never gets them.
            WindowChrome.SetIsHitTestVisibleInChrome(b, true);
            b.Click += delegate { click(); };
            return b;
        }
    }
}
