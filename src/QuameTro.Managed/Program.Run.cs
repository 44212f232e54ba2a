/*
 * The scheduled maintenance run. It first finishes what an interrupted run left behind: the
 * journal of a single-executable update written by an earlier version, then a bundle journal. It
 * then reads the update bearer of each logged-on user, asks the server for the signed release
 * offer when a check is due, installs a newer bundle, and relaunches the agent in sessions that
 * lack one.
 */
using Microsoft.Win32.SafeHandles;
using QuameTro.Core.Updates;
using System.Security.Principal;
using System.Text.Json;

namespace QuameTro.Managed;

internal static partial class Program
{
    /// <summary>A check runs at least this often. A new start id or maintenance version brings it forward.</summary>
    static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    /// <summary>
    /// Read from the machine configuration, the same file the agent's settings come from: the server
    /// origin and the base64 SubjectPublicKeyInfo of the key that signs release offers.
    /// </summary>
    sealed record ReleaseSource(string? ApiBaseUrl, string? ReleasePublicKey);

    /// <summary>
    /// A run that recovers a bundle journal installs nothing more, and that recovery relaunches the
    /// agents itself. A check is due when NextCheck has passed, when a user's start id has not been
    /// checked yet (the agent stores a new one when someone asks for an update), or when another
    /// maintenance version wrote the schedule. The schedule is written before an install, so this run
    /// never overwrites the Failure that recovery records. A failed check is logged and agents are
    /// still relaunched; a failure inside an install reaches Main.
    /// </summary>
    static async Task RunAsync()
    {
        if (Read<Journal>(JournalPath) is { } journal) await RecoverAsync(journal);
        if (File.Exists(BundleJournalPath))
        {
            await RecoverBundleAsync();
            return;
        }
        // A marker left without a journal would keep every agent stopped for good.
        if (File.Exists(Stop)) AllowAgentLaunch();
        Schedule schedule = Read<Schedule>(SchedulePath) ?? new(default, default, [], null!, MaintenanceVersion);
        // JSON without the property gives null here.
        string[] checkedStarts = schedule.CheckedStarts ?? [];
        Dictionary<int, SafeAccessTokenHandle> sessions = WindowsSessions.LoggedOn();
        bool installing = false;
        try
        {
            // DPAPI decrypts a bearer only for the user who stored it.
            List<(string Token, string StartId)> bearers = [];
            foreach (SafeAccessTokenHandle user in sessions.Values)
                if (WindowsIdentity.RunImpersonated(user, () => TryReadBearer(user)) is { } bearer)
                    bearers.Add(bearer);
            DateTimeOffset now = DateTimeOffset.UtcNow;
            if (bearers.Count > 0 && (now >= schedule.NextCheck || schedule.MaintenanceVersion != MaintenanceVersion ||
                    bearers.Any(bearer => !checkedStarts.Contains(bearer.StartId))))
            {
                try
                {
                    ReleaseSource source = JsonSerializer.Deserialize<ReleaseSource>(
                        File.ReadAllText(ManagedFiles.MachineConfig), JsonSerializerOptions.Web) ?? new(null, null);
                    using HttpClient http = new()
                    {
                        BaseAddress = new Uri(source.ApiBaseUrl ??
                            throw new InvalidDataException("The machine configuration has no ApiBaseUrl.")),
                    };
                    // The bearer of a user whose start id is new goes first: that user asked.
                    ReleaseClient client = new(http,
                        bearers.OrderBy(bearer => checkedStarts.Contains(bearer.StartId)).First().Token, Rid,
                        source.ReleasePublicKey ??
                            throw new InvalidDataException("The machine configuration has no ReleasePublicKey."));
                    using CancellationTokenSource timeout = new(TimeSpan.FromMinutes(15));
                    BundleManifest bundle = await client.GetBundleAsync(timeout.Token);
                    // A missing agent counts as 0.0.0, so any offer puts it back.
                    string installed = CurrentVersion() ?? "0.0.0";
                    Write(SchedulePath, schedule with
                    {
                        LastCheck = now,
                        NextCheck = now + CheckInterval,
                        CheckedStarts = [.. bearers.Select(bearer => bearer.StartId)],
                        MaintenanceVersion = MaintenanceVersion,
                    });
                    // Record equality also holds against the null Failure of a schedule without one.
                    if (ReleaseManifest.ParseVersion(bundle.Version) > ReleaseManifest.ParseVersion(installed) &&
                        schedule.Failure != new FailedUpdate(installed, bundle.Version, MaintenanceVersion))
                    {
                        installing = true;
                        await InstallBundleAsync(client, bundle, installed, timeout.Token);
                    }
                }
                catch (Exception exception) when (!installing) { Log("update-check", exception); }
            }
            if (!installing && !File.Exists(Stop) &&
                !File.Exists(Path.Combine(Root, ManagedFiles.UninstallRequestName)))
                StartMissingSessions(sessions);
        }
        finally { DisposeSessions(sessions); }
    }
}
