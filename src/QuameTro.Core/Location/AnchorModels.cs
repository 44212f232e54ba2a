/*
 * Builds a fingerprint of a place from repeated wireless scans. Readings are grouped by BSSID, and
 * each access point seen in at least half the scans becomes an entry with its presence ratio,
 * median signal and spread. The result is a PlaceAnchor whose confidence depends on how many
 * entries appear in at least 80% of scans. Build throws when too few such core access points
 * remain, while TryBuild returns null and is the only path that checks the scan count.
 */
using QuameTro.Core.Contracts;
using QuameTro.Core.Platform;

namespace QuameTro.Core.Location;

public sealed record PlaceAnchor(
    Guid Id, string Name, PlaceKind Kind, DateTimeOffset CreatedAt, Confidence Confidence,
    AnchorAp[] Fingerprint, GeoFix? Coordinates = null, bool AgentOnly = true, int? BaselineAsn = null,
    DriftState? Drift = null, int LastRefreshWeek = 0, bool Auto = false, bool Shared = false, bool Imported = false,
    string? FpHash = null, string? Label = null)
{
    /// <summary>
    /// Coordinates are published only for anchors that are neither agent-only nor Home; Auto
    /// becomes true or null, never false.
    /// </summary>
    public PlaceMetadata ToMetadata() => new(Name, Kind, Fingerprint.Length,
        Fingerprint.Count(ap => ap.PresenceP >= 0.8), Confidence, CreatedAt,
        !AgentOnly && Kind != PlaceKind.Home ? Coordinates?.Latitude : null,
        !AgentOnly && Kind != PlaceKind.Home ? Coordinates?.Longitude : null,
        !AgentOnly && Kind != PlaceKind.Home ? Coordinates?.AccuracyM : null,
        Auto ? true : null, FpHash, Label);
}

public readonly record struct AnchorScore(bool GatePassed, double Score, int CoreFound, int CoreTotal, int UnseenStrong);

public sealed class FingerprintBuilder
{
    private readonly MatcherOptions _options;
    /// <summary>
    /// A fixed default option set is used when none is given.
    /// </summary>
    public FingerprintBuilder(MatcherOptions? options = null) => _options = options ?? new MatcherOptions();

    public PlaceAnchor Build(string name, PlaceKind kind, IReadOnlyList<WifiScan> scans, DateTimeOffset timestamp,
        GeoFix? coordinates = null, bool agentOnly = true, Guid? placeId = null, int? baselineAsn = null)
        => TryBuild(name, kind, scans, timestamp, coordinates, agentOnly, placeId, baselineAsn)
            ?? throw new InvalidOperationException("Too few stable access points to enroll this place.");

    internal PlaceAnchor? TryBuild(string name, PlaceKind kind, IReadOnlyList<WifiScan> scans, DateTimeOffset timestamp,
        GeoFix? coordinates = null, bool agentOnly = true, Guid? placeId = null, int? baselineAsn = null)
    {
        // Rejects fewer than 15 or more than 20 scans before any work is done.
        if (scans.Count is < 15 or > 20) throw new ArgumentOutOfRangeException(nameof(scans), "Enrollment requires 15–20 scans.");
        return BuildFingerprint(name, kind, scans, timestamp, out _, out _, coordinates, agentOnly, placeId, baselineAsn);
    }

    internal PlaceAnchor? BuildFingerprint(string name, PlaceKind kind, IReadOnlyList<WifiScan> scans, DateTimeOffset timestamp,
        out int apCount, out int coreCount, GeoFix? coordinates = null, bool agentOnly = true, Guid? placeId = null, int? baselineAsn = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        if (coordinates is { } geo && !LocationMath.IsValid(geo)) throw new ArgumentException("Invalid enrollment coordinates.", nameof(coordinates));
        var allRecent = new Dictionary<string, List<WifiAccessPoint>>(StringComparer.Ordinal);
        foreach (var scan in scans)
            foreach (var ap in WifiFingerprint.Normalize(scan.AccessPoints))
            {
                // Collects every normalized reading per BSSID across all scans.
                if (!allRecent.TryGetValue(ap.Bssid, out var rows)) allRecent.Add(ap.Bssid, rows = []);
                rows.Add(ap);
            }
        // Keeps access points seen in at least half the scans: with 15 scans, 8 sightings pass (16
        // >= 15) but 7 fail (14 < 15).
        var candidates = allRecent.Where(pair => pair.Value.Count * 2 >= scans.Count)
        .Select(pair => {
            var rows = pair.Value; var mean = rows.Average(ap => ap.Rssi); var sd = Math.Sqrt(rows.Average(ap => Math.Pow(ap.Rssi - mean, 2)));
            // With an even count such as 16, this averages sorted indices 8 and 7; with an odd
            // count, both indices are the middle one.
            rows.Sort((a, b) => a.Rssi.CompareTo(b.Rssi)); var median = (rows[rows.Count / 2].Rssi + rows[(rows.Count - 1) / 2].Rssi) / 2.0;
            // Takes SSID and channel from the first reading, after the sort, on the most frequent
            // channel.
            var reading = rows.GroupBy(ap => ap.Channel).MaxBy(group => group.Count())!.First();
            // Presence is the share of scans that include the access point; spread is never below
            // 2.
            return new AnchorAp(pair.Key, reading.Ssid, reading.Channel, (double)rows.Count / scans.Count, median, Math.Max(2, sd), timestamp);
        }).OrderBy(static ap => ap.Bssid, StringComparer.Ordinal).ToArray();
        apCount = candidates.Length;
        coreCount = candidates.Count(ap => ap.PresenceP >= 0.8);
        if (coreCount < _options.MinimumThinCoreAps) return null;
        // Eight or more core access points give Solid, otherwise Provisional; Home places are
        // always agent-only.
        return new PlaceAnchor(placeId ?? Guid.NewGuid(), name, kind, timestamp, coreCount >= 8 ? Confidence.Solid : Confidence.Provisional,
            candidates, coordinates, agentOnly || kind == PlaceKind.Home, baselineAsn);
    }
}
