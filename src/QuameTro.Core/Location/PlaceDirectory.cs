/*
 * Builds the list of known places by laying the shared directory over locally stored anchors, and
 * decides which places may be shared. Directory rows update matching local anchors or add imported
 * ones. Local anchors that no row claims are kept. Automatically created personal places whose
 * Wi-Fi fingerprint passes the match gate against a shared site are then removed. FindMergeTarget
 * and AsScan let callers compare a scan with anchors, treating stored fingerprint means as a scan.
 */
using QuameTro.Core.Contracts;
using QuameTro.Core.Platform;
using QuameTro.Core.Storage;

namespace QuameTro.Core.Location;

internal static class PlaceDirectory
{
    /// <summary>
    /// A null Shared counts as not shared, and any kind other than Other or Client blocks sharing.
    /// </summary>
    internal static bool CanShare(PlaceResponse place) => place.Shared == true &&
        place.Kind is PlaceKind.Other or PlaceKind.Client;

    /// <summary>
    /// Places that cannot be shared lose their sharing flag and fingerprint data. Sharable places
    /// pass through unchanged.
    /// </summary>
    internal static PlaceResponse Sanitize(PlaceResponse place) => CanShare(place)
        ? place
        : place with { Shared = false, FingerprintWanted = false, Fingerprint = null };

    internal static IReadOnlyList<PlaceAnchor> ReadKnown(LocalStore store, FingerprintMatcher matcher) =>
        ReadKnown(store.ReadAnchors(), store.ReadPlaceDirectory(), matcher);

    internal static IReadOnlyList<PlaceAnchor> ReadKnown(IReadOnlyList<PlaceAnchor> localPlaces,
        IReadOnlyList<PlaceResponse> directory, FingerprintMatcher matcher)
    {
        // ToDictionary throws on duplicate local ids. Entries are removed as directory rows claim
        // them, so the ones left over are purely local places.
        var local = localPlaces.ToDictionary(place => place.Id);
        var known = new List<PlaceAnchor>();
        foreach (var place in directory)
        {
            var shared = CanShare(place);
            // A matching local anchor keeps its own readings; the directory row supplies the
            // name, kind and sharing state, and the label and auto flag where it has them.
            if (local.Remove(place.Id, out var localPlace))
            {
                known.Add(localPlace with
                {
                    Name = place.Name,
                    Kind = place.Kind,
                    Label = place.Label ?? localPlace.Label,
                    Auto = place.Auto ?? localPlace.Auto,
                    Shared = shared,
                });
            }
            else
            {
                // Rows that cannot be shared get an empty fingerprint, so they can never act as a
                // shared site below.
                var fingerprint = shared ? ImportFingerprint(place) : [];
                known.Add(new PlaceAnchor(
                    place.Id,
                    place.Name,
                    place.Kind,
                    place.EnrolledAt,
                    place.Confidence,
                    fingerprint,
                    null,
                    Imported: true,
                    Drift: null,
                    Auto: place.Auto == true,
                    Shared: shared,
                    FpHash: place.FpHash,
                    Label: place.Label));
            }
        }
        known.AddRange(local.Values);
        var sharedSites = known.Where(place => place.Shared && place.Fingerprint.Length != 0).ToArray();
        // Shared sites are collected only after local-only anchors are added, so a local shared
        // anchor can also remove a personal place.
        return [.. known.Where(place => !IsMergedPersonalPlace(place, sharedSites, matcher))];
    }

    /// <summary>
    /// Any gate-passing shared anchor beats an unshared one regardless of score, and the highest
    /// score decides within each group. The result is null when no anchor passes the gate.
    /// </summary>
    internal static PlaceAnchor? FindMergeTarget(WifiAccessPoint[] scan, IEnumerable<PlaceAnchor> anchors,
        FingerprintMatcher matcher) =>
        anchors.Select(anchor => (anchor, score: matcher.Score(scan, anchor)))
            .Where(entry => entry.score.GatePassed)
            .OrderByDescending(entry => entry.anchor.Shared)
            .ThenByDescending(entry => entry.score.Score)
            .Select(entry => entry.anchor).FirstOrDefault();

    /// <summary>
    /// The mean RSSI is rounded to the nearest integer, with midpoints going to the even value, so
    /// -60.5 becomes -60.
    /// </summary>
    internal static WifiAccessPoint[] AsScan(IEnumerable<AnchorAp> fingerprint) =>
        [.. fingerprint.Select(ap => new WifiAccessPoint(
            ap.Bssid, ap.Ssid, (int)Math.Round(ap.MuRssi), ap.Channel))];

    /// <summary>
    /// Home places, imported places, shared places and manually created places are never removed.
    /// </summary>
    private static bool IsMergedPersonalPlace(PlaceAnchor place, PlaceAnchor[] sharedSites,
        FingerprintMatcher matcher) =>
        place is { Auto: true, Shared: false, Imported: false, Kind: not PlaceKind.Home } &&
        place.Fingerprint.Length != 0 && sharedSites.Any(shared =>
            matcher.Score(AsScan(place.Fingerprint), shared).GatePassed);

    private static AnchorAp[] ImportFingerprint(PlaceResponse place)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var values = new List<AnchorAp>();
        foreach (var source in place.Fingerprint ?? [])
        {
            var bssid = WifiFingerprint.NormalizeBssid(source.Bssid);
            // Skips entries with an invalid BSSID, a non-finite or non-positive sigma, a presence
            // outside 0.5 to 1, or a mean RSSI outside -120 to 0. It also skips a BSSID already
            // seen after normalization, so the first occurrence wins.
            if (bssid is null || !double.IsFinite(source.SigmaRssi) || source.SigmaRssi <= 0 ||
                source.PresenceP is not (>= 0.5 and <= 1) ||
                source.MuRssi is not (>= -120 and <= 0) || !seen.Add(bssid))
            {
                continue;
            }
            // Sigma is floored at 2, so 0.8 becomes 2. Every entry takes the place's enrolment
            // time.
            values.Add(new AnchorAp(bssid, source.Ssid, source.Channel, source.PresenceP, source.MuRssi,
                Math.Max(2, source.SigmaRssi), place.EnrolledAt));
        }
        return [.. values];
    }
}
