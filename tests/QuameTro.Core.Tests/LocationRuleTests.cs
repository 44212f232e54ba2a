/*
 * Tests the building blocks of place recognition, each on its own. These are enrolment of a
 * fingerprint from repeated scans, matching a scan against stored anchors, drift handling across
 * visits, reuse of cached geolocation fixes and VPN detection from network adapters. Each test
 * builds its own inputs, so the tests share only the start instant and the scan helpers. The scan
 * helper writes BSSIDs with dashes and upper-case hex, and the assertions show the builder storing
 * them with colons. The matcher and cache helpers consume them in that same dash form.
 */
using QuameTro.Core.Contracts;
using QuameTro.Core.Location;
using QuameTro.Core.Network;
using QuameTro.Core.Platform;

namespace QuameTro.Core.Tests;

public class LocationRuleTests
{
    private static readonly DateTimeOffset Start = new(2026, 5, 1, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Index 10 becomes 0A, so the dash form with upper-case hex is what the colon conversion below
    /// has to handle.
    /// </summary>
    private static WifiAccessPoint Ap(int index, int rssi) =>
        new($"02-00-00-00-00-{index:X2}", $"net{index}", rssi, 36);

    private static WifiScan Scan(params WifiAccessPoint[] aps) => new(aps, WifiRadioState.Available);

    [Fact]
    public void EnrolledPlaceIsRecognisedAndAnUnrelatedScanIsNot()
    {
        // Ten steady access points over 16 scans; an eleventh shows up in only a third of them.
        var scans = Enumerable.Range(0, 16).Select(scan => Scan([
            .. Enumerable.Range(1, 10).Select(index => Ap(index, -50 - index + scan % 2)),
            .. scan % 3 == 0 ? [Ap(11, -80)] : Array.Empty<WifiAccessPoint>()])).ToArray();
        // With scan % 2 each steady access point alternates by 1 dB between scans. Access point 11
        // appears only in scans 0, 3, 6, 9, 12 and 15, six of sixteen, which keeps it out of the
        // fingerprint.
        var anchor = new FingerprintBuilder().Build("Office", PlaceKind.Client, scans, Start, agentOnly: false);

        // Only the ten steady access points are kept.
        Assert.Equal(10, anchor.Fingerprint.Length);
        Assert.Equal(Confidence.Solid, anchor.Confidence);
        // The first entry is access point 1, written with colons instead of the dashes it was
        // scanned with.
        Assert.Equal("02:00:00:00:00:01", anchor.Fingerprint[0].Bssid);

        var matcher = new FingerprintMatcher();
        // Scan 3 includes the occasional eleventh access point and still matches.
        var match = matcher.Match(scans[3].AccessPoints, [anchor]);
        Assert.Same(anchor, match?.Anchor);
        // Ten access points, 40 to 49, none of them in the fingerprint, give no match even at a
        // strong -45 dBm.
        Assert.Null(matcher.Match(Enumerable.Range(40, 10).Select(index => Ap(index, -45)).ToArray(), [anchor]));
        // A place flagged for re-enrolment is never matched.
        Assert.Null(matcher.Match(scans[3].AccessPoints, [anchor with { Drift = new DriftState([], [], true) }]));
    }

    [Fact]
    public void EnrolmentRefusesTooFewScansAndThinPlaces()
    {
        var builder = new FingerprintBuilder();
        // Fourteen scans are one too few; the fifteen used below are accepted.
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            builder.Build("Home", PlaceKind.Home, Enumerable.Repeat(Scan(Ap(1, -50)), 14).ToArray(), Start));
        // Three access points over a full fifteen scans are too thin, which throws
        // InvalidOperationException rather than the range error.
        Assert.Throws<InvalidOperationException>(() =>
            builder.Build("Home", PlaceKind.Home, Enumerable.Repeat(Scan(Ap(1, -50), Ap(2, -60), Ap(3, -70)), 15).ToArray(), Start));
        // Home places stay on the device whatever the caller asks.
        var home = builder.Build("Home", PlaceKind.Home,
            Enumerable.Repeat(Scan(Ap(1, -50), Ap(2, -60), Ap(3, -70), Ap(4, -72)), 15).ToArray(), Start, agentOnly: false);
        Assert.True(home.AgentOnly);
        // Four access points are enough to enrol but give only Provisional, where ten gave Solid
        // above.
        Assert.Equal(Confidence.Provisional, home.Confidence);
    }

    [Fact]
    public void DriftPromotesNewcomersAndFlagsAPlaceThatKeepsMissingItsCore()
    {
        // A Solid anchor whose fingerprint holds a single access point, 01.
        var anchor = new PlaceAnchor(Guid.NewGuid(), "Desk", PlaceKind.Client, Start, Confidence.Solid,
            [new AnchorAp("02:00:00:00:00:01", "a", 1, 1, -50, 2, Start)]);
        var drift = new FingerprintDrift();
        // Access point 09 is not in the fingerprint, so it starts as a drift candidate.
        var newcomer = new VisitAp(new WifiAccessPoint("02:00:00:00:00:09", "n", -60, 6), 0.9, -60);
        var known = new VisitAp(new WifiAccessPoint("02:00:00:00:00:01", "a", -52, 1), 1, -52);

        // Three visits on successive days that see the newcomer are enough to promote it into the
        // fingerprint.
        for (var visit = 0; visit < 3; visit++)
            anchor = drift.ObserveVisit(anchor, [known, newcomer], Start.AddDays(visit), false, true);
        Assert.Contains(anchor.Fingerprint, ap => ap.Bssid == "02:00:00:00:00:09");
        // Promotion takes the access point out of the candidate list, so none stay pending.
        Assert.Empty(anchor.Drift!.Candidates);

        // Four confident visits in a row that miss the core ask for re-enrolment; after that the
        // anchor is left as it is.
        for (var visit = 0; visit < 4; visit++)
            anchor = drift.ObserveVisit(anchor, [], Start.AddDays(10 + visit), true, true);
        Assert.True(anchor.Drift!.RequiresEnrollment);
        // Once the flag is set, ObserveVisit returns the same instance, even for a visit that sees
        // the core access point again.
        Assert.Same(anchor, drift.ObserveVisit(anchor, [known], Start.AddDays(20), false, true));
    }

    [Fact]
    public void GeoCacheReusesAMatchingFixOnlyWhileFreshAndConsistent()
    {
        // Three access points, the strongest at -50 dBm.
        var scan = new[] { Ap(1, -50), Ap(2, -55), Ap(3, -60) };
        // The entry is keyed by the scan's cluster key and keeps a signature of its readings,
        // which Find compares along with the fix's age.
        var entry = new GeoCacheEntry(WifiFingerprint.ClusterKey(scan), new GeoFix(12.97, 77.59, 40, Start), "Office",
            GeoCache.Signature(scan));

        // An hour later the same scan finds the very same entry.
        Assert.Same(entry, GeoCache.Find(scan, [entry], Start.AddHours(1)));
        // At exactly Ttl after the fix the entry counts as expired, so the boundary is exclusive.
        Assert.Null(GeoCache.Find(scan, [entry], Start + GeoCache.Ttl));
        // The strongest access point now reads 12 dB weaker: the stored fix no longer fits.
        Assert.Null(GeoCache.Find([Ap(1, -62), Ap(2, -55), Ap(3, -60)], [entry], Start.AddHours(1)));
        // A recent geolocator fix 5 km away rules the entry out.
        Assert.Null(GeoCache.Find(scan, [entry], Start.AddHours(1), new GeoFix(13.02, 77.59, 50, Start.AddHours(1))));
    }

    [Fact]
    public void VpnUseIsReportedWhenItStartsAndEnds()
    {
        // Every snapshot reports eth as the primary adapter.
        NetworkSnapshot Network(params NetworkAdapter[] adapters) => new(adapters, "eth");
        var ethernet = new NetworkAdapter("eth", "Ethernet", "Intel Ethernet", AdapterType.Wired, true);
        // This adapter is typed Unknown, yet it still counts as a VPN below.
        var tunnel = new NetworkAdapter("wg", "wg0", "WireGuard Tunnel", AdapterType.Unknown, true);
        var teredo = new NetworkAdapter("t", "Teredo", "Teredo Tunneling Pseudo-Interface", AdapterType.VpnTunnel, true);
        var dialUp = new NetworkAdapter("ras:1", "Company", "WAN Miniport", AdapterType.Vpn, true);
        // VpnTransitions keeps the last classification, so it reports only changes.
        var transitions = new VpnTransitions();

        // The first observation raises no event.
        Assert.Null(transitions.Observe(VpnClassifier.Classify(Network(ethernet, teredo)), Start));
        var started = transitions.Observe(VpnClassifier.Classify(Network(ethernet, tunnel)), Start.AddMinutes(1));
        Assert.Equal(IntegrityKind.VpnStarted, started?.Kind);
        // Detail carries the adapter's name, wg0, not its description.
        Assert.Equal("wg0", started?.Detail);
        // An unchanged VPN a minute later raises nothing.
        Assert.Null(transitions.Observe(VpnClassifier.Classify(Network(ethernet, tunnel)), Start.AddMinutes(2)));
        // Dropping the tunnel adapter ends VPN use.
        Assert.Equal(IntegrityKind.VpnEnded, transitions.Observe(VpnClassifier.Classify(Network(ethernet)), Start.AddMinutes(3))?.Kind);

        // A dial-up VPN entry counts even when its name says nothing about a VPN.
        Assert.Equal(VpnKind.Other, VpnClassifier.ClassifyAdapter(dialUp));
        // A tunnel that is down and typed Loopback is not classified as a VPN at all.
        Assert.Null(VpnClassifier.ClassifyAdapter(tunnel with { IsUp = false, Type = AdapterType.Loopback }));
    }
}
