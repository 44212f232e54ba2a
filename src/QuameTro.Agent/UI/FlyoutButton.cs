/*
 * The flyout's owner-drawn buttons: a filled Ethos-mint action button and a borderless icon-only
 * one (the uninstall bin). Colours come from the FlyoutTheme and sizes from the content DPI, both
 * handed in by SetTheme. The focus ring shows only while keyboard cues are on.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using QuameTro.Agent.Pure;

namespace QuameTro.Agent.UI;

internal sealed class FlyoutButton : Button
{
    private readonly bool _iconOnly;
    private FlyoutTheme? _theme;
    private int _dpi = 96;
    private bool _cues;
    private Color _backdrop = Color.Empty;

    public FlyoutButton(bool secondary, bool iconOnly)
    {
        _iconOnly = iconOnly;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        UseMnemonic = false;
    }

    /// <summary>
    /// The colour behind the rounded corners, that is the band the button sits on. Empty means
    /// the theme's surface.
    /// </summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color Backdrop
    {
        get => _backdrop;
        set
        {
            _backdrop = value;
            Invalidate();
        }
    }

    public void SetKeyboardCues(bool enabled)
    {
        _cues = enabled;
        Invalidate();
    }

    public void SetTheme(FlyoutTheme theme, int contentDpi)
    {
        _theme = theme;
        _dpi = contentDpi;
        Invalidate();
    }

    /// <summary>
    /// Hover and press darken or lighten the fill towards the text colour by 10 and 20 percent. A
    /// disabled action button (while its action is pending) takes the divider fill and muted text.
    /// </summary>
    protected override void OnPaint(PaintEventArgs pevent)
    {
        if (_theme is not { } theme)
        {
            base.OnPaint(pevent);
            return;
        }

        var g = pevent.Graphics;
        g.Clear(_backdrop.IsEmpty ? theme.Surface : _backdrop);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // ButtonBase repaints on every mouse enter, leave, press and release, so the state can
        // be read here.
        var hover = Enabled && ClientRectangle.Contains(PointToClient(MousePosition));
        var shade = !hover ? 0f : MouseButtons == MouseButtons.Left ? .2f : .1f;
        Color? fill = _iconOnly
            ? shade > 0 ? Mix(theme.Surface, theme.Text, shade / 2) : null
            : !Enabled ? theme.Divider : Mix(theme.Primary, theme.Text, shade);
        var ink = !Enabled ? theme.Muted
            : _iconOnly ? theme.Text
            : theme.HighContrast ? SystemColors.HighlightText : theme.Surface;
        var radius = TrayPlacement.Scale(4, _dpi);
        if (fill is { } color)
        {
            using var path = TrayDrawing.Rounded(new RectangleF(0, 0, Width, Height), radius);
            using var brush = new SolidBrush(color);
            g.FillPath(brush, path);
        }

        if (_iconOnly)
        {
            float size = TrayPlacement.Scale(16, _dpi);
            TrayDrawing.Glyph(g, TrayGlyph.Trash, new RectangleF((Width - size) / 2, (Height - size) / 2, size, size),
                ink, Math.Max(1f, TrayPlacement.Scale(1, _dpi) * 1.25f));
        }
        else
        {
            TextRenderer.DrawText(g, Text, Font, ClientRectangle, ink,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine |
                TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }

        if (Focused && _cues)
        {
            var width = TrayPlacement.Scale(2, _dpi);
            using var ring = TrayDrawing.Rounded(new RectangleF(width / 2f, width / 2f, Width - width, Height - width), radius);
            using var pen = new Pen(theme.Text, width);
            g.DrawPath(pen, ring);
        }
    }

    private static Color Mix(Color from, Color to, float amount) => Color.FromArgb(
        (int)(from.R + (to.R - from.R) * amount),
        (int)(from.G + (to.G - from.G) * amount),
        (int)(from.B + (to.B - from.B) * amount));
}
