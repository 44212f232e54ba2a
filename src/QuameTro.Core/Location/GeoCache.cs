/*
 * Reuses a cached position fix when the current scan's RSSI signature overlaps a stored one
 * closely enough. Find skips entries that are stale, invalid, far from a recent shadow fix, or
 * that disagree strongly on a shared access point. Among the rest it prefers a same-cluster match
 * over Jaccard similarity, and the newer fix on a tie.
 */
namespace QuameTro.Core.Location;

public sealed record RssiSignature(string Bssid, int Rssi);

public sealed record GeoCacheEntry(
    string ClusterKey,
    QuameTro.Core.Platform.GeoFix Fix,
    string Label,
    RssiSignature[] RssiSignature,
    long Hits = 0);

public static class GeoCache
{
    public static readonly TimeSpan Ttl = TimeSpan.FromHours(24);
    private static readonly TimeSpan RecentShadow = TimeSpan.FromMinutes(5);

    public static RssiSignature[] Signature(IReadOnlyList<QuameTro.Core.Platform.WifiAccessPoint> scan)
        => WifiFingerprint.Normalize(scan).Select(ap => new RssiSignature(ap.Bssid, ap.Rssi)).ToArray();

    public static GeoCacheEntry? Find(
        IReadOnlyList<QuameTro.Core.Platform.WifiAccessPoint> scan,
        IReadOnlyList<GeoCacheEntry> entries,
        DateTimeOffset now,
        QuameTro.Core.Platform.GeoFix? shadow = null)
    {
        var cluster = WifiFingerprint.ClusterKey(scan);
        var signature = Signature(scan);
        if (signature.Length < 2) return null;
        GeoCacheEntry? best = null;
        var bestScore = 0.0;
        foreach (var entry in entries)
        {
            var age = now - entry.Fix.Timestamp;
            if (age < TimeSpan.Zero || age >= Ttl || !LocationMath.IsValid(entry.Fix)) continue;
            if (shadow is { } recent && now - recent.Timestamp >= TimeSpan.Zero &&
                now - recent.Timestamp <= RecentShadow && LocationMath.IsValid(recent) &&
                LocationMath.DistanceM(entry.Fix, recent) > 2000) continue;
            // ToDictionary throws on a repeated key, so stored signatures must hold unique BSSIDs,
            // as those built by Signature do.
            var previous = entry.RssiSignature.ToDictionary(ap => ap.Bssid, ap => ap.Rssi);
            var common = signature.Count(ap => previous.ContainsKey(ap.Bssid));
            // Jaccard overlap: 4 current and 5 stored BSSIDs with 3 shared give 3 / (4 + 5 - 3) =
            // 0.5, which is rejected below unless the cluster keys also match.
            var score = (double)common / (signature.Length + previous.Count - common);
            var sameCluster = entry.ClusterKey == cluster;
            if (common < 2 || (!sameCluster && score < 0.6)) continue;
            // Any BSSID among either side's five strongest that both signatures hold, with RSSI
            // differing by 10 or more, rejects the entry; the long cast keeps the subtraction from
            // overflowing.
            var conflict = signature.Take(5).Concat(entry.RssiSignature.Take(5))
                .Select(ap => ap.Bssid).Distinct(StringComparer.Ordinal)
                .Any(bssid => previous.TryGetValue(bssid, out var oldRssi) &&
                    signature.Any(ap => ap.Bssid == bssid && Math.Abs((long)ap.Rssi - oldRssi) >= 10));
            if (conflict) continue;
            // A same-cluster entry scores 2, above any Jaccard value, which never exceeds 1; equal
            // points go to the newer fix.
            var points = sameCluster ? 2 : score;
            if (best is not null && (points < bestScore || (points == bestScore && entry.Fix.Timestamp <= best.Fix.Timestamp)))
                continue;
            best = entry;
            bestScore = points;
        }
        return best;
    }
}
