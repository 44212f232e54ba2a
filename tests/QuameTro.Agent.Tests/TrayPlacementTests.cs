/*
 * Checks TrayPlacement on a 1920x1080 display. Edge picks the taskbar side from the display, the
 * work area and the icon. Place puts a panel inside the work area beside the icon, with a 12-pixel
 * gap at 96 DPI that scales with DPI. Approach gives an offset pointing toward the taskbar, and
 * FitContentDpi lowers the DPI when the work area is small.
 */
using System.Drawing;
using QuameTro.Agent.Pure;

namespace QuameTro.Agent.Tests;

public class TrayPlacementTests
{
    private static readonly Rectangle Display = new(0, 0, 1920, 1080);

    [Fact]
    public void ThePanelOpensAgainstTheTaskbarOnEachEdge()
    {
        var panel = new Size(352, 206);
        // Bottom taskbar, icon near the right: centred on the icon, pushed in from the right side.
        var bottomArea = Rectangle.FromLTRB(0, 0, 1920, 1032);
        var icon = new Rectangle(1800, 1040, 24, 24);
        var edge = TrayPlacement.Edge(Display, bottomArea, icon);
        Assert.Equal(TaskbarEdge.Bottom, edge);
        // The icon centre 1812 less half the width gives 1636, which would end past 1908, so the
        // panel is pushed left to 1920-12-352; y sits 12 above the work area's bottom.
        Assert.Equal(new Rectangle(1920 - 12 - 352, 1032 - 12 - 206, 352, 206), TrayPlacement.Place(bottomArea, icon, edge, panel, 96));
        Assert.Equal(new Point(0, 6), TrayPlacement.Approach(edge, 6));

        var topArea = Rectangle.FromLTRB(0, 48, 1920, 1080);
        icon = new Rectangle(900, 12, 24, 24);
        Assert.Equal(TaskbarEdge.Top, edge = TrayPlacement.Edge(Display, topArea, icon));
        // Centred on the icon centre 912, and 12 below the work area's top at 48.
        Assert.Equal(new Rectangle(912 - 176, 48 + 12, 352, 206), TrayPlacement.Place(topArea, icon, edge, panel, 96));
        Assert.Equal(new Point(0, -6), TrayPlacement.Approach(edge, 6));

        var leftArea = Rectangle.FromLTRB(60, 0, 1920, 1080);
        icon = new Rectangle(18, 1000, 24, 24);
        Assert.Equal(TaskbarEdge.Left, edge = TrayPlacement.Edge(Display, leftArea, icon));
        // x is the work area's left edge 60 plus 12; the icon centre 1012 less 103 would end below
        // 1068, so the panel rests 12 above the bottom.
        Assert.Equal(new Rectangle(72, 1080 - 12 - 206, 352, 206), TrayPlacement.Place(leftArea, icon, edge, panel, 96));
        Assert.Equal(new Point(-6, 0), TrayPlacement.Approach(edge, 6));

        // Right taskbar at 144 DPI: sizes and gap scale by 1.5.
        var rightArea = Rectangle.FromLTRB(0, 0, 1830, 1080);
        icon = new Rectangle(1860, 500, 36, 36);
        Assert.Equal(TaskbarEdge.Right, edge = TrayPlacement.Edge(Display, rightArea, icon));
        // 352x206 becomes 528x309 and the gap 18; y lies about half of 309 above the icon centre
        // 518.
        Assert.Equal(new Rectangle(1830 - 18 - 528, 500 - 136, 528, 309), TrayPlacement.Place(rightArea, icon, edge, panel, 144));
        Assert.Equal(new Point(6, 0), TrayPlacement.Approach(edge, 6));

        // An auto-hidden taskbar leaves no gap: the display edge nearest the icon decides.
        Assert.Equal(TaskbarEdge.Left, TrayPlacement.Edge(Display, Display, new Rectangle(2, 400, 24, 24)));
    }

    [Fact]
    public void ASmallWorkAreaLowersTheContentDpiAndKeepsThePanelStartInside()
    {
        // 144 is kept on 2560x1400, while 192 drops to 187 on 1280x720 and 96 drops to 72 on
        // 640x200.
        Assert.Equal(144, TrayPlacement.FitContentDpi(Rectangle.FromLTRB(0, 0, 2560, 1400), 144));
        Assert.Equal(187, TrayPlacement.FitContentDpi(new Rectangle(0, 0, 1280, 720), 192));
        Assert.Equal(72, TrayPlacement.FitContentDpi(new Rectangle(0, 0, 640, 200), 96));

        var tiny = new Rectangle(100, 50, 300, 200);
        var placed = TrayPlacement.Place(tiny, new Rectangle(380, 260, 16, 16), TaskbarEdge.Bottom, new Size(352, 344), 96);
        // A panel larger than the work area starts at the area's top-left corner rather than
        // beside the icon.
        Assert.Equal(new Rectangle(100, 50, 352, 344), placed);
        // Room for the panel but not both gaps: centred across the span instead.
        placed = TrayPlacement.Place(new Rectangle(0, 0, 360, 1000), new Rectangle(340, 1000, 16, 16), TaskbarEdge.Bottom, new Size(352, 200), 96);
        // 352 plus two gaps of 12 needs 376, but only 360 exist, so x is (360-352)/2 = 4.
        Assert.Equal(new Rectangle(4, 1000 - 12 - 200, 352, 200), placed);
    }
}
