/*
 * Recognises a place by scoring a normalized Wi-Fi scan against each stored anchor. The top scorer
 * is accepted only when it clears a minimum score and beats the runner-up by a margin. Normalize
 * is shared by both scoring paths and by ClusterKey: it canonicalises BSSIDs through
 * NormalizeBssid and keeps one strongest reading per access point, so every consumer sees the same
 * deduplicated, strongest-first list.
 */
namespace QuameTro.Core.Location;

public sealed record FingerprintMatch(PlaceAnchor Anchor, double Score, double Margin, bool Overwhelming);

public sealed class FingerprintMatcher
{
    private readonly MatcherOptions _options;

    public FingerprintMatcher(MatcherOptions? options = null)
    {
        _options = options ?? new MatcherOptions();
    }

    public FingerprintMatch? Match(
        IReadOnlyList<QuameTro.Core.Platform.WifiAccessPoint> scan,
        IEnumerable<PlaceAnchor> anchors)
    {
        var observed = WifiFingerprint.Normalize(scan).ToDictionary(ap => ap.Bssid);
        PlaceAnchor? best = null;
        var bestScore = double.NegativeInfinity;
        var runnerUp = double.NegativeInfinity;
        foreach (var anchor in anchors)
        {
            if (anchor.Drift?.RequiresEnrollment == true) continue;
            var scored = Score(observed, anchor);
            if (!scored.GatePassed) continue;
            // A score equal to the current best falls to the else branch and becomes the
            // runner-up, so a tie yields margin 0 and is rejected whenever MinimumMargin is above
            // zero.
            if (scored.Score > bestScore)
            {
                runnerUp = bestScore;
                bestScore = scored.Score;
                best = anchor;
            }
            else
            {
                runnerUp = Math.Max(runnerUp, scored.Score);
            }
        }

        // When only one anchor passes its gate, runnerUp stays negative infinity and the margin is
        // positive infinity, so that candidate is judged on MinimumScore alone; when none passes,
        // best is null and null is returned.
        var margin = bestScore - runnerUp;
        if (best is null || bestScore < _options.MinimumScore || margin < _options.MinimumMargin)
            return null;
        return new FingerprintMatch(
            best,
            bestScore,
            margin,
            bestScore >= _options.OverwhelmingScore && margin >= _options.OverwhelmingMargin);
    }

    public AnchorScore Score(
        IReadOnlyList<QuameTro.Core.Platform.WifiAccessPoint> scan,
        PlaceAnchor anchor)
    {
        return Score(WifiFingerprint.Normalize(scan).ToDictionary(ap => ap.Bssid), anchor);
    }

    private AnchorScore Score(
        Dictionary<string, QuameTro.Core.Platform.WifiAccessPoint> observed,
        PlaceAnchor anchor)
    {
        var stableSeen = 0;
        var stableObserved = 0;
        // Starts from every strong reading in the scan and subtracts each one the profile explains
        // below, leaving only strong access points the anchor never recorded.
        var strongMisses = observed.Values.Count(ap => ap.Rssi > _options.StrongUnseenRssi);
        var likelihood = 0.0;
        foreach (var profile in anchor.Fingerprint)
        {
            var stable = profile.PresenceP >= 0.7;
            if (stable) stableSeen++;
            if (observed.TryGetValue(profile.Bssid, out var ap))
            {
                if (ap.Rssi > _options.StrongUnseenRssi) strongMisses--;
                if (stable) stableObserved++;
                // Likelihood is intentionally about fit under the stored profile.
                // Evidence corroboration is represented by the gate below, not by
                // shrinking every score when an enrolment happened to contain fewer
                // sightings. This keeps sparse but genuine profiles usable.
                var sigma = profile.SigmaRssi + 3;
                // Example: SigmaRssi 2 gives sigma 5, so a reading of -60 against MuRssi -55 gives
                // z = -1 and logDensity of about -2.53 - 0.5 = -3.03; the floor caps how far one
                // wild reading can pull the sum down.
                var z = (ap.Rssi - profile.MuRssi) / sigma;
                var logDensity = -Math.Log(sigma * Math.Sqrt(2 * Math.PI)) - 0.5 * z * z;
                likelihood += profile.PresenceP * Math.Max(logDensity, _options.LikelihoodFloor);
            }
        }

        // Example: 4 stable profiles with 3 seen gives 0.75, which passes when GateFraction is at
        // most 0.75; an anchor with no stable profile never passes and scores 0.
        var gate = stableSeen > 0 && (double)stableObserved / stableSeen >= _options.GateFraction;
        var score = gate
            ? _options.GateWeight + _options.LikelihoodWeight * likelihood - _options.PenaltyWeight * _options.UnseenWeight * strongMisses
            : 0.0;
        return new AnchorScore(gate, score, stableObserved, stableSeen, strongMisses);
    }
}

public static class WifiFingerprint
{
    public static QuameTro.Core.Platform.WifiAccessPoint[] Normalize(IEnumerable<QuameTro.Core.Platform.WifiAccessPoint> scan)
    {
        var seen = new Dictionary<string, QuameTro.Core.Platform.WifiAccessPoint>(StringComparer.Ordinal);
        foreach (var ap in scan)
        {
            var bssid = NormalizeBssid(ap.Bssid);
            if (bssid is null) continue;
            // Duplicate sightings, including spellings that differ only in case or separator,
            // collapse to the strongest reading.
            if (!seen.TryGetValue(bssid, out var previous) || previous.Rssi < ap.Rssi)
                seen[bssid] = ap with { Bssid = bssid };
        }

        // The BSSID tie-break fixes the order for equal RSSI, which keeps Take(5) in ClusterKey
        // stable between calls.
        return seen.Values.OrderByDescending(ap => ap.Rssi).ThenBy(ap => ap.Bssid, StringComparer.Ordinal).ToArray();
    }

    public static string? NormalizeBssid(string? bssid)
    {
        if (bssid is null) return null;
        Span<char> buffer = stackalloc char[12];
        var count = 0;
        foreach (var ch in bssid)
        {
            if (ch is '-' or ':') continue;
            if (count == buffer.Length || !char.IsAsciiHexDigit(ch)) return null;
            buffer[count++] = char.ToLowerInvariant(ch);
        }

        // Reject the all-zero and broadcast MACs before they reach a fingerprint.
        if (count != buffer.Length || buffer.SequenceEqual("000000000000") || buffer.SequenceEqual("ffffffffffff"))
            return null;

        // Pairs land at offsets 0, 3, 6 and so on, so "AA-BB-CC-DD-EE-FF" becomes
        // "aa:bb:cc:dd:ee:ff"; the last pair starts at 15, so no colon follows it within 17
        // characters.
        return string.Create(17, new string(buffer), static (destination, source) =>
        {
            for (var pair = 0; pair < source.Length; pair += 2)
            {
                var at = pair / 2 * 3;
                destination[at] = source[pair];
                destination[at + 1] = source[pair + 1];
                if (at + 2 < destination.Length) destination[at + 2] = ':';
            }
        });
    }

    public static string ClusterKey(IEnumerable<QuameTro.Core.Platform.WifiAccessPoint> scan)
    {
        // Sorting after Take(5) makes the key depend on which access points lead, not on their
        // order among themselves.
        var key = string.Join(",", Normalize(scan).Take(5).Select(ap => ap.Bssid).Order(StringComparer.Ordinal));
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(key)));
    }
}
