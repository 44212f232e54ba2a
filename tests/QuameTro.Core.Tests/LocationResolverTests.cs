/*
 * Exercises the GNSS plausibility filter and the location resolver against fixed readings at one
 * instant. The first test feeds three fixes in order to one GnssPlausibility, so whether a fix is
 * refused depends on state kept from earlier calls. The second drives a LocationResolver built on
 * FakeLocationApi through a matching scan and a non-matching one. It checks the verdict, tier and
 * source of each sample and which access points reach the API. The helpers at the end build scans
 * whose BSSIDs differ only in their last octet, inside an input whose other probes are empty or
 * unavailable.
 */
using QuameTro.Core.Contracts;
using QuameTro.Core.Location;
using QuameTro.Core.Network;
using QuameTro.Core.Platform;
using QuameTro.Core.Sync;

namespace QuameTro.Core.Tests;

public class LocationResolverTests
{
    /// <summary>
    /// A fixed instant shared by every reading and input, so results do not depend on the wall
    /// clock.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 5, 4, 9, 0, 0, TimeSpan.Zero);

    [Fact]
    public void ASupersonicJumpIsFrozenAndTheEarlierFixStaysTheReference()
    {
        var gnss = new GnssPlausibility();
        var start = new GeoFix(52.0, 4.0, 10, Now);
        // The tuple holds the accepted fix, or null, and a flag; the first reading has nothing to
        // compare with and is accepted as it is.
        Assert.Equal((start, false), gnss.Check(new GnssReading(start, 1, 1.1), Now));

        // About 111 km in ten seconds.
        var jump = new GeoFix(53.0, 4.0, 10, Now.AddSeconds(10));
        // That speed is far above any ground travel, so no fix is returned and the flag is set;
        // the refused fix does not become the new reference.
        Assert.Equal((null, true), gnss.Check(new GnssReading(jump, 1, 1.2), jump.Timestamp));

        // Measured from the start, not from the jump, a short walk is accepted.
        var walk = new GeoFix(52.0005, 4.0, 10, Now.AddSeconds(30));
        // 0.0005 degrees of latitude is about 55 m, which over the 30 s since the start is under 2
        // m/s.
        Assert.Equal((walk, false), gnss.Check(new GnssReading(walk, 1, 1.3), walk.Timestamp));
    }

    [Fact]
    public async Task AKnownScanResolvesToItsPlaceAndPrivateAccessPointsNeverLeave()
    {
        var api = new FakeLocationApi();
        var resolver = new LocationResolver(api);
        // The anchor is built from the same five BSSIDs, 1 to 5, that the first scan reports.
        var home = new PlaceAnchor(Guid.NewGuid(), "Home", PlaceKind.Home, Now, Confidence.Solid,
            [.. Enumerable.Range(1, 5).Select(i => new AnchorAp(Bssid(i), "home", 6, 1, -50, 2, Now))]);

        var atHome = await resolver.ResolveAsync(Input(Enumerable.Range(1, 5).Select(i => Ap(i, -50))), [home], () => [], true);
        Assert.Equal((LocationVerdict.AtPlace, LocationTier.T1, home.Id), (atHome.Sample.Verdict, atHome.Sample.Tier, atHome.Sample.PlaceId));
        // A local match resolves at tier T1 without any call to the location API.
        Assert.Empty(api.Requests);

        // Two of the home access points (too few to match) and three public ones.
        var elsewhere = await resolver.ResolveAsync(Input([Ap(1, -70), Ap(2, -72), Ap(11, -60), Ap(12, -62), Ap(13, -64)]), [home], () => [], true);
        // Only the three unknown access points are sent; the two that belong to the Home anchor
        // stay on the device even though they were seen.
        Assert.Equal([Bssid(11), Bssid(12), Bssid(13)], Assert.Single(api.Requests).Aps.Select(ap => ap.Bssid));
        Assert.Equal((LocationVerdict.Elsewhere, LocationTier.T3, LocationSource.WifiApi),
            (elsewhere.Sample.Verdict, elsewhere.Sample.Tier, elsewhere.Sample.Source));
        // The API answer also comes back as a cache write, labelled from the fake's response.
        Assert.Equal("Town", elsewhere.CacheWrite?.Label);
    }

    /// <summary>
    /// Index 11 formats as 0b, so each index gives a distinct lower-case, colon-separated BSSID.
    /// </summary>
    private static string Bssid(int index) => $"02:00:00:00:00:{index:x2}";

    private static WifiAccessPoint Ap(int index, int rssi) => new(Bssid(index), $"net{index}", rssi, 6);

    /// <summary>
    /// Only the scan varies between calls; the date is taken from the UTC form of Now.
    /// </summary>
    private static LocationInput Input(IEnumerable<WifiAccessPoint> aps) => new(Now, DateOnly.FromDateTime(Now.UtcDateTime),
        new WifiScan([.. aps], WifiRadioState.Available), new NetworkSnapshot([], "wifi"), new VpnSnapshot([], false),
        new GeolocatorReading(GeolocatorStatus.Unavailable, null), null, false, true, "UTC", 0,
        new NetworkResponse("192.0.2.10", false, false));
}
