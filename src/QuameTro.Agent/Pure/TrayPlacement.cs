/*
 * Pixel geometry for the flyout: DIP scaling, the content DPI that makes the tallest panel fit the
 * work area, the taskbar edge, the final screen rectangle against the icon, and the slide-in
 * offset. Every rectangle is in screen pixels.
 */
using System.Drawing;

namespace QuameTro.Agent.Pure;

internal static class TrayPlacement
{
    /// <summary>
    /// The tallest panel (a two-line state, account, place and action rows: about 344 DIP) plus a
    /// 12 DIP margin above and below.
    /// </summary>
    private const int TallestDip = 368;
    /// <summary>Below this the text stops being legible, so a smaller work area gets an overflow.</summary>
    private const int SmallestDpi = 72;
    /// <summary>Space between the panel and the taskbar or the work-area sides.</summary>
    private const int GapDip = 12;

    /// <summary>Rounds to the nearest pixel: 16 DIP are 20 px at 120 DPI, 352 DIP are 440 px.</summary>
    public static int Scale(int dip, int dpi) => (int)Math.Round(dip * dpi / 96d, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The monitor DPI, lowered only as far as the tallest panel needs to fit the work-area height.
    /// Example: a 720 px high work area at 192 DPI gives 720*96/368, which is 187.
    /// </summary>
    public static int FitContentDpi(Rectangle workArea, int monitorDpi) =>
        Math.Min(monitorDpi, Math.Max(SmallestDpi, workArea.Height * 96 / TallestDip));

    /// <summary>
    /// The side where the work area gives up most of the display. An auto-hidden taskbar leaves no
    /// gap; the display edge nearest the icon's centre decides then.
    /// </summary>
    public static TaskbarEdge Edge(Rectangle displayBounds, Rectangle workArea, Rectangle iconBounds)
    {
        (TaskbarEdge Edge, int Size)[] gaps =
        [
            (TaskbarEdge.Bottom, displayBounds.Bottom - workArea.Bottom),
            (TaskbarEdge.Top, workArea.Top - displayBounds.Top),
            (TaskbarEdge.Left, workArea.Left - displayBounds.Left),
            (TaskbarEdge.Right, displayBounds.Right - workArea.Right)
        ];
        var widest = gaps.MaxBy(gap => gap.Size);
        if (widest.Size > 0) return widest.Edge;

        var x = iconBounds.Left + iconBounds.Width / 2;
        var y = iconBounds.Top + iconBounds.Height / 2;
        return new (TaskbarEdge Edge, int Distance)[]
        {
            (TaskbarEdge.Bottom, displayBounds.Bottom - y),
            (TaskbarEdge.Top, y - displayBounds.Top),
            (TaskbarEdge.Left, x - displayBounds.Left),
            (TaskbarEdge.Right, displayBounds.Right - x)
        }.MinBy(side => side.Distance).Edge;
    }

    /// <summary>
    /// Puts the panel against the taskbar edge, centred on the icon along that edge and kept a gap
    /// inside the work area. A panel larger than the work area starts at its top or left side, so
    /// only its far end overflows.
    /// </summary>
    public static Rectangle Place(Rectangle workArea, Rectangle iconBounds, TaskbarEdge edge, Size sizeDip, int dpi)
    {
        var width = Scale(sizeDip.Width, dpi);
        var height = Scale(sizeDip.Height, dpi);
        var gap = Scale(GapDip, dpi);
        var x = Along(iconBounds.Left + (iconBounds.Width - width) / 2, width, workArea.Left, workArea.Right, gap);
        var y = Along(iconBounds.Top + (iconBounds.Height - height) / 2, height, workArea.Top, workArea.Bottom, gap);
        return edge switch
        {
            TaskbarEdge.Top => new(x, Along(workArea.Top + gap, height, workArea.Top, workArea.Bottom, gap), width, height),
            TaskbarEdge.Left => new(Along(workArea.Left + gap, width, workArea.Left, workArea.Right, gap), y, width, height),
            TaskbarEdge.Right => new(Along(workArea.Right - gap - width, width, workArea.Left, workArea.Right, gap), y, width, height),
            _ => new(x, Along(workArea.Bottom - gap - height, height, workArea.Top, workArea.Bottom, gap), width, height)
        };
    }

    /// <summary>The slide-in starts this far out towards the taskbar and ends at zero.</summary>
    public static Point Approach(TaskbarEdge edge, int inset) => edge switch
    {
        TaskbarEdge.Top => new(0, -inset),
        TaskbarEdge.Left => new(-inset, 0),
        TaskbarEdge.Right => new(inset, 0),
        _ => new(0, inset)
    };

    /// <summary>
    /// Clamps a start between the gapped ends of a span. Without room for both gaps the panel is
    /// centred in the span, and a panel longer than the span starts at its low end.
    /// </summary>
    private static int Along(int start, int length, int low, int high, int gap) =>
        length + 2 * gap > high - low
            ? low + Math.Max(0, (high - low - length) / 2)
            : Math.Clamp(start, low + gap, high - gap - length);
}
