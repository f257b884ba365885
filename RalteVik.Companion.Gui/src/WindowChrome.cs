using System.Runtime.InteropServices;

namespace RalteVik.Companion.Gui;

/// <summary>The window frame's look, through the desktop window manager.</summary>
internal static class WindowChrome
{
    // DWMWA_USE_IMMERSIVE_DARK_MODE: 20 since Windows 10 20H1; the builds before it used 19.
    private const int DarkModeAttribute = 20;
    private const int DarkModeAttributeBefore20H1 = 19;

    /// <summary>Gives the form a dark title bar to match the dark page; older Windows keep theirs.</summary>
    public static void UseDarkTitleBar(Form form)
    {
        var on = 1;
        if (DwmSetWindowAttribute(form.Handle, DarkModeAttribute, ref on, sizeof(int)) != 0)
        {
            DwmSetWindowAttribute(form.Handle, DarkModeAttributeBefore20H1, ref on, sizeof(int));
        }
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
}
