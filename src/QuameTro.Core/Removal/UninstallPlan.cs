/*
 * Decides what an uninstaller may remove: fixed registry and file names, per-machine and
 * per-profile locations, and tests for whether a Run value, maintenance executable, usage key or
 * legacy config name belongs to the product. Every directory passes through Absolute, which
 * accepts only drive-rooted paths and throws ArgumentException on empty, dot-ended, space-ended or
 * reserved-character components. ForProfile adds a check that redirected Local and Roaming folders
 * stay inside the profile root.
 */
using System.Linq;

namespace QuameTro.Core.Removal;

public sealed class ProfileRemoval
{
    public string ProfileRoot { get; private set; }

    public string LocalData { get; private set; }

    public string LegacyInstall { get; private set; }

    public string BundleCache { get; private set; }

    public string Shortcut { get; private set; }

    /// <summary>
    /// Takes roots already checked by ForProfile and only appends fixed subfolders, so a Local of
    /// C:\Users\a\AppData\Local gives LocalData C:\Users\a\AppData\Local\QuameTro.
    /// </summary>
    internal ProfileRemoval(string root, string local, string roaming)
    {
        ProfileRoot = root;
        LocalData = local + @"\QuameTro";
        LegacyInstall = local + @"\Programs\QuameTro";
        BundleCache = local + @"\Temp\.net\QuameTro.Agent";
        Shortcut = roaming + @"\Microsoft\Windows\Start Menu\Programs\QuameTro.lnk";
    }
}

public static class UninstallPlan
{
    public const string TaskName = "QuameTro Managed Maintenance";

    public const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public const string RunValue = "QuameTro";

    public const string ProductKey = @"Software\QuameTro";

    public const string ConsentJournal = ProductKey + @"\LocationConsent";

    public const string ConsentPath =
        @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\location";

    public const string CameraConsentPath =
        @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\webcam";

    public const string UninstallKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\QuameTro.Agent_is1";

    public const string AgentExe = "QuameTro.Agent.exe";

    public const string MaintenanceExe = "QuameTro.Managed.exe";

    public const string RequestFile = "uninstall.request";

    public static string[] MachinePaths(string programFiles, string programData, string commonPrograms) =>
    [
        Combine(programFiles, RunValue),
        Combine(programData, RunValue),
        Combine(commonPrograms, RunValue + ".lnk"),
    ];

    /// <summary>
    /// Requires text after the case-insensitive prefix, so the bare prefix fails. It also rejects
    /// separators, reserved characters and a trailing dot or space, which keeps the name a single
    /// entry inside its folder.
    /// </summary>
    public static bool IsLegacyConfigName(string name) =>
        !string.IsNullOrEmpty(name) &&
        name.Length > "QuameTro.legacy-".Length &&
        name.StartsWith("QuameTro.legacy-", StringComparison.OrdinalIgnoreCase) &&
        name.IndexOfAny(['\\', '/', ':', '"', '<', '>', '|', '?', '*', '\0']) < 0 &&
        !name.EndsWith(".", StringComparison.Ordinal) &&
        !name.EndsWith(" ", StringComparison.Ordinal);

    /// <summary>
    /// Blank Local or Roaming values fall back to AppData\Local and AppData\Roaming under the
    /// validated profile root.
    /// </summary>
    public static ProfileRemoval ForProfile(string profileRoot, string localAppData, string roamingAppData)
    {
        var root = Absolute(profileRoot);
        return new ProfileRemoval(
            root,
            SpecialFolder(root, localAppData, @"AppData\Local"),
            SpecialFolder(root, roamingAppData, @"AppData\Roaming"));
    }

    public static bool IsProductRunValue(string value, string install, string legacy)
    {
        if (string.IsNullOrEmpty(value)) return false;
        return MatchesValue(value, install) || MatchesValue(value, legacy);
    }

    public static bool IsMaintenanceWorker(string executable, string install)
    {
        if (string.IsNullOrEmpty(executable)) return false;
        // The trailing backslash keeps a sibling such as maintenance-state2 from passing the
        // prefix test.
        var root = Combine(install, "maintenance-state") + @"\";
        if (!executable.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return false;
        // Exactly one folder must sit between root and the executable. It is either
        // transaction-worker in exact case, or run- followed by a 32-digit N-form GUID or 64 hex
        // digits (68 minus the four-character prefix). Deeper nesting splits into more than two
        // parts and fails.
        var parts = executable[root.Length..].Split('\\');
        if (parts.Length != 2 || !string.Equals(
            parts[1], MaintenanceExe, StringComparison.OrdinalIgnoreCase)) return false;
        if (parts[0] == "transaction-worker") return true;
        return parts[0].StartsWith("run-", StringComparison.Ordinal) &&
            (Guid.TryParseExact(parts[0][4..], "N", out _) ||
            parts[0].Length == 68 && parts[0][4..].All(Uri.IsHexDigit));
    }

    /// <summary>True only for Windows usage records for the agent executable itself.</summary>
    public static bool IsProductUsageKey(string key)
    {
        var separator = key.LastIndexOf('#');
        return separator >= 0 && string.Equals(
            key[(separator + 1)..], AgentExe, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts six exact forms: the agent path bare or quoted, each alone or followed by one of the
    /// two autostart switches, with outer whitespace trimmed and case ignored. An empty directory
    /// never matches, so an absent legacy location is skipped.
    /// </summary>
    private static bool MatchesValue(string value, string directory)
    {
        if (string.IsNullOrEmpty(directory)) return false;
        var agent = Combine(directory, AgentExe);
        var commands = new[] { agent, "\"" + agent + "\"" };
        var suffixes = new[]
        {
            "", " --machine-autostart",
            " --user-autostart",
        };
        foreach (var command in commands)
        foreach (var suffix in suffixes)
            if (string.Equals(value.Trim(), command + suffix, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>
    /// Only the %USERPROFILE% prefix is expanded, so with root C:\Users\a,
    /// %USERPROFILE%\AppData\Local becomes C:\Users\a\AppData\Local. Anything not strictly below
    /// root throws.
    /// </summary>
    private static string SpecialFolder(string root, string? path, string fallback)
    {
        if (string.IsNullOrWhiteSpace(path)) return root + @"\" + fallback;
        if (path.StartsWith(@"%USERPROFILE%\", StringComparison.OrdinalIgnoreCase))
            path = root + path["%USERPROFILE%".Length..];
        var absolute = Absolute(path);
        if (!absolute.StartsWith(root + @"\", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("A redirected profile folder is outside the trusted profile root.");
        return absolute;
    }

    private static string Combine(string root, string leaf) => Absolute(root) + @"\" + leaf;

    private static string Absolute(string path)
    {
        // Needs a drive letter, colon, backslash and at least one more character, so a bare drive
        // root such as C:\ is refused.
        if (string.IsNullOrWhiteSpace(path) || path.Length < 4 ||
            !IsDriveLetter(path[0]) || path[1] != ':' || path[2] != '\\')
            throw new ArgumentException("Expected an absolute local Windows directory.");
        var full = path.TrimEnd('\\');
        // Rejecting components that end in a dot also rejects . and .., so no path can step up a
        // level. Doubled backslashes leave an empty component and fail too.
        foreach (var part in full[3..].Split('\\'))
            if (part.Length == 0 || part.EndsWith(".", StringComparison.Ordinal) ||
                part.EndsWith(" ", StringComparison.Ordinal) ||
                part.IndexOfAny([':', '/', '"', '<', '>', '|', '?', '*', '\0']) >= 0)
                throw new ArgumentException("Invalid Windows path component.");
        return full;
    }

    private static bool IsDriveLetter(char value) => value is >= 'a' and <= 'z' or >= 'A' and <= 'Z';
}
