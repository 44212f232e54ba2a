/*
 * Reads the device position only while the permission monitor reports location as allowed, and
 * keeps the last fix in memory. A permission revision change drops that fix, and a retry time
 * throttles platform requests. Each read returns a status together with a cached fix that is no
 * older than MaxFixAge, or null.
 */
using QuameTro.Agent.Native;
using QuameTro.Core.Platform;

namespace QuameTro.Agent.Collectors;

internal sealed class WindowsGeolocator : IGeolocatorProbe
{
    /// <summary>
    /// Used both as the maximum age the platform may return and as the cache freshness limit in
    /// FreshFix.
    /// </summary>
    private static readonly TimeSpan MaxFixAge = TimeSpan.FromMinutes(10);

    private readonly WindowsPermissionMonitor _permissions;
    private DateTimeOffset _retryAt;
    private GeoFix? _lastFix;
    private int _locationRevision;
    public WindowsGeolocator(WindowsPermissionMonitor permissions)
    {
        _permissions = permissions;
        // Starts at -1 so that the first read resets the cache and the retry time.
        _locationRevision = -1;
    }
    public ValueTask<GeolocatorReading> ReadAsync(
        CancellationToken token) =>
        ReadAsync(false, token);

    public async ValueTask<GeolocatorReading> ReadAsync(
        bool forceNewFix,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        PermissionAccess access = _permissions.Read().Location;
        if (access != PermissionAccess.Allowed)
        {
            return new(access == PermissionAccess.DeniedByUser ?
                    Core.Contracts.GeolocatorStatus.Denied :
                    Core.Contracts.GeolocatorStatus.Unavailable, null);
        }

        // When the revision moves, the old fix and throttle belong to an earlier permission state,
        // so both are cleared.
        int revision = _permissions.LocationRevision;
        if (_locationRevision != revision)
        {
            _locationRevision = revision;
            _lastFix = null;
            _retryAt = DateTimeOffset.MinValue;
        }
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Within the throttle window only the cached fix is returned. Example: a fix stamped 11:55
        // and fetched at 12:00 sets _retryAt to 12:10, but at 12:06 it is 11 minutes old, so null
        // is returned.
        if (!forceNewFix && now < _retryAt) return new(Core.Contracts.GeolocatorStatus.Ok, FreshFix(now));

        using CancellationTokenSource request = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The 17-second cancel backs up the platform's own 15-second timeout, and WaitAsync
        // returns even if the operation ignores cancellation.
        request.CancelAfter(TimeSpan.FromSeconds(17));
        // This is set before awaiting, so a failed or timed-out attempt still backs off for one
        // minute.
        _retryAt = now.AddMinutes(1);
        try
        {
            Windows.Devices.Geolocation.Geoposition position =
                await new Windows.Devices.Geolocation.Geolocator
                { DesiredAccuracyInMeters = 1000 }
                    .GetGeopositionAsync(forceNewFix ?
                        TimeSpan.Zero : MaxFixAge, TimeSpan.FromSeconds(15))
                    .AsTask(request.Token).WaitAsync(request.Token)
                    .ConfigureAwait(false);
            // A caller cancellation during the await escapes here, because both catch filters
            // exclude it.
            token.ThrowIfCancellationRequested();
            Windows.Devices.Geolocation.Geocoordinate coordinate = position.Coordinate;
            Windows.Devices.Geolocation.BasicGeoposition point = coordinate.Point.Position;
            _lastFix = new(point.Latitude, point.Longitude,
                coordinate.Accuracy, coordinate.Timestamp);
            _retryAt = now.AddMinutes(10);
        }
        catch (Exception ex) when (!token.IsCancellationRequested &&
                                   ex.HResult == unchecked((int)0x80070005))
        {
            // Reached when the failure carries this HResult. The monitor is told, so later reads
            // see the denial.
            _lastFix = null;
            _permissions.ReportLocationDenied();
            return new(Core.Contracts.GeolocatorStatus.Denied, null);
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            // A non-forced failure falls through and returns whatever cached fix is still fresh. A
            // forced one returns Ok with no fix rather than an old one.
            DiagnosticLog.Write("geolocator-fix", ex);
            if (forceNewFix) return new(Core.Contracts.GeolocatorStatus.Ok, null);
        }
        return new(Core.Contracts.GeolocatorStatus.Ok, FreshFix(DateTimeOffset.UtcNow));
    }
    /// <summary>
    /// Rejects fixes stamped in the future and fixes older than MaxFixAge.
    /// </summary>
    private GeoFix? FreshFix(DateTimeOffset now) =>
        _lastFix is { } fix && fix.Timestamp <= now &&
        now - fix.Timestamp <= MaxFixAge ? fix : null;
}
