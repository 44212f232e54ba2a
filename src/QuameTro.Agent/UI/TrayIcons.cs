/*
 * Draws the notification-area icons in code (the product ships no icon art): the state's disc and
 * glyph, as in the flyout's status dot, sized 16 DIP for the tray's DPI. Each icon is made once
 * per state, DPI and taskbar mode and lives until Dispose, so the shell never holds a freed handle.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using QuameTro.Agent.Pure;

namespace QuameTro.Agent.UI;

internal sealed class TrayIcons : IDisposable
{
    private readonly Dictionary<(TrayIconState State, int Dpi, bool Dark), Icon> _icons = [];

    /// <summary>
    /// A dark taskbar gets the light disc colours with a near-black glyph, a light one the dark
    /// colours with a white glyph.
    /// </summary>
    public Icon Get(TrayIconState state, int dpi)
    {
        var key = (state, dpi, Dark: FlyoutTheme.UsesDarkMode("SystemUsesLightTheme"));
        if (_icons.TryGetValue(key, out var cached)) return cached;

        var size = TrayPlacement.Scale(16, dpi);
        using var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var (glyph, color) = TrayState.Appearance(state, key.Dark);
            using var disc = new SolidBrush(color);
            g.FillEllipse(disc, .5f, .5f, size - 1, size - 1);
            var inset = size * .22f;
            TrayDrawing.Glyph(g, glyph, new RectangleF(inset, inset, size - inset * 2, size - inset * 2),
                key.Dark ? Color.FromArgb(0x1C, 0x1C, 0x1C) : Color.White, Math.Max(1.2f, size / 11f));
        }

        // The clone owns a copy of the handle, so the one GDI+ made can be destroyed at once.
        var handle = bitmap.GetHicon();
        try
        {
            using var borrowed = Icon.FromHandle(handle);
            return _icons[key] = (Icon)borrowed.Clone();
        }
        finally
        {
            NativeMethods.DestroyIcon(handle);
        }
    }

    public void Dispose()
    {
        foreach (var icon in _icons.Values) icon.Dispose();
        _icons.Clear();
    }
}
