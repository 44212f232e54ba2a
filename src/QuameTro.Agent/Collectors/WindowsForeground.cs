/*
 * Names the app in the foreground: the process that owns the foreground window, and that window's
 * title when the configuration allows titles. The browser domain is never read here.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using QuameTro.Core.Platform;

namespace QuameTro.Agent.Collectors;

internal sealed unsafe partial class WindowsForeground : IForegroundAppProbe
{
    [LibraryImport("user32.dll")]
    private static partial nint GetForegroundWindow();

    [LibraryImport("user32.dll")]
    private static partial uint GetWindowThreadProcessId(nint window, out uint processId);

    [LibraryImport("user32.dll", EntryPoint = "GetWindowTextW")]
    private static partial int GetWindowText(nint window, char* text, int length);

    /// <summary>
    /// Null when no window has the foreground (a locked desktop, say) or its process has already
    /// gone. The process name comes without ".exe"; a title is cut at 511 characters, and an empty
    /// one reads as none.
    /// </summary>
    public ForegroundApp? Read(bool captureWindowTitles, bool captureBrowserDomains)
    {
        var window = GetForegroundWindow();
        if (window == 0 || GetWindowThreadProcessId(window, out var id) == 0) return null;
        string name;
        try
        {
            using var process = Process.GetProcessById((int)id);
            name = process.ProcessName;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException)
        {
            return null;
        }
        if (!captureWindowTitles) return new(name);
        var title = stackalloc char[512];
        var length = GetWindowText(window, title, 512);
        return new(name, length > 0 ? new string(title, 0, length) : null);
    }
}
