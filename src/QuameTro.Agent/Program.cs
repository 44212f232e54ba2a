/*
 * The agent's entry point, and the one fact about its own install that several parts gate on:
 * whether it runs as the managed install the maintenance program launches. Main runs the tray on
 * this STA thread until a stop path ends its message loop.
 */
using QuameTro.Agent.UI;
using QuameTro.Managed;

namespace QuameTro.Agent;

internal static class Program
{
    /// <summary>
    /// True when this exe is ManagedFiles.InstallRoot\QuameTro.Agent.exe, the copy the maintenance
    /// program installs, updates and launches; a developer copy anywhere else is not managed.
    /// </summary>
    public static bool IsManagedInstall { get; } = string.Equals(Environment.ProcessPath,
        Path.Combine(ManagedFiles.InstallRoot, "QuameTro.Agent.exe"), StringComparison.OrdinalIgnoreCase);

    /// <summary>The flyout measures each monitor's DPI itself, so the process is per-monitor aware.</summary>
    [STAThread]
    private static void Main()
    {
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using var tray = new TrayApplication(new SessionLifetime());
        Application.Run(tray);
    }
}
