/*
 * Filters each GNSS reading against the last accepted one and returns either a usable fix or a
 * frozen flag, never both. Only accepted readings become the reference for the next call, so a
 * rejected jump leaves the earlier fix as the baseline for the next reading. Readings must arrive
 * in timestamp order, because an earlier timestamp is rejected.
 */
using QuameTro.Core.Platform;

namespace QuameTro.Core.Location;

// Screens GNSS readings before they are trusted: stale or coarse fixes are dropped, and a jump
// that is implausibly fast, is reported while the receiver claims to stand still, or follows a
// run of identical HDOP values marks the receiver as frozen.
public sealed class GnssPlausibility
{
    /// <summary>
    /// This is the number of consecutive equal HDOP values needed before a jump counts as frozen,
    /// and the counter never rises above it.
    /// </summary>
    private readonly int _frozenReadings;
    private GnssReading? _previous;
    private int _staticDopCount;

    public GnssPlausibility(int frozenReadings = 5) => _frozenReadings = frozenReadings;

    public (GeoFix? Fix, bool Frozen) Check(GnssReading? reading, DateTimeOffset now)
    {
        if (reading is not { } gnss || gnss.Fix.AccuracyM > 50 ||
            !LocationResolver.IsCurrent(gnss.Fix, now, TimeSpan.FromMinutes(2)))
        {
            // Missing, coarser than 50 m or older than two minutes: neither accepted nor counted.
            return (null, false);
        }

        var frozen = false;
        if (_previous is not { } before)
        {
            _staticDopCount = 1;
        }
        else
        {
            var dtMinutes = (gnss.Fix.Timestamp - before.Fix.Timestamp).TotalMinutes;
            if (dtMinutes < 0)
            {
                return (null, false);
            }
            var distance = LocationMath.DistanceM(before.Fix, gnss.Fix);
            // With identical timestamps, any move of a metre or more is impossible and flags
            // frozen. A smaller move returns the fix without replacing the reference.
            if (dtMinutes == 0)
            {
                return distance >= 1 ? (null, true) : (gnss.Fix, false);
            }

            // The jump floor is the sum of both accuracies but at least 15 m. For example, 4 m and
            // 6 m give 15 m, while 20 m and 30 m give 50 m.
            var floor = Math.Max(15, gnss.Fix.AccuracyM + before.Fix.AccuracyM);
            var jumpExceeded = distance > floor;
            var stationaryJump = jumpExceeded && gnss.SpeedMps == 0 && before.SpeedMps == 0;
            var staticHdop = gnss.Hdop is > 0 && gnss.Hdop == before.Hdop;
            // A changed, zero or missing HDOP restarts the run at 1, so at the default of 5 the
            // same HDOP must appear in five accepted readings in a row.
            _staticDopCount = staticHdop ? Math.Min(_staticDopCount + 1, _frozenReadings) : 1;

            // A jump beyond the accuracy floor counts as frozen when it is faster than any
            // plausible travel, when both readings report no motion, or when the HDOP value has
            // repeated unchanged for the configured number of readings.
            var supersonic = distance / dtMinutes > 120_000;
            // 120 000 m per minute equals 2000 m/s.
            frozen = supersonic || stationaryJump || (jumpExceeded && _staticDopCount >= _frozenReadings);
        }

        if (!frozen)
        {
            _previous = gnss;
        }
        return frozen ? (null, true) : (gnss.Fix, false);
    }
}
