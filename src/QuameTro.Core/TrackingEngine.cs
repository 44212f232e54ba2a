/*
 * Joins the collectors, the location rules and the outbox sync into one running tracker. Start
 * runs three loops on the clock until DisposeAsync: activity ticks every second fold the
 * foreground app (and the input probe, where there is one) into one-minute buckets; location
 * passes resolve a place on their cadence, on LocateNow and on a server command; the sync uploads
 * the outbox on the cadence OutboxSync returns and hands back the config that governs collection.
 * Each state change is stored together with its TrackingStateEvent, and Status is rebuilt from
 * the fields under one lock. A failing probe raises BackgroundError and its loop goes on.
 */
using QuameTro.Core.Contracts;
using QuameTro.Core.Location;
using QuameTro.Core.Network;
using QuameTro.Core.Platform;
using QuameTro.Core.Storage;
using QuameTro.Core.Sync;

namespace QuameTro.Core;

public sealed class TrackingEngine : IAsyncDisposable
{
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan BucketLength = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan LocationInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan PresenceInterval = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan SyncInterval = TimeSpan.FromSeconds(30);
    /// <summary>With an input probe, a second counts as active until input has been idle this long.</summary>
    private static readonly TimeSpan IdleAfter = TimeSpan.FromMinutes(2);

    private readonly TrackingProbes _probes;
    private readonly TrackingOptions _options;
    private readonly LocalStore _store;
    private readonly OutboxSync _sync;
    private readonly ILocationApi _api;
    private readonly IClock _clock;
    private readonly string _agentVersion;
    private readonly TimeZoneInfo _orgZone;
    private readonly TimeZoneInfo _deviceZone;
    private readonly FingerprintMatcher _matcher;
    private readonly LocationResolver _resolver;
    private readonly LocationHysteresis _hysteresis;
    private readonly VisitTracker _visits = new();
    private readonly VpnTransitions _vpn = new();
    private readonly FingerprintDrift _drift;
    private readonly AutomaticPlaceLearner? _learner;
    private readonly object _gate = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _wakeLocation = new(0);
    private readonly Queue<AgentCommand> _commands = new();
    private readonly TimeSpan _started;
    private Task _loops = Task.CompletedTask;

    private TrackingState _state;
    private AgentConfig _config;
    private Bucket? _bucket;
    private TimeSpan? _lastTick;
    private DateTimeOffset? _lastWall;
    private InputReading? _lastInput;
    private PowerSessionSnapshot? _lastPower;
    private long _countedBefore;
    private DateTimeOffset _countedDay;
    private DateTimeOffset? _lastSync;
    private bool _syncFailed;
    private TrayPlace? _place;
    private bool _needsEnrollment;
    private LocationVerdict? _verdict;
    private PresenceResult? _presence;
    private PermissionKind[] _missing = [];
    private bool _locationOff;
    private ShadowHistory? _shadow;
    private NetworkResponse? _serverNetwork;
    private TimeSpan? _heartbeatAt;
    private TimeSpan? _presenceAt;
    private TimeSpan? _confirmIn;
    private Dictionary<string, (int Seen, long RssiSum, WifiAccessPoint Ap)> _visitAps = new(StringComparer.Ordinal);
    private int _visitScans;
    private TrackingStatus _announced;

    public TrackingEngine(TrackingProbes probes, TrackingOptions options, LocalStore store, OutboxSync sync,
        ILocationApi api, IClock clock, string agentVersion)
    {
        _probes = probes;
        _options = options;
        _store = store;
        _sync = sync;
        _api = api;
        _clock = clock;
        _agentVersion = agentVersion;
        _orgZone = options.OrgTimeZone ?? clock.LocalTimeZone;
        _deviceZone = options.DeviceTimeZone ?? clock.LocalTimeZone;
        _matcher = new FingerprintMatcher(options.Location?.Matcher);
        _resolver = new LocationResolver(api, options.Location);
        _hysteresis = new LocationHysteresis(options.Location);
        _drift = new FingerprintDrift(options.Location?.Drift);
        if (probes.Wifi is { } wifi)
            _learner = new AutomaticPlaceLearner(wifi, clock, new FingerprintBuilder(options.Location?.Matcher), store);
        _started = clock.MonotonicNow;
        _config = options.Config ?? new(1, false, null, null, null, null);
        // A device this account has never used waits for the server; a pause and a required update
        // outlive a restart.
        _state = store.ReadTrackingState() switch
        {
            null => TrackingState.PendingReview,
            TrackingState.Paused => TrackingState.Paused,
            TrackingState.UpdateRequired => TrackingState.UpdateRequired,
            _ => TrackingState.Active,
        };
        _shadow = store.ReadShadowHistory();
        _announced = Status;
    }

    public event Action? StatusChanged;

    /// <summary>Raised from a loop's thread when a collector fails; the loop goes on.</summary>
    public event Action<Exception>? BackgroundError;

    public TrackingStatus Status
    {
        get
        {
            lock (_gate)
            {
                var now = _clock.UtcNow;
                return new TrackingStatus(_state, Collecting, CountedToday(now) + (_bucket?.Counted ?? 0), _lastSync,
                    _place, _presence, _needsEnrollment, _verdict, _syncFailed, _locationOff, _missing);
            }
        }
    }

    private bool Collecting => _state is TrackingState.Active or TrackingState.PendingReview && !_stop.IsCancellationRequested;

    /// <summary>The tombstone the agent queues when it is removed; it leaves tracking paused.</summary>
    public static AgentEvent UninstallEvent(DateTimeOffset at, bool windowsUserIsAdmin) =>
        new TrackingStateEvent(Guid.NewGuid(), at, TrackingState.Paused, TrackingReason.Uninstall, null, windowsUserIsAdmin);

    public void Start()
    {
        if (_options.UnexpectedProcessExit == true)
            _store.Enqueue(new IntegrityEvent(Guid.NewGuid(), _clock.UtcNow, IntegrityKind.UnexpectedExit,
                "The previous run of the agent ended unexpectedly."));
        if (_probes.Network is { } network) network.Changed += NetworkChanged;
        var token = _stop.Token;
        _loops = Task.WhenAll(
            Task.Run(() => RunLoopAsync(ActivityTickAsync, null, token), token),
            Task.Run(() => RunLoopAsync(LocationPassAsync, _wakeLocation, token), token),
            Task.Run(() => RunLoopAsync(SyncPassAsync, null, token), token));
    }

    public void Pause() => ChangeState(TrackingState.Active, TrackingState.Paused, TrackingReason.User);

    public void Resume() => ChangeState(TrackingState.Paused, TrackingState.Active, TrackingReason.User);

    public void LocateNow() => _wakeLocation.Release();

    /// <summary>
    /// Stops collection and records the sign-out, stamped with the time sign-in was lost when it
    /// expired. A second call for the same sign-out adds nothing.
    /// </summary>
    public Task SignOutAsync(DateTimeOffset? authLostAt)
    {
        lock (_gate)
        {
            if (_state == TrackingState.SignedOut) return Task.CompletedTask;
            var at = authLostAt ?? _clock.UtcNow;
            CloseBucket(at);
            EndVisit(at);
            _state = TrackingState.SignedOut;
            _store.SaveTrackingState(_state, [new TrackingStateEvent(Guid.NewGuid(), at, _state,
                authLostAt is null ? TrackingReason.SignedOut : TrackingReason.SignInExpired, Missing)]);
        }
        Announce();
        return Task.CompletedTask;
    }

    /// <summary>Queues the uninstall tombstone and sends everything queued within the token.</summary>
    public async Task UninstallAsync(bool windowsUserIsAdmin, CancellationToken token)
    {
        lock (_gate)
        {
            var now = _clock.UtcNow;
            CloseBucket(now);
            EndVisit(now);
            _state = TrackingState.Paused;
            _store.SaveTrackingState(_state, [UninstallEvent(now, windowsUserIsAdmin)]);
        }
        Announce();
        await _sync.FlushUninstallAsync(token).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        if (_stop.IsCancellationRequested) return;
        _stop.Cancel();
        if (_probes.Network is { } network) network.Changed -= NetworkChanged;
        try { await _loops.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        // What was counted so far is kept, so a restart shows the same time.
        lock (_gate) CloseBucket(_clock.UtcNow);
        _stop.Dispose();
    }

    private void NetworkChanged()
    {
        _serverNetwork = null;
        _wakeLocation.Release();
    }

    /// <summary>
    /// Runs one step after another, each waiting for the time the last one asked for, or until
    /// wake is released.
    /// </summary>
    private async Task RunLoopAsync(Func<CancellationToken, Task<TimeSpan>> step, SemaphoreSlim? wake, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TimeSpan wait;
            try { wait = await step(token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
            catch (Exception error)
            {
                BackgroundError?.Invoke(error);
                wait = Tick;
            }
            Announce();
            try
            {
                if (wake is null) await _clock.DelayAsync(wait, token).ConfigureAwait(false);
                else
                {
                    // The side that loses is cancelled, and the wake wait is let end before the next
                    // step, so it takes no later release; one it took while ending is served by that step.
                    using var race = CancellationTokenSource.CreateLinkedTokenSource(token);
                    var woken = wake.WaitAsync(race.Token);
                    await Task.WhenAny(_clock.DelayAsync(wait, race.Token).AsTask(), woken).ConfigureAwait(false);
                    race.Cancel();
                    await woken.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
                }
            }
            catch (OperationCanceledException) { return; }
        }
    }

    // ----- activity -----

    /// <summary>
    /// One second of activity: the foreground app and, with an input probe, whether the user was
    /// at the keys. Without an input probe a second with a foreground app counts as active, and
    /// no key or mouse counts are kept.
    /// </summary>
    internal Task<TimeSpan> ActivityTickAsync(CancellationToken token)
    {
        var now = _clock.UtcNow;
        var monotonic = _clock.MonotonicNow;
        ReadPermissions();
        var power = _probes.Power?.Read();
        var app = _probes.Foreground.Read(_config.CaptureWindowTitles, _config.CaptureBrowserDomains);
        var input = _probes.Input?.Read();
        lock (_gate)
        {
            var elapsed = _lastTick is { } last ? monotonic - last : TimeSpan.Zero;
            // A wall clock stepped against the monotonic one, or a long stall such as sleep, is a
            // gap: nothing in it is counted.
            var jump = TimeSpan.FromSeconds(_options.ClockJumpSeconds);
            var gap = elapsed > jump || _lastWall is { } wall && (now - wall - elapsed).Duration() > jump;
            _lastTick = monotonic;
            _lastWall = now;
            if (power is { } session) ReportSession(session, now);
            if (_heartbeatAt is not { } due || monotonic >= due)
            {
                _heartbeatAt = monotonic + HeartbeatInterval;
                _store.Enqueue(new HeartbeatEvent(Guid.NewGuid(), now, Collecting, (long)(monotonic - _started).TotalSeconds,
                    _store.QueueDepth(), _agentVersion, _probes.Permissions is null ? null : _missing.Length > 0,
                    _probes.Permissions is null ? null : Missing));
            }
            if (gap || !Collecting || power is { Locked: true } or { Sleeping: true })
            {
                CloseBucket(now);
                _lastInput = input;
                return Task.FromResult(Tick);
            }
            var seconds = elapsed.TotalSeconds;
            var bucket = _bucket ??= new Bucket(now - elapsed);
            var active = input is { } reading ? reading.SecondsSinceLastOsInput < IdleAfter.TotalSeconds : app is not null;
            if (input is { } current && _lastInput is { } previous)
            {
                var keys = (long)(current.HardwareKeys - previous.HardwareKeys);
                var mouse = (long)(current.HardwareMouse - previous.HardwareMouse);
                bucket.Keys += keys;
                bucket.Mouse += mouse;
                // Activity that comes only from injected input is not counted once it has lasted
                // longer than the tolerance.
                bucket.InjectedRun = active && keys + mouse == 0 && current.InjectedEvents > previous.InjectedEvents
                    ? bucket.InjectedRun + seconds : 0;
                if (bucket.InjectedRun > _options.InjectedToleranceSeconds) bucket.Injected += seconds;
            }
            _lastInput = input;
            bucket.Duration += seconds;
            if (active) bucket.Active += seconds;
            if (app is { } foreground)
            {
                if (bucket.LastProcess is { } previousApp && previousApp != foreground.Process) bucket.Switches++;
                bucket.LastProcess = foreground.Process;
                var key = (foreground.Process, foreground.Title, foreground.BrowserDomain);
                bucket.Apps.TryGetValue(key, out var totals);
                bucket.Apps[key] = (totals.Seconds + seconds, totals.Active + (active ? seconds : 0));
            }
            if (now - bucket.Start >= BucketLength) CloseBucket(now);
        }
        return Task.FromResult(Tick);
    }

    private void ReadPermissions()
    {
        if (_probes.Permissions?.Read() is not { } permissions) return;
        lock (_gate)
        {
            // Only a refusal is missing; an access Windows cannot report is not held against it.
            PermissionKind[] missing = [
                .. _config.LocationEnabled && Refused(permissions.Location) ? [PermissionKind.Location] : Array.Empty<PermissionKind>(),
                .. _config.CameraEnabled && Refused(permissions.Camera) ? [PermissionKind.Camera] : Array.Empty<PermissionKind>()];
            if (!missing.SequenceEqual(_missing))
            {
                _missing = missing;
                _heartbeatAt = null;
            }
            _locationOff = permissions.Location == PermissionAccess.DeniedBySystem;
        }
    }

    private static bool Refused(PermissionAccess access) => access is PermissionAccess.DeniedByUser or PermissionAccess.DeniedBySystem;

    private PermissionKind[]? Missing => _missing.Length > 0 ? _missing : null;

    private void ReportSession(PowerSessionSnapshot session, DateTimeOffset now)
    {
        if (_lastPower is { } before)
        {
            if (before.Locked != session.Locked)
                _store.Enqueue(new SessionEvent(Guid.NewGuid(), now, session.Locked ? SessionKind.Lock : SessionKind.Unlock));
            if (before.Sleeping != session.Sleeping)
                _store.Enqueue(new SessionEvent(Guid.NewGuid(), now, session.Sleeping ? SessionKind.Sleep : SessionKind.Wake));
        }
        _lastPower = session;
    }

    /// <summary>Ends the open bucket as an ActivityBucketEvent in the outbox; call under the lock.</summary>
    private void CloseBucket(DateTimeOffset now)
    {
        if (_bucket is not { } bucket) return;
        _bucket = null;
        var duration = (int)Math.Round(bucket.Duration);
        if (duration == 0) return;
        var active = (int)Math.Round(bucket.Active);
        _store.Enqueue(new ActivityBucketEvent(Guid.NewGuid(), now, bucket.Start, duration, active,
            bucket.Keys, bucket.Mouse, (int)Math.Round(bucket.Injected), bucket.Switches,
            [.. bucket.Apps.Select(app => new AppActivity(app.Key.Process, app.Key.Title, app.Key.Domain,
                (int)Math.Round(app.Value.Seconds), (int)Math.Round(app.Value.Active)))],
            duration - active));
        _countedDay = default;
    }

    /// <summary>Seconds counted today in the organisation's time zone, from the stored buckets.</summary>
    private long CountedToday(DateTimeOffset now)
    {
        var local = TimeZoneInfo.ConvertTime(now, _orgZone);
        var day = new DateTimeOffset(local.Date, _orgZone.GetUtcOffset(local.Date));
        if (day != _countedDay)
        {
            _countedDay = day;
            _countedBefore = _store.CountedSeconds(day);
        }
        return _countedBefore;
    }

    private void ChangeState(TrackingState from, TrackingState to, TrackingReason reason)
    {
        lock (_gate)
        {
            if (_state != from) return;
            var now = _clock.UtcNow;
            CloseBucket(now);
            if (to != TrackingState.Active) EndVisit(now);
            _state = to;
            _store.SaveTrackingState(to, [new TrackingStateEvent(Guid.NewGuid(), now, to, reason, Missing)]);
        }
        Announce();
    }

    private void Announce()
    {
        var status = Status;
        // Counted time is announced once a minute; every other change at once.
        if (status with { TodayCountedSeconds = status.TodayCountedSeconds / 60 } ==
            _announced with { TodayCountedSeconds = _announced.TodayCountedSeconds / 60 }) return;
        _announced = status;
        StatusChanged?.Invoke();
    }

    // ----- sync -----

    internal async Task<TimeSpan> SyncPassAsync(CancellationToken token)
    {
        var outcome = await _sync.RunAsync(SyncInterval, token, Received).ConfigureAwait(false);
        lock (_gate)
        {
            _lastSync = outcome.LastSync ?? _lastSync;
            _syncFailed = outcome.Failed;
        }
        return outcome.NextAttemptIn;
    }

    /// <summary>
    /// The config governs collection from now on: the first one links a device that was pending,
    /// and a required version above this agent's stops tracking until the update.
    /// </summary>
    private void Received(AgentConfig? config, AgentCommand[] commands)
    {
        lock (_gate)
        {
            if (config is not null)
            {
                _config = config;
                var outdated = config.Required?.Agent is { } required && Version.TryParse(required, out var floor)
                    && Version.TryParse(_agentVersion, out var own) && own < floor;
                var state = outdated ? TrackingState.UpdateRequired
                    : _state is TrackingState.PendingReview or TrackingState.UpdateRequired ? TrackingState.Active : _state;
                if (state != _state)
                {
                    CloseBucket(_clock.UtcNow);
                    _state = state;
                    _store.SaveTrackingState(state, []);
                }
            }
            foreach (var command in commands) _commands.Enqueue(command);
        }
        if (commands.Length > 0) _wakeLocation.Release();
        Announce();
    }

    // ----- location -----

    internal async Task<TimeSpan> LocationPassAsync(CancellationToken token)
    {
        await CheckPresenceAsync(token).ConfigureAwait(false);
        AgentCommand? command;
        lock (_gate) _commands.TryDequeue(out command);
        var now = _clock.UtcNow;
        if (command is not null && (command.Kind != AgentCommand.LocateNow || command.ExpiresAt < now))
        {
            _store.EnqueueLocate(new CommandResultEvent(command.Id, now, command.Kind,
                command.Kind != AgentCommand.LocateNow ? "unsupported" : "expired", ""));
            return TimeSpan.Zero;
        }
        if (!Collecting || !_config.LocationEnabled)
        {
            if (command is not null)
                _store.EnqueueLocate(new CommandResultEvent(command.Id, now, command.Kind, "failed",
                    Collecting ? "location_disabled" : "tracking_off"));
            return LocationInterval;
        }
        var wifi = _probes.Wifi is { } scanner
            ? await scanner.ScanAsync(WifiScanPurpose.Monitor, token).ConfigureAwait(false)
            : new WifiScan([], WifiRadioState.Unknown);
        var network = _probes.Network is { } probe
            ? await probe.ReadAsync(token).ConfigureAwait(false)
            : new NetworkSnapshot([], "");
        var vpn = VpnClassifier.Classify(network);
        if (_vpn.Observe(vpn, now) is { } integrity) _store.Enqueue(integrity);
        var geolocator = _probes.Geolocator is { } geo
            ? await geo.ReadAsync(command is not null, token).ConfigureAwait(false)
            : new GeolocatorReading(GeolocatorStatus.Unavailable, null);
        var gnss = _probes.Gnss?.Read();
        _serverNetwork ??= await ServerNetworkAsync(token).ConfigureAwait(false);
        var local = TimeZoneInfo.ConvertTime(now, _deviceZone);
        var input = new LocationInput(now, DateOnly.FromDateTime(local.DateTime), wifi, network, vpn, geolocator, gnss,
            _probes.Gnss is not null, _probes.Power?.Read().OnAc ?? true, _deviceZone.Id,
            (int)_deviceZone.GetUtcOffset(now).TotalMinutes, _serverNetwork!);
        var anchors = PlaceDirectory.ReadKnown(_store, _matcher);
        var resolution = await _resolver.ResolveAsync(input, anchors, _store.ReadGeoCache, !_syncFailed, _shadow, token)
            .ConfigureAwait(false);
        if (resolution.CacheWrite is { } entry) _store.SaveGeoCache(entry);
        if (resolution.ShadowHistory is { } shadow) _store.SaveShadowHistory(_shadow = shadow);
        lock (_gate)
        {
            // A held place the library has since renamed, re-kinded or removed is asked again.
            if (_place is { } held && !anchors.Any(anchor => anchor.Id == held.Id && anchor.Name == held.Name && anchor.Kind == held.Kind))
                _hysteresis.Reset();
            var stable = _hysteresis.Decide(resolution, _clock.MonotonicNow, gnss?.SpeedMps > 2, out var sample);
            if (command is not null)
            {
                _store.EnqueueLocate(sample with { RequestId = command.Id });
                _store.EnqueueLocate(new CommandResultEvent(command.Id, now, command.Kind, "ok", ""));
            }
            else _store.Enqueue(sample);
            ObserveVisit(stable, wifi, now);
            _verdict = sample.Verdict;
            _confirmIn = stable?.ConfirmIn;
        }
        await LearnAsync(wifi, resolution, token).ConfigureAwait(false);
        return _confirmIn is { } confirm && confirm < LocationInterval ? confirm : LocationInterval;
    }

    /// <summary>
    /// A webcam presence check each quarter hour while collecting with the camera allowed; a
    /// check that fails is reported as CollectorException.
    /// </summary>
    private async Task CheckPresenceAsync(CancellationToken token)
    {
        var started = _clock.MonotonicNow;
        if (_probes.Presence is not { } camera || !_config.CameraEnabled || !Collecting
            || _presenceAt is { } due && started < due) return;
        _presenceAt = started + PresenceInterval;
        PresenceReading reading;
        try { reading = await camera.CheckAsync(token).ConfigureAwait(false); }
        catch (Exception error) when (!token.IsCancellationRequested)
        {
            BackgroundError?.Invoke(error);
            reading = new PresenceReading(PresenceResult.CollectorException, 0);
        }
        lock (_gate) _presence = reading.Result;
        _store.Enqueue(new PresenceCheckEvent(Guid.NewGuid(), _clock.UtcNow, reading.Result, reading.FaceCount,
            (int)(_clock.MonotonicNow - started).TotalMilliseconds));
    }

    private async Task<NetworkResponse?> ServerNetworkAsync(CancellationToken token)
    {
        try { return await _api.GetNetworkAsync(token).ConfigureAwait(false); }
        catch (Exception error) when (OutboxSync.IsRetryable(error, token)) { return null; }
    }

    /// <summary>
    /// Feeds the held place into the visit tracker; the access points seen while covered are
    /// kept for the drift of that place when its visit closes. Call under the lock.
    /// </summary>
    private void ObserveVisit(StableLocation? stable, WifiScan wifi, DateTimeOffset now)
    {
        if (stable is { ConfirmIn: null, Covered: true })
        {
            _visitScans++;
            foreach (var ap in WifiFingerprint.Normalize(wifi.AccessPoints))
            {
                _visitAps.TryGetValue(ap.Bssid, out var seen);
                _visitAps[ap.Bssid] = (seen.Seen + 1, seen.RssiSum + ap.Rssi, ap);
            }
        }
        var closed = _visits.Observe(stable, now);
        _place = stable is { ConfirmIn: null } held ? new TrayPlace(held.Anchor.Id, held.Anchor.Name, held.Anchor.Kind) : null;
        _needsEnrollment = stable?.Anchor.Drift?.RequiresEnrollment == true;
        if (closed is not null) Closed(closed, now);
    }

    private void EndVisit(DateTimeOffset now)
    {
        if (_visits.Close(now) is { } closed) Closed(closed, now);
        _place = null;
    }

    private void Closed(VisitRecord closed, DateTimeOffset now)
    {
        _store.Enqueue(closed.Event);
        var anchor = _store.ReadAnchors().FirstOrDefault(place => place.Id == closed.Event.PlaceId);
        if (anchor is not null && _visitScans > 0)
        {
            var observations = _visitAps.Values.Select(seen => new VisitAp(seen.Ap, seen.Seen / (double)_visitScans,
                seen.RssiSum / (double)seen.Seen)).ToArray();
            var missingCore = anchor.Fingerprint.Any(ap => ap.PresenceP >= .8 &&
                !observations.Any(seen => seen.AccessPoint.Bssid == ap.Bssid && seen.ObservedFraction >= .5));
            var drifted = _drift.ObserveVisit(anchor, observations, now, missingCore,
                closed.Event.MaxConfidence >= Confidence.Solid, (int)(now.ToUnixTimeSeconds() / 604_800));
            _store.SaveAnchor(drifted);
            // A place still held after its visit ended (pause, sign-out) carries its new drift.
            _hysteresis.RefreshAnchor(drifted);
        }
        _visitAps = new(StringComparer.Ordinal);
        _visitScans = 0;
    }

    private async Task LearnAsync(WifiScan wifi, LocationResolution resolution, CancellationToken token)
    {
        if (_learner is null) return;
        var observed = _learner.Observe(wifi, _clock.MonotonicNow, resolution.Match is not null);
        if (observed.Environment is not { } environment) return;
        var learned = await _learner.LearnAsync(environment, wifi, resolution.Fix, resolution.Label ?? "Place",
            _serverNetwork?.Asn, token).ConfigureAwait(false);
        if (learned.Candidate is { } place) _store.SaveAnchor(place);
    }

    /// <summary>One open minute of activity, in fractional seconds until it closes.</summary>
    private sealed class Bucket(DateTimeOffset start)
    {
        public DateTimeOffset Start { get; } = start;
        public double Duration { get; set; }
        public double Active { get; set; }
        public long Keys { get; set; }
        public long Mouse { get; set; }
        public double Injected { get; set; }
        public double InjectedRun { get; set; }
        public int Switches { get; set; }
        public string? LastProcess { get; set; }
        public Dictionary<(string Process, string? Title, string? Domain), (double Seconds, double Active)> Apps { get; } = [];
        public long Counted => (long)Math.Max(0, Active - Injected);
    }
}
