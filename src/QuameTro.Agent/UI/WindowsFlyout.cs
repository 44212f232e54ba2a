/*
 * The few window-manager questions the flyout and dialogs ask: are client-area animations on,
 * what DPI does a screen area use, can DWM round this window's corners, and may this window come
 * to the foreground. Each answers with a safe default when Windows (or an older version of it)
 * cannot.
 */
namespace QuameTro.Agent.UI;

internal static unsafe class WindowsFlyout
{
    private const uint SpiGetClientAreaAnimation = 0x1042;
    private const uint MonitorDefaultToNearest = 2;
    private const int MdtEffectiveDpi = 0;
    private const uint DwmwaWindowCornerPreference = 33;
    private const int DwmwcpRound = 2;

    /// <summary>Animations are on unless Windows says they are off; a failed query keeps the default.</summary>
    public static bool Animations()
    {
        var enabled = 1;
        return NativeMethods.SystemParametersInfoW(SpiGetClientAreaAnimation, 0, &enabled, 0) == 0 || enabled != 0;
    }

    /// <summary>The effective DPI of the monitor nearest the area, or 96 when it cannot be read.</summary>
    public static int MonitorDpi(Rectangle area)
    {
        var rect = new NativeMethods.Rect(area.Left, area.Top, area.Right, area.Bottom);
        try
        {
            var monitor = NativeMethods.MonitorFromRect(&rect, MonitorDefaultToNearest);
            return NativeMethods.GetDpiForMonitor(monitor, MdtEffectiveDpi, out var dpi, out _) >= 0 && dpi > 0
                ? (int)dpi
                : 96;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return 96;
        }
    }

    /// <summary>
    /// Asks DWM for rounded corners. Windows before 11 rejects the attribute, which returns false
    /// and makes the flyout clip itself to a rounded region instead.
    /// </summary>
    public static bool NativeCorners(IntPtr hwnd)
    {
        var preference = DwmwcpRound;
        try
        {
            return NativeMethods.DwmSetWindowAttribute(hwnd, DwmwaWindowCornerPreference, &preference, sizeof(int)) >= 0;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Windows grants it only while this process may take the foreground, as right after a tray
    /// click; otherwise it flashes the window's taskbar button instead.
    /// </summary>
    public static void RequestForeground(IntPtr hwnd) => NativeMethods.SetForegroundWindow(hwnd);
}
