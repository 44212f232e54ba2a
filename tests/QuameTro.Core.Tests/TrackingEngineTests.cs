/*
 * Runs TrackingEngine end to end. It uses a real LocalStore in a temporary folder, an OutboxSync
 * talking to FakeServer, and a probe set and clock driven by hand. Tests call SyncPassAsync,
 * ActivityTickAsync and LocationPassAsync directly, advancing the TestClock between calls. They
 * then read what was queued in the store's upload outbox or what the server received. The first
 * sync pass links the device and moves the engine out of PendingReview. Several checks build a
 * second engine over the same store to show which state survives a restart. Two tests start the
 * engine's own loops instead, one of them with a held clock so each delay waits for the test to
 * advance it.
 */
using QuameTro.Core.Contracts;
using QuameTro.Core.Location;
using QuameTro.Core.Platform;
using QuameTro.Core.Storage;
using QuameTro.Core.Sync;

namespace QuameTro.Core.Tests;

public sealed class TrackingEngineTests : IDisposable
{
    /// <summary>
    /// A fresh folder for each test instance, deleted with its contents in Dispose.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Not held, so any delay the engine awaits on it advances time instead of waiting.
    /// </summary>
    private readonly TestClock _clock = new(new(2026, 5, 4, 9, 0, 0, TimeSpan.Zero));
    private readonly FakeServer _server = new();
    private readonly FakeForeground _foreground = new();
    private readonly FakeWifi _wifi = new();
    private readonly LocalStore _store;
    private readonly OutboxSync _sync;

    public TrackingEngineTests()
    {
        // The database lives under the test folder, so each test starts with an empty store.
        _store = new LocalStore(Path.Combine(_directory, "agent.sqlite"), "https://ethos.test|" + Guid.Empty.ToString("D"));
        // The sync shares the test clock and the store's device id, and () => .5 is passed as a
        // fixed value.
        _sync = new OutboxSync(_store, _server, new DeviceRegistration(_store.GetOrCreateDeviceId(), "", "", "",
            DeviceArchitecture.Unknown, "1.0.0", null, null, null), _clock, () => .5, new FingerprintMatcher());
    }

    public void Dispose() => Directory.Delete(_directory, true);

    /// <summary>
    /// Each call builds a new engine over the same store, sync and fakes, which is how tests
    /// simulate a restart. By default only the Wi-Fi and foreground probes are present.
    /// </summary>
    private TrackingEngine Engine(TrackingProbes? probes = null, IClock? clock = null, AgentConfig? config = null) =>
        new(probes ?? new TrackingProbes(_wifi, _foreground, null, null, null, null, null, null),
            new TrackingOptions(TimeZoneInfo.Utc, TimeZoneInfo.Utc, Config: config), _store, _sync, new FakeLocationApi(),
            clock ?? _clock, "1.0.0");

    /// <summary>An engine whose first sync has linked the device, after one tick that starts the clock.</summary>
    private async Task<TrackingEngine> LinkedAsync()
    {
        var engine = Engine();
        // The sync pass links the device before any tick runs.
        await engine.SyncPassAsync(default);
        // This first tick counts nothing; counted time begins with the next one.
        await engine.ActivityTickAsync(default);
        return engine;
    }

    private async Task TicksAsync(TrackingEngine engine, int seconds)
    {
        // One tick per simulated second, each after its clock step.
        for (var second = 0; second < seconds; second++)
        {
            _clock.Advance(TimeSpan.FromSeconds(1));
            await engine.ActivityTickAsync(default);
        }
    }

    /// <summary>A linked engine that sees the Wi-Fi of a stored place, Desk.</summary>
    private async Task<(TrackingEngine Engine, PlaceAnchor Desk)> AtDeskAsync()
    {
        // Fifteen identical scans of access points 1 to 10, the fewest the builder accepts, enrol
        // Desk as a client place.
        var desk = new FingerprintBuilder().Build("Desk", PlaceKind.Client,
            Enumerable.Repeat(FakeWifi.Scan(1, 10), 15).ToArray(), _clock.UtcNow);
        _store.SaveAnchor(desk);
        var engine = await LinkedAsync();
        // Later location passes keep seeing the same ten access points.
        _wifi.Next = FakeWifi.Scan(1, 10);
        return (engine, desk);
    }

    private static async Task UntilAsync(Func<bool> condition)
    {
        // Polls the real wall clock for up to ten seconds because the engine's loops run on other
        // threads. The final assert reports the failure if the condition never held.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition() && DateTime.UtcNow < deadline) await Task.Delay(20);
        Assert.True(condition());
    }

    /// <summary>
    /// Reads up to 500 queued events of any age without removing them.
    /// </summary>
    private AgentEvent[] Queued => [.. _store.ReadUploadOutbox(500, DateTimeOffset.MaxValue).Select(row => row.Event)];

    [Fact]
    public async Task AForegroundAppBecomesACountedBucketOnceTheDeviceIsLinked()
    {
        var engine = Engine();
        // Before its first sync the engine is not yet tracking.
        Assert.Equal(TrackingState.PendingReview, engine.Status.State);
        await engine.SyncPassAsync(default);
        Assert.Equal(TrackingState.Active, engine.Status.State);

        await engine.ActivityTickAsync(default);
        // After 90 counted seconds only the first minute has closed as a bucket; the other 30
        // seconds are still open.
        await TicksAsync(engine, 90);

        var bucket = Assert.Single(Queued.OfType<ActivityBucketEvent>());
        Assert.Equal(60, bucket.DurationS);
        Assert.Equal(60, bucket.CountedSeconds);
        // The app entry names code with 60 of 60 seconds and no title.
        Assert.Equal(new AppActivity("code", null, null, 60, 60), Assert.Single(bucket.Apps));
        // Titles stay off while the config does not allow them.
        Assert.False(_foreground.Titles);
        // Today's total includes the open part: 60 + 30 = 90.
        Assert.Equal(90, engine.Status.TodayCountedSeconds);
        // A restart shows what the closed buckets counted.
        Assert.Equal(60, Engine().Status.TodayCountedSeconds);
    }

    [Fact]
    public async Task PauseSignOutAndARequiredUpdateStopCountingEachWithItsState()
    {
        var engine = await LinkedAsync();
        await TicksAsync(engine, 10);
        engine.Pause();
        await TicksAsync(engine, 10);
        // Ten seconds counted, then ten paused seconds that add nothing.
        Assert.Equal(10, engine.Status.TodayCountedSeconds);
        // A pause outlives a restart.
        Assert.Equal(TrackingState.Paused, Engine().Status.State);

        engine.Resume();
        await TicksAsync(engine, 5);
        // Five more seconds after Resume give 10 + 5 = 15.
        Assert.Equal(15, engine.Status.TodayCountedSeconds);
        // Pause and Resume each queue one state event with the User reason.
        Assert.Equal([(TrackingState.Paused, TrackingReason.User), (TrackingState.Active, TrackingReason.User)],
            Queued.OfType<TrackingStateEvent>().Select(state => (state.State, state.Reason)));

        // The server asks for a newer agent: tracking stops until the update.
        _server.Config = _server.Config with { Required = new RequiredVersions("1.2.0") };
        _clock.Advance(TimeSpan.FromMinutes(5));
        await engine.SyncPassAsync(default);
        Assert.Equal(TrackingState.UpdateRequired, engine.Status.State);
        // In UpdateRequired the engine stops collecting.
        Assert.False(engine.Status.Collecting);
        // It outlives a restart too, so an agent that starts offline does not collect.
        Assert.Equal(TrackingState.UpdateRequired, Engine().Status.State);

        // Expiry signs out once, stamped with the time sign-in was lost, however often it is reported.
        var lost = _clock.UtcNow.AddSeconds(-30);
        await engine.SignOutAsync(lost);
        await engine.SignOutAsync(lost);
        await TicksAsync(engine, 5);
        var signedOut = Assert.Single(Queued.OfType<TrackingStateEvent>(), state => state.State == TrackingState.SignedOut);
        Assert.Equal((lost, TrackingReason.SignInExpired), (signedOut.Ts, signedOut.Reason));
        // The count stayed at 15 through the update requirement and the sign-out.
        Assert.Equal(15, engine.Status.TodayCountedSeconds);
    }

    [Fact]
    public async Task AMatchingScanIsHeldAfterConfirmationAndItsVisitClosesWhenThePlaceIsLeft()
    {
        var (engine, desk) = await AtDeskAsync();

        // The first sighting is only a candidate, and the engine asks to look again when it can confirm.
        Assert.Equal(TimeSpan.FromSeconds(120), await engine.LocationPassAsync(default));
        Assert.Null(engine.Status.CurrentPlace);
        Assert.Equal(LocationVerdict.Elsewhere, engine.Status.LocationVerdict);
        _clock.Advance(TimeSpan.FromSeconds(120));
        // The second matching pass, 120 s later, confirms Desk.
        await engine.LocationPassAsync(default);
        Assert.Equal(new TrayPlace(desk.Id, "Desk", PlaceKind.Client), engine.Status.CurrentPlace);
        var atPlace = Queued.OfType<LocationSampleEvent>().Last();
        Assert.Equal((LocationVerdict.AtPlace, LocationTier.T1, desk.Id), (atPlace.Verdict, atPlace.Tier, atPlace.PlaceId));

        // One reading elsewhere is not yet leaving; the second one is.
        _wifi.Next = FakeWifi.Scan(40, 10);
        // Access points 40 to 49 share none with Desk.
        _clock.Advance(TimeSpan.FromMinutes(5));
        await engine.LocationPassAsync(default);
        Assert.NotNull(engine.Status.CurrentPlace);
        _clock.Advance(TimeSpan.FromMinutes(5));
        await engine.LocationPassAsync(default);
        Assert.Null(engine.Status.CurrentPlace);
        var visit = Assert.Single(Queued.OfType<VisitEvent>());
        // The visit ends at the time of the second reading elsewhere, not the first.
        Assert.Equal((desk.Id, _clock.UtcNow), (visit.PlaceId, visit.EndedAt));
        Assert.Equal(Confidence.Solid, visit.MaxConfidence);
        // The visit's readings refresh the stored fingerprint.
        Assert.NotNull(Assert.Single(_store.ReadAnchors()).Drift);
    }

    [Fact]
    public async Task AHeldPlaceTheLibraryRenamesIsConfirmedAgain()
    {
        var (engine, desk) = await AtDeskAsync();
        await engine.LocationPassAsync(default);
        _clock.Advance(TimeSpan.FromSeconds(120));
        await engine.LocationPassAsync(default);
        Assert.Equal("Desk", engine.Status.CurrentPlace?.Name);

        // The directory now lists the same place id under a new name.
        _server.Directory = [new PlaceResponse(desk.Id, "Front desk", PlaceKind.Client, 10, 10, Confidence.Solid, desk.CreatedAt)];
        _clock.Advance(TimeSpan.FromMinutes(5));
        await engine.SyncPassAsync(default);
        await engine.LocationPassAsync(default);

        // The rename drops the held place and closes its visit.
        Assert.Null(engine.Status.CurrentPlace);
        Assert.Equal(desk.Id, Assert.Single(Queued.OfType<VisitEvent>()).PlaceId);
    }

    [Fact]
    public async Task LocateNowWakesTheLocationLoopAfterAFullInterval()
    {
        // A held clock makes each loop delay wait for Advance, so the test decides when the
        // location loop runs again.
        var clock = new TestClock(_clock.UtcNow, held: true);
        var engine = Engine(clock: clock);
        engine.Start();
        // One scan has run and the loop is now waiting out a five-minute interval.
        await UntilAsync(() => _wifi.Scans == 1 && clock.Waits(TimeSpan.FromMinutes(5)));
        clock.Advance(TimeSpan.FromMinutes(5));
        await UntilAsync(() => _wifi.Scans == 2);

        // The clock is not advanced again, so the third scan comes from LocateNow alone.
        engine.LocateNow();

        await UntilAsync(() => _wifi.Scans == 3);
        await engine.DisposeAsync();
    }

    [Fact]
    public async Task AStartingConfigWithoutLocationQueuesNoSampleBeforeTheServersConfig()
    {
        // Location is off in the config the engine starts with, before any sync has fetched the
        // server's config.
        var engine = Engine(config: new AgentConfig(1, false, null, null, null, null, LocationEnabled: false));

        await engine.LocationPassAsync(default);

        // Not even a Wi-Fi scan is made.
        Assert.Equal(0, _wifi.Scans);
        Assert.Empty(Queued.OfType<LocationSampleEvent>());
    }

    [Fact]
    public async Task ALocateCommandIsAnsweredAheadOfTheOutbox()
    {
        // Issued now and expiring in five minutes.
        var locate = new AgentCommand(Guid.NewGuid(), AgentCommand.LocateNow, _clock.UtcNow, _clock.UtcNow.AddMinutes(5));
        // Already expired a minute ago.
        var stale = new AgentCommand(Guid.NewGuid(), AgentCommand.LocateNow, _clock.UtcNow.AddHours(-1), _clock.UtcNow.AddMinutes(-1));
        _server.Config = _server.Config with { Commands = [locate, stale] };
        var engine = await LinkedAsync();
        // Three access points that belong to no enrolled place.
        _wifi.Next = FakeWifi.Scan(1, 3);

        await engine.LocationPassAsync(default);
        await engine.LocationPassAsync(default);
        await engine.SyncPassAsync(default);

        // The answers are taken from the batch that carries the command results, which also
        // carries the located sample.
        var answers = _server.Batches.Last(batch => batch.Events.OfType<CommandResultEvent>().Any()).Events;
        // The fresh command's sample carries its id as RequestId.
        Assert.Equal(locate.Id, answers.OfType<LocationSampleEvent>().Single().RequestId);
        // Results follow the order in which the commands arrived.
        Assert.Equal(["ok", "expired"], answers.OfType<CommandResultEvent>().Select(result => result.Status));
        Assert.Equal([locate.Id, stale.Id], answers.OfType<CommandResultEvent>().Select(result => result.Id));
    }

    [Fact]
    public async Task UninstallFlushesTheTombstone()
    {
        var engine = await LinkedAsync();
        await TicksAsync(engine, 5);

        await engine.UninstallAsync(true, CancellationToken.None);

        var sent = _server.Batches.SelectMany(batch => batch.Events).ToArray();
        // Activity counted before the uninstall is sent, not dropped.
        Assert.Contains(sent, item => item is ActivityBucketEvent);
        var tombstone = Assert.Single(sent.OfType<TrackingStateEvent>());
        // The tombstone is a Paused state with the Uninstall reason.
        Assert.Equal((TrackingState.Paused, TrackingReason.Uninstall, true), (tombstone.State, tombstone.Reason, tombstone.WindowsUserIsAdmin));
        // Nothing is left queued afterwards.
        Assert.Equal(0, _store.QueueDepth());
    }

    [Fact]
    public async Task AThrowingProbeIsReportedAndTheLoopGoesOn()
    {
        // The first foreground read throws; later reads succeed.
        _foreground.ThrowOnce = true;
        // No Wi-Fi scanner and a SystemClock, so the activity loop runs in real time.
        var engine = Engine(new TrackingProbes(null, _foreground, null, null, null, null, null, null), new SystemClock());
        var failed = new TaskCompletionSource<Exception>();
        engine.BackgroundError += error => failed.TrySetResult(error);

        engine.Start();
        // The IOException reaches BackgroundError instead of stopping the engine.
        Assert.IsType<IOException>(await failed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // Two more reads after the failure show that the loop carried on.
        await UntilAsync(() => _foreground.Reads >= 3);
        await engine.DisposeAsync();

        Assert.True(_foreground.Reads >= 3);
    }

    private sealed class FakeForeground : IForegroundAppProbe
    {
        public bool ThrowOnce;
        public bool? Titles;
        public int Reads;

        /// <summary>
        /// Counts each call and records the titles flag, returning the title Editor only when
        /// titles are captured.
        /// </summary>
        public ForegroundApp? Read(bool captureWindowTitles, bool captureBrowserDomains)
        {
            Reads++;
            Titles = captureWindowTitles;
            if (ThrowOnce)
            {
                ThrowOnce = false;
                throw new IOException("The foreground window could not be read.");
            }
            return new ForegroundApp("code", captureWindowTitles ? "Editor" : null);
        }
    }

    private sealed class FakeWifi : IWifiScanner
    {
        /// <summary>
        /// Returned by every scan until a test replaces it; it starts empty.
        /// </summary>
        public WifiScan Next = new([], WifiRadioState.Available);
        public int Scans;

        /// <summary>Access points first to first + count - 1, strongest first.</summary>
        public static WifiScan Scan(int first, int count) => new([.. Enumerable.Range(first, count)
            .Select(index => new WifiAccessPoint($"02:00:00:00:00:{index:x2}", $"net{index}", -45 - index, 6))], WifiRadioState.Available);

        public ValueTask<WifiScan> ScanAsync(CancellationToken cancellationToken)
        {
            // Interlocked because the engine's loop can scan on another thread while the test
            // reads Scans.
            Interlocked.Increment(ref Scans);
            return ValueTask.FromResult(Next);
        }
    }
}
