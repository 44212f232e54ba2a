/*
 * Spots an unknown place that stays steady, then confirms it with a burst of scans before
 * producing a place anchor. Observe runs on each scan and keeps a baseline BSSID set with its
 * tick. It returns "stable" with the current set once overlap with both the baseline and the
 * previous scan stays at 0.6 or more for ten minutes, and no recent attempt covers the same
 * environment. The caller passes that set to LearnAsync, which takes five more scans and builds
 * the fingerprint.
 */
using System.Threading;
using System.Threading.Tasks;
using QuameTro.Core.Contracts;
using QuameTro.Core.Platform;
using QuameTro.Core.Storage;

namespace QuameTro.Core.Location;

/// <summary>
/// One reserved learning attempt; its BSSIDs block overlapping environments until the 30-minute
/// cooldown expires.
/// </summary>
internal sealed record PlaceLearningAttempt(DateTimeOffset StartedAt, string[] Bssids);

/// <summary>
/// Scans counts scans performed and Fresh the fresh ones kept; MinAps and MaxAps are the smallest
/// and largest raw AP counts seen.
/// </summary>
internal readonly record struct PlaceLearningResult(
    PlaceAnchor? Candidate,
    string Reason,
    int Scans,
    int Fresh,
    int MinAps,
    int MaxAps,
    int FingerprintAps = 0,
    int CoreAps = 0);

/// <summary>Learns unknown places from a five-scan burst: at least four fresh scans, 0.6 overlap with the current environment, no adapter/connection change, ≥10 minutes of stability, and one attempt per environment per 30 minutes.</summary>
internal sealed class AutomaticPlaceLearner(
    IWifiScanner scanner,
    IClock clock,
    FingerprintBuilder builder,
    LocalStore? store = null)
{
    private readonly IWifiScanner scanner = scanner;
    private readonly IClock clock = clock;
    private readonly FingerprintBuilder builder = builder;
    private readonly LocalStore? store = store;

    private const double MinimumOverlap = .6;
    private const int BurstScans = 5, MinimumFreshScans = 4;
    internal static readonly TimeSpan Cooldown = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan MinimumSeparation = TimeSpan.FromMinutes(10);
    /// <summary>
    /// The baseline set, paired with _baselineAt; it is replaced only when there is none or overlap
    /// drops below 0.6, so the ten-minute wait restarts on each change.
    /// </summary>
    private HashSet<string>? _baseline;
    /// <summary>
    /// The most recent non-empty set; each scan must also match it, not just the baseline.
    /// </summary>
    private HashSet<string>? _latest;
    private TimeSpan _baselineAt;
    private PlaceLearningAttempt[]? _attempts;

    public void Reset() => _baseline = _latest = null;

    public PlaceLearningObservation Observe(WifiScan scan, TimeSpan tick, bool known)
    {
        var reason = known ? "known" : Unavailable(scan);
        var current = reason is null ? Bssids(scan.AccessPoints) : null;
        // A known place, an unavailable radio or a scan with no APs all drop the baseline, so
        // learning starts over.
        if (current is not { Count: > 0 })
        {
            Reset();
            return new(null, null, reason ?? "no_aps", null, null, false);
        }
        var elapsed = tick - _baselineAt;
        int? elapsedSeconds = _baseline is null ? null : (int)Math.Min(elapsed.TotalSeconds, int.MaxValue);
        double? overlap = _baseline is null ? null : Jaccard(_baseline, current);
        // Skipped right after a baseline is set, when _latest is the baseline itself. Example:
        // baseline {a,b,c,d}, latest and current {a,b,c,e}: pairwise 3/5 = 0.6, latest 1.0, so
        // overlap is 0.6 and passes.
        if (_latest is not null && !ReferenceEquals(_latest, _baseline) && overlap is { } pairwise)
            overlap = Math.Min(pairwise, Jaccard(_latest, current));
        _latest = current;

        if (overlap is null || overlap < MinimumOverlap)
        {
            _baseline = current;
            _baselineAt = tick;
            return new(null, tick + MinimumSeparation, overlap is null ? "baseline" : "different_environment",
                elapsedSeconds, overlap, true);
        }
        // Same environment but under ten minutes since the baseline; the baseline is kept, so
        // further matching scans finish the wait.
        if (elapsed < MinimumSeparation)
            return new(null, _baselineAt + MinimumSeparation, "separation", elapsedSeconds, overlap, false);
        // The attempt is reserved here, so the cooldown applies even if the later burst fails.
        if (!ReserveAttempt(current))
            return new(null, null, "cooldown", elapsedSeconds, overlap, false);
        return new(current, null, "stable", elapsedSeconds, overlap, false);
    }

    public async Task<PlaceLearningResult> LearnAsync(HashSet<string> environment, WifiScan start, GeoFix? fix,
        string label, int? asn, CancellationToken token)
    {
        // MinAps reads 0 when no scan was performed, because low still holds int.MaxValue then.
        var attempts = 0;
        var scans = new List<WifiScan>(BurstScans);
        int low = int.MaxValue, high = 0;
        PlaceLearningResult Result(string reason, PlaceAnchor? candidate = null, int aps = 0, int core = 0)
            => new(candidate, reason, attempts, scans.Count,
                attempts == 0 || low == int.MaxValue ? 0 : low, high, aps, core);
        try
        {
            for (var i = 0; i < BurstScans; i++)
            {
                // Each of the five scans waits ten seconds first, so a burst spans at least fifty
                // seconds.
                await clock.DelayAsync(TimeSpan.FromSeconds(10), token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                attempts++;
                var sample = await scanner.ScanEnrollmentAsync(start, token).ConfigureAwait(false);
                low = Math.Min(low, sample.AccessPoints.Count);
                high = Math.Max(high, sample.AccessPoints.Count);
                if (Unavailable(sample) is { } unavailable)
                    return Result(unavailable);
                if (start.AdapterId is { } first && sample.AdapterId != first)
                    return Result("adapter_changed");
                if (start.Connected is { } connected && sample.Connected != connected)
                    return Result(connected ? "disconnected" : "connection_changed");
                // Stale scans count toward Scans but are not kept; at most one of five may be
                // stale.
                if (sample.Fresh) scans.Add(sample);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return Result("interrupted");
        }
        if (scans.Count < MinimumFreshScans)
            return Result("too_few_fresh_scans");
        var candidate = builder.BuildFingerprint(
            "Place",
            PlaceKind.Place,
            scans,
            clock.UtcNow,
            out var fingerprintAps,
            out var coreAps,
            fix,
            true,
            null,
            asn);
        if (candidate is null) return Result("thin_fingerprint", aps: fingerprintAps, core: coreAps);
        // Counts APs with PresenceP of at least 0.8 that were also in the observed environment.
        // Example: coreAps 10 with 5 such APs gives 0.5, below 0.6, so the result is
        // environment_changed.
        var coverage = candidate.Fingerprint.Count(ap => ap.PresenceP >= .8 && environment.Contains(ap.Bssid));
        if ((double)coverage / coreAps < MinimumOverlap) return Result("environment_changed", aps: fingerprintAps, core: coreAps);
        return Result("accepted", candidate with
        {
            Auto = true,
            Label = label,
            FpHash = WifiFingerprint.ClusterKey(PlaceDirectory.AsScan(candidate.Fingerprint))
        }, fingerprintAps, coreAps);
    }

    private bool ReserveAttempt(HashSet<string> current)
    {
        var now = clock.UtcNow;
        // Read from the store only once, or empty without one; expired entries are pruned, and any
        // remaining attempt overlapping by 0.6 or more blocks a new one.
        _attempts ??= store?.ReadPlaceLearningAttempts() ?? [];
        _attempts = _attempts.Where(attempt => now - attempt.StartedAt < Cooldown).ToArray();
        if (_attempts.Any(attempt => Jaccard(current, attempt.Bssids) >= MinimumOverlap))
            return false;
        _attempts = [.. _attempts, new(now, current.ToArray())];
        store?.SavePlaceLearningAttempts(_attempts);
        return true;
    }

    /// <summary>
    /// Access denial takes precedence over radio state; Unknown also counts as unavailable.
    /// </summary>
    private static string? Unavailable(WifiScan scan) => scan.AccessDenied ? "access_denied"
        : scan.RadioState switch
        {
            WifiRadioState.Off => "radio_off",
            WifiRadioState.NoAdapter => "no_adapter",
            WifiRadioState.Unknown => "radio_unknown",
            _ => null
        };
    private static HashSet<string> Bssids(IEnumerable<WifiAccessPoint> aps)
        => WifiFingerprint.Normalize(aps).Select(ap => ap.Bssid).ToHashSet(StringComparer.Ordinal);
    /// <summary>
    /// Shared BSSIDs over the union; callers always pass a non-empty set as one side, so the
    /// denominator is positive.
    /// </summary>
    private static double Jaccard(HashSet<string> left, IReadOnlyCollection<string> right)
    {
        var intersection = right.Count(left.Contains);
        return intersection / (double)(left.Count + right.Count - intersection);
    }
}
