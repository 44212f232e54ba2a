/*
 * Folds one visit into a stored anchor and returns an updated copy: known access points get
 * smoothed values, often-seen newcomers are promoted after enough visits, and the recent
 * missing-core rate decides re-enrollment.
 */
namespace QuameTro.Core.Location;

public sealed record DriftState(bool[] MissingHistory, CandidateAp[] Candidates, bool RequiresEnrollment)
{
    /// <summary>
    /// Share of recorded visits flagged missing, 0 when empty; e.g. three of four flagged gives
    /// 0.75.
    /// </summary>
    public double Score => MissingHistory.Length == 0 ? 0 : MissingHistory.Count(missing => missing) / (double)MissingHistory.Length;
}

public readonly record struct VisitAp(Platform.WifiAccessPoint AccessPoint, double ObservedFraction, double AverageRssi);

public sealed class FingerprintDrift
{
    private readonly DriftOptions _options;

    public FingerprintDrift(DriftOptions? options = null) => _options = options ?? new DriftOptions();

    public PlaceAnchor ObserveVisit(PlaceAnchor anchor, IReadOnlyList<VisitAp> observations, DateTimeOffset timestamp, bool missingCore, bool highConfidence, int refreshWeek = 0)
    {
        // Flagged anchors are returned unchanged.
        if (anchor.Drift?.RequiresEnrollment == true) return anchor;
        var missing = anchor.Drift?.MissingHistory ?? [];
        // Only confident visits extend the history, capped to the newest RecentVisits entries.
        if (highConfidence) missing = missing.Append(missingCore).TakeLast(_options.RecentVisits).ToArray();
        var candidates = (anchor.Drift?.Candidates ?? []).ToDictionary(candidate => candidate.Ap.Bssid);
        // BSSIDs must be unique here, since ToDictionary throws on duplicates.
        var visits = observations.ToDictionary(item => item.AccessPoint.Bssid);
        var fingerprint = new List<AnchorAp>(anchor.Fingerprint.Length);
        // When core is missing, the fingerprint and candidates are kept as they were.
        if (missingCore)
            fingerprint.AddRange(anchor.Fingerprint);
        else
        {
            foreach (var ap in anchor.Fingerprint)
            {
                // Removing matched entries leaves only unknown access points for the candidate
                // loop; unmatched known ones decay toward zero presence.
                if (visits.Remove(ap.Bssid, out var visit))
                    fingerprint.Add(ap with { PresenceP = Ema(ap.PresenceP, visit.ObservedFraction), MuRssi = Ema(ap.MuRssi, visit.AverageRssi), LastSeen = timestamp });
                else
                    fingerprint.Add(ap with { PresenceP = Ema(ap.PresenceP, 0) });
            }
            foreach (var visit in visits.Values)
            {
                // Newcomers seen in under half the visit are ignored.
                if (visit.ObservedFraction < .5) continue;
                var ap = visit.AccessPoint;
                var known = candidates.TryGetValue(ap.Bssid, out var previous);
                var count = known ? previous.Visits + 1 : 1;
                var mean = known ? Ema(previous.Ap.MuRssi, visit.AverageRssi) : visit.AverageRssi;
                var anchorAp = new AnchorAp(ap.Bssid, ap.Ssid, ap.Channel, visit.ObservedFraction, mean, 2, timestamp);
                if (count >= _options.NewApVisitCount)
                {
                    fingerprint.Add(anchorAp);
                    candidates.Remove(anchorAp.Bssid);
                }
                else
                    candidates[anchorAp.Bssid] = new CandidateAp(anchorAp, count);
            }
        }
        // Candidates unseen for over 30 days are dropped; at most the 256 newest stay.
        var state = new DriftState(
            missing,
            candidates.Values.Where(candidate => timestamp - candidate.Ap.LastSeen <= TimeSpan.FromDays(30)).OrderByDescending(static candidate => candidate.Ap.LastSeen).Take(256).ToArray(),
            false);
        state = state with { RequiresEnrollment = missing.Length >= _options.MinimumVisits && state.Score > _options.ReenrollThreshold };
        // Entries with presence below 0.5 are pruned; with Alpha 0.25 an unseen entry at 0.6 falls
        // to 0.45 and goes.
        return anchor with
        {
            Fingerprint = fingerprint.Where(static ap => ap.PresenceP >= .5).ToArray(),
            Drift = state,
            LastRefreshWeek = missingCore ? anchor.LastRefreshWeek : Math.Max(anchor.LastRefreshWeek, refreshWeek)
        };
    }

    /// <summary>
    /// One smoothing step: Alpha 1 takes the observation, 0 keeps the current value.
    /// </summary>
    private double Ema(double current, double observation) => current + _options.Alpha * (observation - current);
}
