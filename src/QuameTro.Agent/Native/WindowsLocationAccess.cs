/*
 * The Windows location switches as the ConsentStore keeps them: the machine's, this user's, and
 * the one for desktop apps. A managed install turns this user's switch on once, so the agent's
 * own request can reach the user, and journals the value it replaced for the uninstaller to put
 * back.
 */
using Microsoft.Win32;
using QuameTro.Core.Removal;

namespace QuameTro.Agent.Native;

internal static class WindowsLocationAccess
{
    /// <summary>
    /// True when any switch reads Deny; Windows then withholds location, and from build 26100 on
    /// also the SSIDs and BSSIDs it derives from Wi-Fi.
    /// </summary>
    public static bool IsDisabled() =>
        Denied(Registry.LocalMachine, UninstallPlan.ConsentPath) ||
        Denied(Registry.CurrentUser, UninstallPlan.ConsentPath) ||
        Denied(Registry.CurrentUser, UninstallPlan.ConsentPath + @"\NonPackaged");

    /// <summary>
    /// Only a recorded value other than Allow is replaced, and only while the journal holds none, so
    /// the user's first choice is what the uninstaller restores and a later Deny stands.
    /// </summary>
    public static void InitializeCurrentUser()
    {
        using var consent = Registry.CurrentUser.OpenSubKey(UninstallPlan.ConsentPath, writable: true);
        if (consent?.GetValue("Value") is not string value || value == "Allow") return;
        using var journal = Registry.CurrentUser.CreateSubKey(UninstallPlan.ConsentJournal);
        if (journal.GetValue("Value") is not null) return;
        journal.SetValue("Value", value, consent.GetValueKind("Value"));
        consent.SetValue("Value", "Allow");
    }

    private static bool Denied(RegistryKey hive, string path)
    {
        using var key = hive.OpenSubKey(path);
        return key?.GetValue("Value") is string value && value.Equals("Deny", StringComparison.OrdinalIgnoreCase);
    }
}
