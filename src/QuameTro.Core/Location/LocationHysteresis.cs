/*
 * Keeps one believed-place decision in private fields and rewrites location samples to match it.
 * RefreshAnchor swaps in a newer instance of the held anchor only when the ids agree. Reset drops
 * the held place but keeps its id as the previous one. Two helpers copy a sample with its place
 * fields either cleared or taken from an anchor.
 */
using QuameTro.Core.Contracts;
using QuameTro.Core.Platform;

namespace QuameTro.Core.Location;

/// <summary>
/// One stable place, with the anchor that produced it and what the service
/// needs to act on it - start a stay, say how sure it is, or watch the fix
/// itself.
/// </summary>
public sealed record StableLocation(
    LocationSampleEvent Sample,
    PlaceAnchor Anchor,
    GeoFix? Fix,
    string Label,
    bool Covered,
    TimeSpan? ConfirmIn);

/// <summary>
/// Decides whether an anchor match is believed.
///
/// Leaving a place asks again; re-entry from 'elsewhere' starts over; a clip,
/// a shadow and an override never build it; lost signal waits for its own
/// budget; and nothing is confirmed while the device is moving.
///
/// Not thread-safe: drive an instance from one thread. The location service
/// presents its reading stream unicast to a single subscriber.
/// </summary>
public sealed class LocationHysteresis
{
    private PlaceAnchor? _current;
    /// <summary>
    /// Holds the id of the last place that was held. Reset fills it from the current anchor, or
    /// keeps the older value when nothing was held.
    /// </summary>
    private Guid? _previousPlace;
    private Guid? _candidate;
    /// <summary>
    /// Counts confirmations for the candidate id only, so it is meaningful only while the candidate
    /// is set.
    /// </summary>
    private int _confirmations;
    private int _elsewhere;
    private TimeSpan? _missingSince;
    private bool _inTransit;
    /// <summary>
    /// When the candidate was first seen; confirmation needs ConfirmationSeconds since then.
    /// </summary>
    private TimeSpan _candidateSince;
    private readonly LocationOptions _options;
    /// <summary>How long a held place survives readings that see no Wi-Fi at all.</summary>
    private static readonly TimeSpan LostSignalBudget = TimeSpan.FromMinutes(10);

    public LocationHysteresis(LocationOptions? options = null) => _options = options ?? new LocationOptions();

    /// <summary>
    /// Folds one resolved reading, taken at monotonic time now, into the decision. The result is
    /// the held place (ConfirmIn null; Covered when this reading itself saw it), a candidate still
    /// waiting for confirmation (ConfirmIn is the time left), or null with nothing held. sample is
    /// the reading rewritten to match: an unbelieved match loses its place, and a place held
    /// through lost signal is reported without coordinates.
    /// </summary>
    public StableLocation? Decide(LocationResolution resolution, TimeSpan now, bool moving,
        out LocationSampleEvent sample)
    {
        sample = resolution.Sample;
        _inTransit = moving;
        var anchor = resolution.Match?.Anchor;
        // An override suspicion never builds a place, and neither does a reading with no match.
        if (anchor is not null && !sample.Flags.Contains(LocationFlag.LocationOverrideSuspect))
        {
            _missingSince = null;
            _elsewhere = 0;
            if (_current?.Id == anchor.Id)
            {
                _current = anchor;
                ResetCandidate();
                return Stable(sample, anchor, resolution, true, null);
            }
            if (_candidate != anchor.Id)
            {
                _candidate = anchor.Id;
                _confirmations = 0;
                _candidateSince = now;
            }
            // Readings taken while moving are not counted, so a place passed through never holds.
            if (!_inTransit) _confirmations++;
            var wait = TimeSpan.FromSeconds(_options.ConfirmationSeconds) - (now - _candidateSince);
            if (_confirmations >= 2 && wait <= TimeSpan.Zero)
            {
                _previousPlace = _current?.Id ?? _previousPlace;
                _current = anchor;
                ResetCandidate();
                return Stable(sample, anchor, resolution, true, null);
            }
            // A match to another place counts against the one held, as leaving it does; until the
            // held place is let go, it is what the reading reports.
            if (_current is { } previous && ++_elsewhere < 2)
            {
                sample = HoldPlace(sample, previous);
                return Stable(sample, previous, resolution, false, null);
            }
            if (_current is not null) Release();
            sample = ClearPlace(sample, LocationVerdict.Elsewhere);
            return Stable(sample, anchor, resolution, false, wait > TimeSpan.Zero ? wait : TimeSpan.FromSeconds(_options.ConfirmationSeconds));
        }
        // Re-entry from elsewhere starts over.
        ResetCandidate();
        if (_current is not { } held) return null;
        if (sample.Verdict is LocationVerdict.Unknown or LocationVerdict.NoWifi && !sample.Flags.Contains(LocationFlag.LocationOverrideSuspect))
        {
            // No Wi-Fi at all: the place is kept until the lost-signal budget runs out.
            _missingSince ??= now;
            if (now - _missingSince.Value <= LostSignalBudget)
            {
                sample = HoldPlace(sample, held);
                return Stable(sample, held, resolution, false, null);
            }
        }
        else if (++_elsewhere < 2)
        {
            // One reading elsewhere is not yet leaving; the next one is.
            sample = HoldPlace(sample, held);
            return Stable(sample, held, resolution, false, null);
        }
        Release();
        return null;
    }

    private static StableLocation Stable(LocationSampleEvent sample, PlaceAnchor anchor, LocationResolution resolution,
        bool covered, TimeSpan? confirmIn) =>
        new(sample, anchor, resolution.Fix ?? anchor.Coordinates, resolution.Label ?? anchor.Label ?? anchor.Name, covered, confirmIn);

    /// <summary>Leaving a place asks again: the next match of it is a fresh candidate.</summary>
    private void Release()
    {
        _previousPlace = _current?.Id ?? _previousPlace;
        _current = null;
        _missingSince = null;
        _elsewhere = 0;
    }

    /// <summary>
    /// Hands the decision an anchor carrying memory it forgot. The matcher
    /// filters and orders a copy of the library per reading and writes nothing
    /// back, so its anchors are blank: a pending changeover names its outgoing
    /// anchor by id, dwell weight sits on the library's own instance, and the
    /// discount for a wrongly-linked group resets to the default on every
    /// reading. Held place and candidate ids still resolve to
    /// this decision's anchor by id, as they did before the filter; the recheck
    /// against the user's edits reads fresh rows by id and the writeback
    /// releases by id.
    /// </summary>
    internal void RefreshAnchor(PlaceAnchor anchor)
    {
        // An anchor for a different place is ignored, and with nothing held there is nothing to
        // refresh, so this never starts holding a place.
        if (_current?.Id == anchor.Id) _current = anchor;
    }

    /// <summary>
    /// For a library edit: what was held counts as the way elsewhere again, so
    /// the next reading is a fresh candidate.
    /// </summary>
    public void Reset()
    {
        // This must run before the current anchor is cleared on the next line, or the held id
        // would be lost. For example, holding place A and then resetting twice leaves the previous
        // place as A both times.
        _previousPlace = _current?.Id ?? _previousPlace;
        _current = null;
        _missingSince = null;
        _inTransit = false;
        _elsewhere = 0;
        // The candidate and its count are cleared together, so a count never outlives the id it
        // counted.
        ResetCandidate();
    }

    private void ResetCandidate()
    {
        _candidate = null;
        _confirmations = 0;
    }

    /// <summary>
    /// Both helpers null the coordinates and set tier and source to None and confidence to Low.
    /// This one also strips the place identity and takes the verdict from the caller, while
    /// HoldPlace always reports AtPlace.
    /// </summary>
    private static LocationSampleEvent ClearPlace(
        LocationSampleEvent sample, LocationVerdict verdict) => sample with
    {
        Verdict = verdict,
        PlaceId = null,
        PlaceName = null,
        PlaceKind = null,
        Tier = LocationTier.None,
        Lat = null,
        Lon = null,
        RadiusM = null,
        Source = LocationSource.None,
        Confidence = Confidence.Low
    };

    private static LocationSampleEvent HoldPlace(
        LocationSampleEvent sample, PlaceAnchor anchor) => sample with
    {
        PlaceId = anchor.Id,
        PlaceName = anchor.Name,
        PlaceKind = anchor.Kind,
        Verdict = LocationVerdict.AtPlace,
        Tier = LocationTier.None,
        Lat = null,
        Lon = null,
        RadiusM = null,
        Source = LocationSource.None,
        Confidence = Confidence.Low
    };
}
