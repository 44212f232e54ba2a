/*
 * Decides whether this tray may start the managed uninstall, given the installed maintenance
 * program's version.
 */
namespace QuameTro.Core.Updates;

public static class MaintenanceCompatibility
{
    /// <summary>
    /// A tray newer than the installed maintenance program comes from an update that has not
    /// finished, and must not remove the older managed client out from under it. Without a
    /// readable maintenance version there is no managed client to protect, and the managed-install
    /// check that follows decides.
    /// </summary>
    public static bool CanUninstall(string agentVersion, string? maintenanceVersion) =>
        maintenanceVersion is null || ReleaseManifest.ParseVersion(agentVersion) <= ReleaseManifest.ParseVersion(maintenanceVersion);
}
