using System.Drawing.Drawing2D;

namespace RalteVik.Companion.Gui.Ui;

/// <summary>The tray menu's 16-pixel glyphs, light strokes for the dark menu; each drawn once.</summary>
internal static class TrayMenuIcons
{
    private static readonly Color Ink = Color.FromArgb(0xc9, 0xc2, 0xf0);

    private static readonly Lazy<Image> WindowGlyph = new(() => Draw((g, pen) =>
    {
        g.DrawRectangle(pen, 2, 3, 12, 10);
        g.DrawLine(pen, 2, 6, 14, 6);
    }));

    private static readonly Lazy<Image> UnplugGlyph = new(() => Draw((g, pen) =>
    {
        g.DrawLine(pen, 6, 1, 6, 4);
        g.DrawLine(pen, 10, 1, 10, 4);
        g.DrawRectangle(pen, 4, 4, 8, 5);
        g.DrawLine(pen, 8, 9, 8, 15);
        g.DrawLine(pen, 2, 14, 14, 2);
    }));

    private static readonly Lazy<Image> DownloadGlyph = new(() => Draw((g, pen) =>
    {
        g.DrawLine(pen, 8, 2, 8, 10);
        g.DrawLines(pen, [new Point(4, 7), new Point(8, 11), new Point(12, 7)]);
        g.DrawLine(pen, 3, 14, 13, 14);
    }));

    private static readonly Lazy<Image> FolderGlyph = new(() => Draw((g, pen) =>
        g.DrawPolygon(pen, [new Point(2, 4), new Point(6, 4), new Point(8, 6), new Point(14, 6), new Point(14, 13), new Point(2, 13)])));

    private static readonly Lazy<Image> PowerGlyph = new(() => Draw((g, pen) =>
    {
        g.DrawArc(pen, 3, 3, 10, 10, -60, 300);
        g.DrawLine(pen, 8, 1, 8, 8);
    }));

    /// <summary>A window: "Show".</summary>
    public static Image Window() => WindowGlyph.Value;

    /// <summary>A struck-through plug: "Disconnect all phones".</summary>
    public static Image Unplug() => UnplugGlyph.Value;

    /// <summary>An arrow onto a line: "Download update".</summary>
    public static Image Download() => DownloadGlyph.Value;

    /// <summary>A folder: "Open log folder".</summary>
    public static Image Folder() => FolderGlyph.Value;

    /// <summary>The power symbol: "Exit".</summary>
    public static Image Power() => PowerGlyph.Value;

    private static Image Draw(Action<Graphics, Pen> paint)
    {
        var bitmap = new Bitmap(16, 16);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(Ink, 1.5f);
        paint(graphics, pen);
        return bitmap;
    }
}
