/*
 * Loads the agent's settings from two optional JSON files, the machine config first and the
 * appsettings.json beside the executable second. It checks that the server address is a bare HTTP
 * or HTTPS origin and resolves the organisation time zone. It also carries a machine policy that
 * can only switch capture features off. The shared data and log paths under per-user local app
 * data are defined here and used by DiagnosticLog, which appends timestamped lines under a lock,
 * keeps one rotated backup and ignores I/O failures.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text.Json;
using Microsoft.Win32;
using QuameTro.Managed;

namespace QuameTro.Agent;

/// <summary>
/// Each flag can only narrow the config: false turns the feature off, while null or true keeps the
/// config value. For example, config true with policy null gives true, policy false gives false,
/// and config false with policy true stays false.
/// </summary>
internal sealed record MachinePolicy(bool? CameraEnabled, bool? LocationEnabled, bool? CaptureWindowTitles, bool? CaptureBrowserDomains)
{
    public QuameTro.Core.Contracts.AgentConfig Apply(QuameTro.Core.Contracts.AgentConfig config) => config with
    {
        CameraEnabled = config.CameraEnabled && CameraEnabled != false,
        LocationEnabled = config.LocationEnabled && LocationEnabled != false,
        CaptureWindowTitles = config.CaptureWindowTitles && CaptureWindowTitles != false,
        CaptureBrowserDomains = config.CaptureBrowserDomains && CaptureBrowserDomains != false
    };
}

internal sealed record Settings(Uri ApiBaseUrl, TimeZoneInfo OrgZone, MachinePolicy Policy)
{
    internal static readonly string DataDirectory =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuameTro");
    internal static readonly string LogDirectory = Path.Combine(DataDirectory, "logs");
    internal static readonly string DatabasePath = Path.Combine(DataDirectory, "agent.sqlite");
    internal static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version!.ToString(3);

    private const string Placeholder = "https://localhost:8000";

    [ExcludeFromCodeCoverage]
    public bool IsPlaceholder => ApiBaseUrl.AbsoluteUri.TrimEnd('/') == Placeholder;

    public static Settings Load()
    {
        var appsettings = Read(Path.Combine(AppContext.BaseDirectory, "appsettings.json"));
        var machine = Read(ManagedFiles.MachineConfig);
        // The machine file wins over appsettings.json, which wins over the placeholder; a value
        // that is not an absolute URI throws here.
        var uri = new Uri(machine.ApiBaseUrl ?? appsettings.ApiBaseUrl ?? Placeholder, UriKind.Absolute);
        if (!uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase)
            && !uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase)
            || uri.UserInfo.Length > 0 || uri.AbsolutePath != "/" || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            throw new InvalidDataException("ApiBaseUrl must be an HTTP or HTTPS origin.");

        // An id the system cannot find makes FindSystemTimeZoneById throw, so Load fails rather
        // than falling back.
        var zone = TimeZoneInfo.FindSystemTimeZoneById(machine.OrgTimeZone
            ?? appsettings.OrgTimeZone ?? "Asia/Kolkata");
        // An all-null policy leaves every config flag as it is.
        return new(uri, zone, machine.Policy ?? new MachinePolicy(null, null, null, null));
    }

    [ExcludeFromCodeCoverage]
    private static FileSettings Read(string path)
    {
        // A missing file yields all-null settings, so the next source is used; malformed JSON
        // throws, and a file holding just null also becomes all-null.
        if (!File.Exists(path)) return new();
        var json = File.ReadAllText(path);
        return JsonSerializer.Deserialize<FileSettings>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        }) ?? new();
    }

    /// <summary>
    /// The content goes to a sibling .tmp file that then replaces the target in one move, so a
    /// reader sees either the old file or the new one, never a half-written one.
    /// </summary>
    public static void WriteAtomic(string path, string contents)
    {
        var temporary = $"{path}.tmp";
        File.WriteAllText(temporary, contents);
        File.Move(temporary, path, true);
    }

    /// <summary>
    /// Removes the entry and payload written by a pre-code-signing build. From 2.0 the installer owns this
    /// location, and a user-writable Run value is a local persistence vector for arbitrary code.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static void ClearLegacyStartup()
    {
        if (!Program.IsManagedInstall) return;
        // The key is null when Run is absent, and passing false to DeleteValue means a missing
        // value does not throw.
        using (var key = Registry.CurrentUser.OpenSubKey(
                   @"Software\Microsoft\Windows\CurrentVersion\Run", true))
            key?.DeleteValue("QuameTro", false);

        var programs = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
        var folder = Path.Combine(programs, "QuameTro");
        var root = new DirectoryInfo(programs);
        // Both folders must exist and must not be reparse points, so the delete cannot be
        // redirected through a junction or link to another location.
        if (!root.Exists || root.Attributes.HasFlag(FileAttributes.ReparsePoint)) return;
        var install = new DirectoryInfo(folder);
        if (!install.Exists || install.Attributes.HasFlag(FileAttributes.ReparsePoint)) return;
        File.Delete(Path.Combine(folder, "QuameTro.Agent.exe"));
    }

    /// <summary>
    /// Every parameter defaults to null, so properties absent from the JSON stay null and fall
    /// through to the next source in Load.
    /// </summary>
    [SuppressMessage("Performance", "CA1812", Justification = "Instantiated by JsonSerializer.")]
    private sealed record FileSettings(
        string? ApiBaseUrl = null,
        string? OrgTimeZone = null,
        MachinePolicy? Policy = null);
}

internal static class DiagnosticLog
{
    private static readonly object Gate = new();
    /// <summary>
    /// This is 256 KiB; the size is checked before appending, so the file can pass it by one line,
    /// and with the single .1 backup the log stays near 512 KiB in total.
    /// </summary>
    private const int MaximumBytes = 262_144;

    [ExcludeFromCodeCoverage]
    public static void Started(Uri? api)
    {
        var architecture =
            System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
        // IdnHost keeps only the host name, so the path, query and credentials of the address
        // never reach the log.
        var host = api?.IdnHost ?? "unavailable";
        Append($"startup version={Settings.Version} arch={architecture} api_host={host}");
    }

    internal static void Info(string message) => Append(message);

    /// <summary>Contains only operation identity, exception type and HRESULT; no message can contain a token.</summary>
    [ExcludeFromCodeCoverage]
    public static void Write(string operation, Exception exception)
    {
        var http = exception is HttpRequestException request && request.StatusCode is { } status
            ? $" HTTP {(int)status}" : "";
        // The error code is logged only if it is 1 to 100 characters of letters, digits,
        // underscores, dots or hyphens, otherwise as "unknown". The message contributes only an
        // AADSTS code, for example " code=invalid_grant AADSTS70000".
        var authentication = exception is Microsoft.Identity.Client.MsalException msal
            ? " code=" +
              (System.Text.RegularExpressions.Regex.IsMatch(msal.ErrorCode ?? "", @"\A[A-Za-z0-9_.-]{1,100}\z")
                  ? msal.ErrorCode : "unknown")
              + (System.Text.RegularExpressions.Regex.Match(
                          msal.Message ?? "", @"\bAADSTS[0-9]+\b") is { Success: true } match
                      ? " " + match.Value
                      : "")
              + (msal is Microsoft.Identity.Client.MsalUiRequiredException ui
                  ? $" classification={ui.Classification}"
                  : "")
            : "";
        // HResult is printed as eight hex digits in two's complement, so -1 appears as 0xFFFFFFFF.
        Append($"{operation} {exception.GetType().Name} 0x{exception.HResult:X8}{http}{authentication}");
    }

    private static void Append(string line)
    {
        try
        {
            // The lock keeps the size check, rotation and append together, so two threads cannot
            // both rotate or interleave lines.
            lock (Gate)
            {
                Directory.CreateDirectory(Settings.LogDirectory);
                var path = Path.Combine(Settings.LogDirectory, "agent.log");
                var info = new FileInfo(path);
                // Overwriting .1 means only one earlier generation is kept.
                if (info is { Exists: true, Length: >= MaximumBytes })
                    File.Move(path, path + ".1", true);
                File.AppendAllText(path,
                    $"{DateTimeOffset.UtcNow:O} {line}{Environment.NewLine}");
            }
        }
        // The agent must keep running even when its own log is unwritable (disk full, no profile data
        // directory on a stripped SYSTEM account); a missing entry is acceptable, a watchdog that exits is not.
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
