using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Drawing = System.Drawing;
using Image = System.Windows.Controls.Image;

namespace AlneRio.Foundation;

/// <summary>
/// Every image the app shows, drawn in code: the mark is two arrows chasing each other round a
/// circle. The logo puts it on an accent disc; the tray icon draws it alone, in the taskbar's
/// colour, turned a little further in each frame of the busy animation.
/// </summary>
public static class AppIcons
{
    /// <summary>The mark's box is 32 units square; the arrows run on this radius about its centre.</summary>
    const double Centre = 16, Radius = 8.5, Head = 4;
    /// <summary>Each arrow's arc, in degrees clockwise from 3 o'clock; the second is the first turned half round.</summary>
    static readonly (double From, double To)[] Arcs = [(200, 340), (20, 160)];
    /// <summary>The ten frames make a half turn, after which the mark looks as it began, so the loop is seamless.</summary>
    const int FrameTurn = 18;

    static bool s_darkTaskbar = TaskbarIsDark;

    /// <summary>Raised when the taskbar switches between light and dark, so the tray icon is drawn again.</summary>
    public static event Action? TaskbarThemeChanged;

    static AppIcons()
    {
        // A theme switch arrives as a preference change; only a changed taskbar colour is passed on.
        if (OperatingSystem.IsWindows())
            SystemEvents.UserPreferenceChanged += (_, _) =>
            {
                if (TaskbarIsDark == s_darkTaskbar) return;
                s_darkTaskbar = !s_darkTaskbar;
                TaskbarThemeChanged?.Invoke();
            };
    }

    /// <summary>The logo for the app's current theme.</summary>
    public static ImageSource Logo => Drawn(WindowHelpers.IsDarkTheme);

    /// <summary>The logo as a bitmap shown <paramref name="size"/> units wide and drawn on <paramref name="pixels"/> pixels, for crisp small marks.</summary>
    public static ImageSource LogoSource(bool dark, int size, int pixels)
    {
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
            context.DrawImage(Drawn(dark), new Rect(0, 0, size, size));
        // The resolution makes the bitmap's pixel count cover exactly the given size.
        var dpi = 96.0 * pixels / size;
        var bitmap = new RenderTargetBitmap(pixels, pixels, dpi, dpi, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>The logo as a square title-bar image.</summary>
    public static Image TitleBarImage(double size) => new() { Source = Logo, Width = size, Height = size };

    /// <summary>The notification area icon: the mark at rest, or frame 0 to 9 of the busy animation.</summary>
    public static Drawing.Icon TrayIcon(int? frame = null)
    {
        var size = System.Windows.Forms.SystemInformation.SmallIconSize.Width;
        using var bitmap = new Drawing.Bitmap(size, size);
        using (var graphics = Drawing.Graphics.FromImage(bitmap))
        using (var pen = new Drawing.Pen(s_darkTaskbar ? Drawing.Color.White : Drawing.Color.FromArgb(0x1F, 0x1F, 0x1F), 3f))
        {
            graphics.SmoothingMode = Drawing.Drawing2D.SmoothingMode.AntiAlias;
            pen.StartCap = pen.EndCap = Drawing.Drawing2D.LineCap.Round;
            pen.LineJoin = Drawing.Drawing2D.LineJoin.Round;
            // Drawn in the mark's 32-unit box, scaled to the icon and turned about its centre.
            graphics.ScaleTransform(size / 32f, size / 32f);
            graphics.TranslateTransform((float)Centre, (float)Centre);
            graphics.RotateTransform((frame ?? 0) * FrameTurn);
            graphics.TranslateTransform(-(float)Centre, -(float)Centre);
            foreach (var (from, to) in Arcs)
            {
                var box = (float)(Centre - Radius);
                graphics.DrawArc(pen, box, box, (float)(2 * Radius), (float)(2 * Radius), (float)from, (float)(to - from));
                graphics.DrawLines(pen, ArrowHead(to).Select(p => new Drawing.PointF((float)p.X, (float)p.Y)).ToArray());
            }
        }
        return ToIcon(bitmap);
    }

    static bool TaskbarIsDark => WindowHelpers.ReadsZero("SystemUsesLightTheme");

    /// <summary>The accent disc with the mark in the accent's text colour, from the settings palette so both agree.</summary>
    static DrawingImage Drawn(bool dark)
    {
        var mark = new PathGeometry();
        foreach (var (from, to) in Arcs)
        {
            var arc = new PathFigure { StartPoint = At(from, Radius), IsFilled = false };
            arc.Segments.Add(new ArcSegment(At(to, Radius), new Size(Radius, Radius), 0, false, SweepDirection.Clockwise, true));
            mark.Figures.Add(arc);
            var head = ArrowHead(to);
            mark.Figures.Add(new PathFigure(head[0], [new PolyLineSegment(head[1..], true)], false) { IsFilled = false });
        }
        var pen = new Pen(new SolidColorBrush(SettingsPalette.ColourOf(SettingsPalette.OnAccent, dark)), 2.6)
        {
            StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round
        };
        var drawing = new DrawingGroup();
        drawing.Children.Add(new GeometryDrawing(new SolidColorBrush(SettingsPalette.ColourOf(SettingsPalette.Accent, dark)), null,
            new EllipseGeometry(new Point(Centre, Centre), 15, 15)));
        drawing.Children.Add(new GeometryDrawing(null, pen, mark));
        var image = new DrawingImage(drawing);
        image.Freeze();
        return image;
    }

    static Point At(double degrees, double radius)
    {
        var angle = degrees * Math.PI / 180;
        return new Point(Centre + radius * Math.Cos(angle), Centre + radius * Math.Sin(angle));
    }

    /// <summary>A chevron whose tip is the arc's end, its arms reaching back across the arc, one inward and one outward.</summary>
    static Point[] ArrowHead(double degrees)
    {
        var tip = At(degrees, Radius);
        var angle = degrees * Math.PI / 180;
        // The arc's direction of travel at its end, and back from there.
        var (backX, backY) = (Math.Sin(angle) * Head, -Math.Cos(angle) * Head);
        var (outX, outY) = (Math.Cos(angle) * Head, Math.Sin(angle) * Head);
        return [new(tip.X + backX + outX, tip.Y + backY + outY), tip, new(tip.X + backX - outX, tip.Y + backY - outY)];
    }

    /// <summary>
    /// Wraps the bitmap as a one-image .ico holding a PNG, which Windows reads since Vista. The
    /// icon then owns its data, so disposing it frees everything.
    /// </summary>
    static Drawing.Icon ToIcon(Drawing.Bitmap bitmap)
    {
        using var png = new MemoryStream();
        bitmap.Save(png, Drawing.Imaging.ImageFormat.Png);
        var ico = new MemoryStream();
        using (var writer = new BinaryWriter(ico, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            // Header: reserved, type 1 (icon), one image. Entry: width, height, no palette,
            // reserved, one plane, 32 bits, the data's length and its offset after these 22 bytes.
            writer.Write((short)0); writer.Write((short)1); writer.Write((short)1);
            writer.Write((byte)bitmap.Width); writer.Write((byte)bitmap.Height); writer.Write((byte)0); writer.Write((byte)0);
            writer.Write((short)1); writer.Write((short)32); writer.Write((int)png.Length); writer.Write(22);
            png.WriteTo(ico);
        }
        ico.Position = 0;
        return new Drawing.Icon(ico);
    }
}
