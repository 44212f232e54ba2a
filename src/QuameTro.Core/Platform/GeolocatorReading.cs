/*
 * Pairs a location status with an optional fix, and a probe whose fresh-fix overload falls back to
 * the plain read.
 */
using QuameTro.Core.Contracts;

namespace QuameTro.Core.Platform;

public readonly record struct GeoFix(
    double Latitude,
    double Longitude,
    double AccuracyM,
    DateTimeOffset Timestamp);

public readonly record struct GeolocatorReading(
    GeolocatorStatus Status,
    GeoFix? ShadowFix);

public interface IGeolocatorProbe
{
    ValueTask<GeolocatorReading> ReadAsync(CancellationToken cancellationToken);

    /// <summary>
    /// This default ignores forceNewFix, so unless an implementation overrides it, asking for a new
    /// fix returns whatever ReadAsync alone returns.
    /// </summary>
    ValueTask<GeolocatorReading> ReadAsync(bool forceNewFix, CancellationToken cancellationToken)
        => ReadAsync(cancellationToken);
}
