/*
 * The Windows privacy permissions the agent needs, location and camera, as the tray and the
 * tracking engine read them. Location keeps a state and revision (LocationAccessMonitor) that
 * Refresh updates; the camera is read fresh each time. A capability change Windows reports raises WindowsChanged on a
 * capability thread. Where the capability API cannot be reached, both read as Unknown.
 */
using QuameTro.Core.Platform;
using Windows.Foundation;
using Windows.Security.Authorization.AppCapabilityAccess;

namespace QuameTro.Agent.Native;

internal sealed class WindowsPermissionMonitor : IPermissionProbe, IDisposable
{
    private readonly AppCapability? _camera = LocationAccessMonitor.Try(() => AppCapability.Create("webcam"));
    private readonly TypedEventHandler<AppCapability, AppCapabilityAccessChangedEventArgs> _cameraChanged;

    public WindowsPermissionMonitor()
    {
        Location = new(() => WindowsChanged?.Invoke());
        _cameraChanged = (_, _) => WindowsChanged?.Invoke();
        if (_camera is { } camera)
            LocationAccessMonitor.Try(() => { camera.AccessChanged += _cameraChanged; return true; });
    }

    public event Action? WindowsChanged;

    public LocationAccessMonitor Location { get; }

    public LocationAccessState LocationState => Location.State;

    public int LocationRevision => Location.Revision;

    public void Refresh() => Location.Refresh();

    /// <summary>The geolocator met an access denial while the capability still said Allowed.</summary>
    public void ReportLocationDenied() => Location.ReportDenied();

    /// <summary>
    /// Asks Windows for location access, which shows its prompt when no decision is recorded, then
    /// reads the answer back. raiseChanged false leaves telling others to a caller that reads the
    /// state itself.
    /// </summary>
    public async Task RequestLocationAsync(CancellationToken token, bool raiseChanged)
    {
        await Windows.Devices.Geolocation.Geolocator.RequestAccessAsync().AsTask(token).ConfigureAwait(false);
        if (Location.Refresh() && raiseChanged) WindowsChanged?.Invoke();
    }

    /// <summary>
    /// Location as last refreshed, so the tray, which refreshes on each change and on its timer,
    /// sees every transition itself. A prompt still pending reads as Unknown.
    /// </summary>
    public PermissionSnapshot Read()
    {
        var camera = _camera is { } capability
            ? LocationAccessMonitor.Try<AppCapabilityAccessStatus?>(() => capability.CheckAccess())
            : null;
        return new(Location.State switch
        {
            LocationAccessState.Allowed => PermissionAccess.Allowed,
            LocationAccessState.DeniedByUser => PermissionAccess.DeniedByUser,
            LocationAccessState.DeniedBySystem => PermissionAccess.DeniedBySystem,
            _ => PermissionAccess.Unknown
        }, camera switch
        {
            AppCapabilityAccessStatus.Allowed => PermissionAccess.Allowed,
            AppCapabilityAccessStatus.DeniedByUser => PermissionAccess.DeniedByUser,
            AppCapabilityAccessStatus.DeniedBySystem => PermissionAccess.DeniedBySystem,
            _ => PermissionAccess.Unknown
        });
    }

    public void Dispose()
    {
        Location.Dispose();
        if (_camera is { } camera)
            LocationAccessMonitor.Try(() => { camera.AccessChanged -= _cameraChanged; return true; });
    }
}
