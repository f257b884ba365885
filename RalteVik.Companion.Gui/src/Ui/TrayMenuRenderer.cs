namespace RalteVik.Companion.Gui.Ui;

/// <summary>Paints the tray menu dark, in the window's colors, instead of the system's light menu.</summary>
internal sealed class TrayMenuRenderer : ToolStripRenderer
{
    private static readonly Color Background = Color.FromArgb(0x14, 0x10, 0x26);
    private static readonly Color Edge = Color.FromArgb(0x2e, 0x27, 0x4a);
    private static readonly Color Highlight = Color.FromArgb(0x2c, 0x22, 0x55);
    private static readonly Color Text = Color.FromArgb(0xec, 0xe9, 0xf7);
    private static readonly Color DisabledText = Color.FromArgb(0x6f, 0x69, 0x8c);

    /// <summary>Fills the whole menu, image margin included.</summary>
    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        using var brush = new SolidBrush(Background);
        e.Graphics.FillRectangle(brush, e.AffectedBounds);
    }

    /// <summary>A one-pixel frame.</summary>
    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        using var pen = new Pen(Edge);
        var bounds = e.AffectedBounds;
        e.Graphics.DrawRectangle(pen, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
    }

    /// <summary>Marks the item under the pointer, when it can be chosen.</summary>
    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        if (e.Item.Selected && e.Item.Enabled)
        {
            using var brush = new SolidBrush(Highlight);
            e.Graphics.FillRectangle(brush, 2, 0, e.Item.Width - 4, e.Item.Height);
        }
    }

    /// <summary>Light text; dimmed when the item is disabled.</summary>
    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        e.TextColor = e.Item.Enabled ? Text : DisabledText;
        base.OnRenderItemText(e);
    }

    /// <summary>A thin line in the frame's color.</summary>
    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
    {
        using var pen = new Pen(Edge);
        var middle = e.Item.Height / 2;
        e.Graphics.DrawLine(pen, 6, middle, e.Item.Width - 6, middle);
    }
}
