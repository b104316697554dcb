/*
 * Builds the add-in's WPF interface in code instead of in XAML files. It provides helpers that
 * create and style text blocks, links, cards, buttons and vector icons, plus two formatters for
 * byte sizes and counts. Brushes come from the C class, and fonts come from the two fields below.
 * The button styles are parsed from the embedded XAML once per thread and looked up by key through
 * S. Icon strokes bind to the Foreground of the host control, so they follow the button's colour
 * states without extra code.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Cam.Downgrade.Ui
{
    /// <summary>
    /// Every member is static and returns a new element on each call, so one result must never be
    /// added under two parents.
    /// </summary>
    public static class U
    {
        public static readonly FontFamily Font = new FontFamily("Segoe UI");
        public static readonly FontFamily Mono = new FontFamily("Cascadia Mono, Consolas");

        private static ResourceDictionary styles;
        /// <summary>
        /// A parsed dictionary holds WPF objects, and those belong to the thread that created them,
        /// so each UI thread parses and caches its own copy here.
        /// </summary>
        [ThreadStatic] private static ResourceDictionary perThread;

        public static ResourceDictionary Styles
        {
            get
            {
                // After the first call on a thread, this returns the cached dictionary without
                // parsing the XAML again.
                if (perThread != null) return perThread;
                perThread = (ResourceDictionary)XamlReader.Parse(StylesXaml);
                styles = perThread;
                return perThread;
            }
        }

        /// <summary>
        /// The cast throws if the key is missing or names something that is not a Style. The
        /// defined keys are Btn, Primary, Small, Ver, Seg and Bare.
        /// </summary>
        public static Style S(string key)
        {
            return (Style)Styles[key];
        }

        /// <summary>
        /// A null text becomes an empty string. When wrap is false, long text is cut with an
        /// ellipsis instead of running on or growing the layout.
        /// </summary>
        public static TextBlock T(string text, double size = 12, FontWeight? weight = null, Brush fg = null, bool wrap = true)
        {
            return new TextBlock
            {
                Text = text ?? "",
                FontFamily = Font,
                FontSize = size,
                FontWeight = weight ?? FontWeights.Normal,
                Foreground = fg ?? C.Ink,
                TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
                TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis
            };
        }

        /// <summary>
        /// Text between pairs of ** markers is shown SemiBold. For "a **b** c", Split gives ["a ",
        /// "b", " c"], and the odd index 1 is bold.
        /// </summary>
        public static TextBlock Rich(string marked, double size = 12, Brush fg = null)
        {
            TextBlock tb = T("", size, null, fg);
            string[] parts = marked.Split(new string[] { "**" }, StringSplitOptions.None);
            for (int i = 0; i < parts.Length; i++)
            {
                // Empty parts are skipped but still advance i, so "**b**" splits into ["", "b",
                // ""] and "b" still lands on an odd index. If there is no closing marker, the bold
                // text runs to the end.
                if (parts[i].Length == 0) continue;
                Run run = new Run(parts[i]);
                if (i % 2 == 1) run.FontWeight = FontWeights.SemiBold;
                tb.Inlines.Add(run);
            }
            return tb;
        }

        /// <summary>
        /// The underline is shown only while the pointer is over the link, and the focus rectangle
        /// is turned off. A null click action is allowed and does nothing.
        /// </summary>
        public static Hyperlink LinkRun(string text, Action click, Brush fg = null)
        {
            Hyperlink h = new Hyperlink(new Run(text))
            {
                Foreground = fg ?? C.Accent,
                TextDecorations = null,
                Cursor = Cursors.Hand,
                FocusVisualStyle = null
            };
            h.MouseEnter += delegate { h.TextDecorations = TextDecorations.Underline; };
            h.MouseLeave += delegate { h.TextDecorations = null; };
            // The null check runs at click time, so a link built with no action is inert rather
            // than throwing.
            h.Click += delegate { if (click != null) click(); };
            return h;
        }

        public static TextBlock Link(string text, Action click, double size = 11.5)
        {
            // The link is hosted in a non-wrapping block, so a link that is too long is trimmed
            // with an ellipsis.
            TextBlock tb = T("", size, null, C.Accent, false);
            tb.Inlines.Add(LinkRun(text, click));
            return tb;
        }

        /// <summary>
        /// With no line brush, the border is 1 pixel in C.Line2. Passing Brushes.Transparent itself
        /// removes the border.
        /// </summary>
        public static Border Card(UIElement child, Thickness pad, double radius = 6, Brush bg = null, Brush line = null)
        {
            return new Border
            {
                Child = child,
                Padding = pad,
                CornerRadius = new CornerRadius(radius),
                Background = bg ?? C.White,
                BorderBrush = line ?? C.Line2,
                BorderThickness = new Thickness(line == Brushes.Transparent ? 0 : 1),
                SnapsToDevicePixels = true
            };
        }

        /// <summary>
        /// The style must be a key that targets Button, such as Btn, Primary, Small or Bare. With
        /// an icon, the content becomes a horizontal icon-and-label panel.
        /// </summary>
        public static Button Btn(string text, Action click, string style = "Btn", Geometry icon = null, double iconSize = 13)
        {
            Button b = new Button { Style = S(style) };
            if (icon == null)
            {
                b.Content = text;
            }
            else
            {
                StackPanel sp = new StackPanel { Orientation = Orientation.Horizontal };
                // No stroke is passed, so the icon binds to this button's Foreground. On a Primary
                // button it is drawn white, the same as the label.
                sp.Children.Add(Icon(icon, iconSize, null, new Thickness(0, 0, 7, 0), 1.5));
                sp.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
                b.Content = sp;
            }
            // A handler is attached only when an action is given, so a null click leaves the
            // button with no handler.
            if (click != null) b.Click += delegate { click(); };
            return b;
        }

        /// <summary>
        /// The icon is drawn as stroked lines in a square of the given size with round caps and
        /// joins. With no stroke brush, the colour follows the Foreground of the nearest ancestor
        /// Control.
        /// </summary>
        public static Path Icon(Geometry g, double size, Brush stroke = null, Thickness? margin = null, double thick = 1.5)
        {
            Path p = new Path
            {
                Data = g,
                Width = size,
                Height = size,
                Stretch = Stretch.Uniform,
                StrokeThickness = thick,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = margin ?? new Thickness(0),
                SnapsToDevicePixels = false
            };
            // The binding looks up the nearest ancestor of type Control, which is usually the
            // hosting button, so trigger changes to its Foreground reach the icon as well.
            if (stroke != null) p.Stroke = stroke;
            else
                p.SetBinding(Shape.StrokeProperty, new Binding("Foreground")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Control), 1)
                });
            return p;
        }

        /// <summary>
        /// Each shape is an outline path drawn for a 16-unit box. Icon then stretches it uniformly
        /// to the size requested.
        /// </summary>
        public static class Ic
        {
            private static Geometry G(string d)
            {
                Geometry g = Geometry.Parse(d);
                // Frozen geometries can be shared by all icons and used from any thread, which
                // these static fields need because every Path reuses them.
                g.Freeze();
                return g;
            }
            public static readonly Geometry Ext = G("M2 5l6-3 6 3v6l-6 3-6-3z M8 8l6-3 M8 8v6 M8 8L2 5");
            public static readonly Geometry Lock = G("M5.5 7V6a2.5 2.5 0 0 1 5 0v1 M4 7h8v6H4z M7.25 9.5v2 M8.75 9.5v2");
            public static readonly Geometry Check = G("M3.5 8.5l3 3 6-7");
            public static readonly Geometry Folder = G("M2 4h4l1.5 1.5H14v7H2z");
            public static readonly Geometry Right = G("M6.5 4l4 4-4 4");
            public static readonly Geometry Down = G("M4 6.5l4 4 4-4");
            public static readonly Geometry Zoom = G("M6 6a3 3 0 1 1-6 0 3 3 0 0 1 6 0z M10 10l4.5 4.5");
            public static readonly Geometry Doc = G("M4 2h5.5L12 4.5V14H4z M9.5 2v2.5H12");
            public static readonly Geometry X = G("M4.5 4.5l7 7 M11.5 4.5l-7 7");
            public static readonly Geometry Warn = G("M8 2.5l6 10.5H2z M8 7v3.2 M8 11.8v.1");
        }

        /// <summary>
        /// An empty Border with a fixed height serves as vertical spacing in stacked layouts.
        /// </summary>
        public static FrameworkElement Gap(double h)
        {
            return new Border { Height = h };
        }

        /// <summary>
        /// Zero or negative sizes give an empty string. For example, 5,242,880 bytes gives 5.0 MB,
        /// 20 MB shows with no decimal, and values from 1024 MB up show as GB.
        /// </summary>
        public static string Size(long bytes)
        {
            if (bytes <= 0) return "";
            double mb = bytes / (1024.0 * 1024.0);
            if (mb >= 1024) return (mb / 1024.0).ToString("0.0") + " GB";
            if (mb >= 10) return mb.ToString("0") + " MB";
            if (mb >= 1) return mb.ToString("0.0") + " MB";
            // Integer division floors to whole kilobytes, and Max keeps small files from showing
            // 0. For example, 500 bytes shows as "1 KB".
            return Math.Max(1, bytes / 1024).ToString("0") + " KB";
        }

        public static string N(long n)
        {
            // A fixed culture keeps the thousands separator a comma whatever the user's locale, so
            // 1234567 becomes "1,234,567". The formats in Size use the current culture instead.
            return n.ToString("N0", CultureInfo.GetCultureInfo("en-US"));
        }

        /// <summary>
        /// Primary and Small build on Btn through StaticResource, so Btn must stay above them. Ver
        /// and Seg target RadioButton, and Bare is a button with only a hover tint.
        /// </summary>
        private const string StylesXaml = @"<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
  <Style x:Key='Btn' TargetType='Button'>
    <Setter Property='FontFamily' Value='Segoe UI'/><Setter Property='FontSize' Value='12.5'/><Setter Property='FontWeight' Value='Medium'/>
    <Setter Property='Foreground' Value='#1f2227'/><Setter Property='Background' Value='#ffffff'/><Setter Property='BorderBrush' Value='#b9bec7'/>
    <Setter Property='Height' Value='32'/><Setter Property='Padding' Value='14,0'/><Setter Property='Cursor' Value='Hand'/>
    <Setter Property='FocusVisualStyle' Value='{x:Null}'/><Setter Property='SnapsToDevicePixels' Value='True'/>
    <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>
      <Grid x:Name='root'>
        <Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' CornerRadius='5'/>
        <Border x:Name='hov' Background='#000000' Opacity='0' CornerRadius='5'/>
        <Border x:Name='foc' BorderBrush='#6e86f0' BorderThickness='2' CornerRadius='6' Margin='-3' Opacity='0'/>
        <ContentPresenter Margin='{TemplateBinding Padding}' HorizontalAlignment='Center' VerticalAlignment='Center'/>
      </Grid>
      <ControlTemplate.Triggers>
        <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='hov' Property='Opacity' Value='0.05'/></Trigger>
        <Trigger Property='IsPressed' Value='True'><Setter TargetName='hov' Property='Opacity' Value='0.12'/></Trigger>
        <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='foc' Property='Opacity' Value='1'/></Trigger>
        <Trigger Property='IsEnabled' Value='False'><Setter TargetName='root' Property='Opacity' Value='0.45'/></Trigger>
      </ControlTemplate.Triggers>
    </ControlTemplate></Setter.Value></Setter>
  </Style>
  <Style x:Key='Primary' TargetType='Button' BasedOn='{StaticResource Btn}'>
    <Setter Property='Background' Value='#1f3fd1'/><Setter Property='BorderBrush' Value='#1f3fd1'/><Setter Property='Foreground' Value='#ffffff'/><Setter Property='FontWeight' Value='SemiBold'/>
  </Style>
  <Style x:Key='Small' TargetType='Button' BasedOn='{StaticResource Btn}'>
    <Setter Property='Height' Value='26'/><Setter Property='Padding' Value='10,0'/><Setter Property='FontSize' Value='11.5'/>
  </Style>
  <Style x:Key='Ver' TargetType='RadioButton'>
    <Setter Property='FontFamily' Value='Segoe UI'/><Setter Property='FontSize' Value='12'/><Setter Property='FontWeight' Value='Medium'/>
    <Setter Property='Foreground' Value='#2a2e35'/><Setter Property='Cursor' Value='Hand'/><Setter Property='Height' Value='30'/><Setter Property='FocusVisualStyle' Value='{x:Null}'/>
    <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='RadioButton'>
      <Border x:Name='b' Background='#ffffff' BorderBrush='#c9cdd5' BorderThickness='1' CornerRadius='5'>
        <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
      </Border>
      <ControlTemplate.Triggers>
        <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='#8ea3e8'/></Trigger>
        <Trigger Property='IsChecked' Value='True'><Setter TargetName='b' Property='Background' Value='#1f3fd1'/><Setter TargetName='b' Property='BorderBrush' Value='#1f3fd1'/><Setter Property='Foreground' Value='#ffffff'/><Setter Property='FontWeight' Value='SemiBold'/></Trigger>
        <Trigger Property='IsEnabled' Value='False'><Setter TargetName='b' Property='Opacity' Value='0.45'/></Trigger>
      </ControlTemplate.Triggers>
    </ControlTemplate></Setter.Value></Setter>
  </Style>
  <Style x:Key='Seg' TargetType='RadioButton'>
    <Setter Property='FontFamily' Value='Segoe UI'/><Setter Property='FontSize' Value='12'/><Setter Property='FontWeight' Value='Medium'/>
    <Setter Property='Foreground' Value='#3a3f47'/><Setter Property='Cursor' Value='Hand'/><Setter Property='Height' Value='26'/><Setter Property='FocusVisualStyle' Value='{x:Null}'/>
    <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='RadioButton'>
      <Border x:Name='b' Background='Transparent' CornerRadius='4'>
        <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
      </Border>
      <ControlTemplate.Triggers>
        <Trigger Property='IsChecked' Value='True'>
          <Setter TargetName='b' Property='Background' Value='#ffffff'/><Setter Property='Foreground' Value='#1b1d22'/><Setter Property='FontWeight' Value='SemiBold'/>
          <Setter TargetName='b' Property='Effect'><Setter.Value><DropShadowEffect BlurRadius='3' ShadowDepth='1' Direction='270' Opacity='0.14'/></Setter.Value></Setter>
        </Trigger>
        <Trigger Property='IsEnabled' Value='False'><Setter TargetName='b' Property='Opacity' Value='0.6'/></Trigger>
      </ControlTemplate.Triggers>
    </ControlTemplate></Setter.Value></Setter>
  </Style>
  <Style x:Key='Bare' TargetType='Button'>
    <Setter Property='Cursor' Value='Hand'/><Setter Property='FocusVisualStyle' Value='{x:Null}'/>
    <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>
      <Border x:Name='b' Background='Transparent' CornerRadius='3'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>
      <ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='Background' Value='#14000000'/></Trigger></ControlTemplate.Triggers>
    </ControlTemplate></Setter.Value></Setter>
  </Style>
</ResourceDictionary>";
    }
}
