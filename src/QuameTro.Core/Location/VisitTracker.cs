/*
 * Holds at most one open visit and turns it into a VisitRecord when it closes. The open visit
 * accumulates covered time, per-tier counts, confidence, fix and label. Close clears the visit,
 * adds the trailing covered time and builds the record.
 */
using QuameTro.Core.Contracts;
using QuameTro.Core.Platform;

namespace QuameTro.Core.Location;

public sealed class VisitTracker
{
    private ActiveVisit? _visit;

    // A merge replaces the anchor of the open visit, so the closing record carries the current place.
    internal void RefreshAnchor(PlaceAnchor anchor)
    {
        if (_visit?.Anchor is { } visited && visited.Id == anchor.Id)
        {
            _visit.Anchor = anchor;
        }
    }

    /// <summary>
    /// Opens a visit for a held place or extends the open one, and returns the visit that ended
    /// when the place changed or was let go. A candidate still waiting for confirmation is not a
    /// visit.
    /// </summary>
    public VisitRecord? Observe(StableLocation? location, DateTimeOffset timestamp)
    {
        if (location is not { ConfirmIn: null }) return Close(timestamp);
        var closed = _visit is { } open && !SameLocation(open, location) ? Close(timestamp) : null;
        var visit = _visit ??= new ActiveVisit(location.Anchor, timestamp);
        // Time between two covered readings counts as covered.
        if (visit.LastCovered && timestamp > visit.LastSeen) visit.Covered += timestamp - visit.LastSeen;
        if (timestamp > visit.LastSeen) visit.LastSeen = timestamp;
        visit.LastCovered = location.Covered;
        visit.TierCounts[(int)location.Sample.Tier]++;
        if (location.Covered && location.Sample.Confidence > visit.Confidence) visit.Confidence = location.Sample.Confidence;
        visit.Fix ??= location.Fix;
        visit.Label ??= location.Label;
        return closed;
    }

    public VisitRecord? Close(DateTimeOffset timestamp)
    {
        if (_visit is not { } visit)
        {
            return null;
        }
        _visit = null;
        // The end never comes before the last sighting, so an earlier close timestamp cannot
        // subtract coverage.
        var end = timestamp >= visit.LastSeen ? timestamp : visit.LastSeen;
        if (visit.LastCovered)
        {
            visit.Covered += end - visit.LastSeen;
        }
        return AsRecord(visit, end, timestamp);
    }

    private static bool SameLocation(ActiveVisit visit, StableLocation location)
    {
        if (visit.Anchor is not null || location.Anchor is not null)
        {
            // When only one side has an anchor the ids differ, so the result is false.
            return visit.Anchor?.Id == location.Anchor?.Id;
        }
        if (visit.Fix is { } origin && location.Fix is { } here)
        {
            // Two fixes match within the larger of 100 m and the worse accuracy. For example,
            // accuracies of 30 m and 150 m allow 150 m.
            return LocationMath.DistanceM(origin, here) <= Math.Max(100, Math.Max(origin.AccuracyM, here.AccuracyM));
        }
        return false;
    }

    private static VisitRecord AsRecord(ActiveVisit visit, DateTimeOffset? endedAt, DateTimeOffset timestamp)
    {
        var elapsed = (endedAt ?? visit.LastSeen) - visit.StartedAt;
        // Coverage is covered time as a percentage of elapsed time, clamped to 0 to 100, so 45
        // covered minutes out of 60 give 75. With no elapsed time it is 100 if the last sighting
        // was covered, and 0 otherwise.
        var coverage = elapsed > TimeSpan.Zero
            ? Math.Clamp(100 * visit.Covered.TotalSeconds / elapsed.TotalSeconds, 0, 100)
            : visit.LastCovered ? 100 : 0;
        var tier = LocationTier.None;
        // Only the first five tier indexes are scanned. A tie keeps the lower tier, and when no
        // count exceeds None's count the tier stays None.
        for (var index = 0; index < 5; index++)
        {
            if (visit.TierCounts[index] > visit.TierCounts[(int)tier])
            {
                tier = (LocationTier)index;
            }
        }
        return new VisitRecord(new VisitEvent(
            visit.Id, timestamp, visit.Anchor?.Id, visit.Anchor?.Name, visit.Anchor?.Kind, visit.StartedAt, endedAt,
            coverage, tier, visit.Confidence, visit.Fix?.Latitude, visit.Fix?.Longitude, visit.Fix?.AccuracyM,
            visit.Label), visit.LastSeen);
    }

    private sealed class ActiveVisit
    {
        public ActiveVisit(PlaceAnchor? anchor, DateTimeOffset startedAt)
        {
            Id = Guid.NewGuid();
            Anchor = anchor;
            StartedAt = startedAt;
            LastSeen = startedAt;
            // There is one counter per LocationTier value, indexed by the enum's integer value.
            TierCounts = new int[Enum.GetValues<LocationTier>().Length];
        }

        public Guid Id { get; }

        public PlaceAnchor? Anchor { get; set; }

        public DateTimeOffset StartedAt { get; }

        public DateTimeOffset LastSeen { get; set; }

        public bool LastCovered { get; set; }

        public TimeSpan Covered { get; set; }

        public int[] TierCounts { get; }

        public Confidence Confidence { get; set; }

        public GeoFix? Fix { get; set; }

        public string? Label { get; set; }
    }
}

public sealed record VisitRecord(VisitEvent Event, DateTimeOffset LastSeen);
