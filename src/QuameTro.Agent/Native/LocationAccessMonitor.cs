/*
 * This app's location access as Windows' capability manager reports it, read again on every
 * Refresh. Each change of the state moves a revision, so a reader that caches a fix can tell it
 * belongs to an earlier permission. A denial the geolocator met stands over the capability's
 * answer until Windows reports something new. The WinRT calls throw where the API is missing (or,
 * under Wine, unregistered); Try turns that into a default, which reads as Unknown.
 */
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Security.Authorization.AppCapabilityAccess;

namespace QuameTro.Agent.Native;

/// <summary>PromptRequired: Windows has recorded no decision for this app yet.</summary>
internal enum LocationAccessState { Unknown, Allowed, PromptRequired, DeniedByUser, DeniedBySystem }

internal sealed class LocationAccessMonitor : IDisposable
{
    private readonly Lock _gate = new();
    private readonly AppCapability? _capability = Try(() => AppCapability.Create("location"));
    private readonly TypedEventHandler<AppCapability, AppCapabilityAccessChangedEventArgs> _changed;
    private AppCapabilityAccessStatus? _status;
    private bool _denied;

    /// <param name="changed">Raised on a capability thread when Windows reports a change.</param>
    public LocationAccessMonitor(Action changed)
    {
        _changed = (_, _) => changed();
        if (_capability is { } capability) Try(() => { capability.AccessChanged += _changed; return true; });
    }

    public LocationAccessState State { get; private set; }

    public int Revision { get; private set; }

    /// <summary>
    /// True while Windows still has to ask the user: a request then shows its prompt rather than
    /// meeting a decision already made.
    /// </summary>
    public bool IsPromptRequired() => State == LocationAccessState.PromptRequired;

    /// <summary>Returns whether the state changed.</summary>
    public bool Refresh()
    {
        var status = _capability is { } capability ? Try<AppCapabilityAccessStatus?>(() => capability.CheckAccess()) : null;
        lock (_gate)
        {
            if (status != _status) _denied = false;
            _status = status;
            return Set(_denied ? LocationAccessState.DeniedByUser : status switch
            {
                AppCapabilityAccessStatus.Allowed => LocationAccessState.Allowed,
                AppCapabilityAccessStatus.UserPromptRequired => LocationAccessState.PromptRequired,
                AppCapabilityAccessStatus.DeniedByUser => LocationAccessState.DeniedByUser,
                AppCapabilityAccessStatus.DeniedBySystem => LocationAccessState.DeniedBySystem,
                _ => LocationAccessState.Unknown
            });
        }
    }

    public void ReportDenied()
    {
        lock (_gate)
        {
            _denied = true;
            Set(LocationAccessState.DeniedByUser);
        }
    }

    /// <summary>For example, a COMException from an unregistered class gives null or zero.</summary>
    public static T Try<T>(Func<T> call)
    {
        try
        {
            return call();
        }
        catch (Exception e) when (e is COMException or TypeLoadException)
        {
            return default!;
        }
    }

    public void Dispose()
    {
        if (_capability is { } capability) Try(() => { capability.AccessChanged -= _changed; return true; });
    }

    private bool Set(LocationAccessState state)
    {
        if (state == State) return false;
        State = state;
        Revision++;
        return true;
    }
}
