/*
 * The agent's entry point and the one fact about its own install that several parts gate on:
 * whether it runs as the managed install the maintenance program launches.
 */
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
}
