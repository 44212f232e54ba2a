/*
 * Exercises LocalStore and OutboxSync together on a SQLite file in a fresh temporary folder, with
 * FakeServer as the server and TestClock fixing the time. The tests cover splitting the outbox
 * into batches, and backoff after both failures and a mismatched registration. They also cover the
 * locate queue going ahead of other events, place changes with directory replacement, and state
 * kept apart per account across reopening the file. xUnit builds a new instance for each test, so
 * every test gets its own folder, store and sync, and Dispose removes the folder.
 */
using Microsoft.Data.Sqlite;
using QuameTro.Core.Contracts;
using QuameTro.Core.Location;
using QuameTro.Core.Platform;
using QuameTro.Core.Storage;
using QuameTro.Core.Sync;

namespace QuameTro.Core.Tests;

public sealed class LocalStoreSyncTests : IDisposable
{
    /// <summary>
    /// Passed to every run as the normal wait; a run without failure returns it as NextAttemptIn.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);
    private readonly string _directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly TestClock _clock = new(new(2026, 5, 4, 9, 0, 0, TimeSpan.Zero));
    private readonly FakeServer _server = new();
    private readonly LocalStore _store;
    private readonly OutboxSync _sync;

    /// <summary>
    /// The second argument pairs a server address with an account id; a store opened on the same
    /// file with another pair sees separate state, as the last test checks.
    /// </summary>
    public LocalStoreSyncTests()
    {
        // The folder does not exist yet; the store creates it.
        _store = new LocalStore(DatabasePath, "https://ethos.test|" + Guid.Empty.ToString("D"));
        // The device sent at registration carries the store's own device id, which FakeServer
        // echoes back unless EchoId is set.
        var device = new DeviceRegistration(_store.GetOrCreateDeviceId(), "host", "windows", "10.0", DeviceArchitecture.X64, "1.0.0", null, null, null);
        _sync = new OutboxSync(_store, _server, device, _clock, () => .5, new FingerprintMatcher());
    }

    private string DatabasePath => Path.Combine(_directory, "data", "agent.sqlite");

    /// <summary>
    /// A recursive delete removes the database and its folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_directory, true);

    [Fact]
    public async Task QueuedEventsGoUpInBatchesOnceAndARejectionIsKept()
    {
        // 1001 buckets, each contributing 50 counted seconds, as the total checked below shows.
        var buckets = Enumerable.Range(0, 1001).Select(i => new ActivityBucketEvent(Guid.NewGuid(), _clock.UtcNow,
            _clock.UtcNow.AddMinutes(-i), 60, 50, 10, 10, 0, 0, [])).ToArray();
        // Stamped an hour ahead of the clock, so the first run leaves it queued.
        var later = new HeartbeatEvent(Guid.NewGuid(), _clock.UtcNow.AddHours(1), true, 60, 0, "1.0.0");
        _store.Enqueue([.. buckets, later]);
        // Only the fourth bucket is rejected; the rest are acknowledged.
        _server.Reject.Add(buckets[3].Id);

        var outcome = await _sync.RunAsync(Interval);

        Assert.False(outcome.Failed);
        // Batches hold at most 500 events, so 1001 go up as 500, 500 and 1, with each bucket sent
        // exactly once.
        Assert.Equal([500, 500, 1], _server.Batches.Select(batch => batch.Events.Length));
        Assert.Equal(buckets.Select(bucket => bucket.Id), _server.Batches.SelectMany(batch => batch.Events).Select(item => item.Id));
        // The heartbeat stamped an hour ahead waits, and does not shorten the next attempt.
        Assert.Equal(1, _store.QueueDepth());
        Assert.Equal(Interval, outcome.NextAttemptIn);
        // Reads the outbox table directly to see that the rejected row is kept along with the
        // server's reason.
        using (var connection = new SqliteConnection($"Data Source={DatabasePath}"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT rejected FROM outbox WHERE rejected IS NOT NULL";
            Assert.Equal(_server.RejectReason, command.ExecuteScalar());
        }
        // Delivered buckets still count, also for a store opened afresh.
        Assert.Equal(1001 * 50, new LocalStore(DatabasePath, "https://ethos.test|" + Guid.Empty.ToString("D"))
            .CountedSeconds(_clock.UtcNow.AddDays(-1)));

        // After the hour the heartbeat goes up alone in a fourth batch, and registration is not
        // repeated.
        _clock.Advance(TimeSpan.FromHours(1));
        await _sync.RunAsync(Interval);
        Assert.Equal(later.Id, Assert.Single(_server.Batches[3].Events).Id);
        Assert.Equal(4, _server.Batches.Count);
        Assert.Equal(1, _server.Registrations);
    }

    [Fact]
    public async Task FailuresBackOffAndAMismatchedRegistrationIsTriedAgain()
    {
        _store.Enqueue(new HeartbeatEvent(Guid.NewGuid(), _clock.UtcNow, true, 60, 1, "1.0.0"));
        _server.EchoId = Guid.NewGuid();

        // A registration answered with another device id counts as a failure, and the first
        // backoff is 2 seconds.
        Assert.Equal(TimeSpan.FromSeconds(2), (await _sync.RunAsync(Interval)).NextAttemptIn);
        _server.EchoId = null;
        // Before the deadline the run touches neither the server nor the store.
        var waiting = await _sync.RunAsync(Interval);
        Assert.True(waiting.Failed);
        Assert.Equal(1, _server.Registrations);

        _clock.Advance(TimeSpan.FromSeconds(2));
        _server.Fail = new HttpRequestException("down");
        // The upload throws, so the wait doubles to 4 seconds and the event stays queued.
        var failed = await _sync.RunAsync(Interval);
        Assert.Equal((true, TimeSpan.FromSeconds(4)), (failed.Failed, failed.NextAttemptIn));
        // Registration ran again because the previous answer did not match.
        Assert.Equal(2, _server.Registrations);
        Assert.Equal(1, _store.QueueDepth());

        _clock.Advance(TimeSpan.FromSeconds(4));
        // Once the wait has passed, the event goes up and registration is not repeated.
        Assert.False((await _sync.RunAsync(Interval)).Failed);
        Assert.Single(_server.Batches);
        Assert.Equal(0, _store.QueueDepth());
        Assert.Equal(2, _server.Registrations);
    }

    [Fact]
    public async Task LocateResultsGoFirstAtMostFiveHundredAtATime()
    {
        // 501 locate results and one heartbeat. The first run sends 500 locate results, then the
        // heartbeat from the ordinary queue, and the last locate result waits for the second run.
        var located = Enumerable.Range(0, 501).Select(_ => new CommandResultEvent(Guid.NewGuid(), _clock.UtcNow, AgentCommand.LocateNow, "ok", "")).ToArray();
        foreach (var result in located) _store.EnqueueLocate(result);
        var heartbeat = new HeartbeatEvent(Guid.NewGuid(), _clock.UtcNow, true, 60, 502, "1.0.0");
        _store.Enqueue(heartbeat);

        await _sync.RunAsync(Interval);
        await _sync.RunAsync(Interval);

        Assert.Equal(located.Take(500).Select(item => item.Id), _server.Batches[0].Events.Select(item => item.Id));
        Assert.Equal(heartbeat.Id, Assert.Single(_server.Batches[1].Events).Id);
        Assert.Equal(located[500].Id, Assert.Single(_server.Batches[2].Events).Id);
        Assert.Equal(3, _server.Batches.Count);
    }

    [Fact]
    public async Task PlaceChangesGoUpAndTheDirectoryReplacesTheLocalCopy()
    {
        // Five access points shared by both places, so the two fingerprints match.
        AnchorAp[] fingerprint = [.. Enumerable.Range(1, 5).Select(i => new AnchorAp($"02:00:00:00:00:0{i}", "corp", 36, 1, -50, 2, _clock.UtcNow))];
        var office = new PlaceAnchor(Guid.NewGuid(), "Office", PlaceKind.Client, _clock.UtcNow, Confidence.Provisional, fingerprint,
            new GeoFix(52.1, 4.3, 30, _clock.UtcNow), AgentOnly: false);
        // An automatically learned place with no geo fix.
        var learned = new PlaceAnchor(Guid.NewGuid(), "Place", PlaceKind.Place, _clock.UtcNow, Confidence.Provisional, fingerprint, Auto: true);
        _store.SaveAnchor(office);
        _store.SaveAnchor(learned);
        // A rename while the office change is on its way leaves the newer revision pending.
        _server.OnPut = id => { if (id == office.Id && _server.Puts.Count(put => put.Id == id) == 1) _store.SaveAnchor(office with { Name = "HQ" }); };
        // The server lists both places as shared rows that want a fingerprint.
        _server.Directory = [Row(office, shared: true), Row(learned, shared: true, auto: true)];

        Assert.False((await _sync.RunAsync(Interval)).Failed);

        // The office put carries the latitude of its geo fix.
        Assert.Equal(52.1, _server.Puts.Single(put => put.Id == office.Id).Place.Lat);
        Assert.Contains(_server.Puts, put => put.Id == learned.Id && put.Place.Auto == true);
        // The automatic place has the shared office's fingerprint, so it merges and loses its row;
        // a personal place never keeps a sharing flag.
        Assert.Equal("HQ", Assert.Single(_store.ReadAnchors()).Name);
        Assert.Equal([true, false], _store.ReadPlaceDirectory().Select(place => place.FingerprintWanted == true));
        // Although both rows asked for a fingerprint, none is uploaded in the first run.
        Assert.Empty(_server.Fingerprints);

        // The next directory lists only the office, and the local copy is replaced to match it.
        _server.Directory = [Row(office, shared: true)];
        await _sync.RunAsync(Interval);

        // Only the newer office revision goes up again.
        Assert.Equal((3, "HQ"), (_server.Puts.Count, _server.Puts[^1].Place.Name));
        // The office fingerprint now goes up with all five access points.
        var upload = Assert.Single(_server.Fingerprints);
        Assert.Equal((office.Id, 5), (upload.Id, upload.Fingerprint.Aps.Length));
        Assert.Equal(office.Id, Assert.Single(_store.ReadPlaceDirectory()).Id);
    }

    [Fact]
    public void EachAccountKeepsItsOwnStateAcrossReopening()
    {
        // The same database file, opened under a different account id.
        var other = new LocalStore(DatabasePath, "https://ethos.test|" + Guid.NewGuid().ToString("D"));
        var id = _store.GetOrCreateDeviceId();
        // Saving the paused state also queues the heartbeat passed with it.
        _store.SaveTrackingState(TrackingState.Paused, [new HeartbeatEvent(Guid.NewGuid(), _clock.UtcNow, false, 1, 0, "1.0.0")]);
        _store.SaveAnchor(new PlaceAnchor(Guid.NewGuid(), "Client", PlaceKind.Client, _clock.UtcNow, Confidence.Solid, [], AgentOnly: false));
        // Two cache entries: a stamped at the current time and b one Ttl later; only b reads back.
        var stale = new GeoCacheEntry("a", new GeoFix(52, 4, 50, _clock.UtcNow), "Town", []);
        _store.SaveGeoCache(stale);
        _store.SaveGeoCache(stale with { ClusterKey = "b", Fix = stale.Fix with { Timestamp = _clock.UtcNow + GeoCache.Ttl } });
        // A maintenance event file stays on disk and is offered on every import.
        var imported = new IntegrityEvent(Guid.NewGuid(), _clock.UtcNow, IntegrityKind.UpdateApplied, "1.0.0 -> 1.0.1");
        // EnqueueOnce returns true only the first time an event id is queued for an account.
        Assert.True(_store.EnqueueOnce(imported));

        var reopened = new LocalStore(DatabasePath, "https://ethos.test|" + Guid.Empty.ToString("D"));
        Assert.Equal(id, reopened.GetOrCreateDeviceId());
        Assert.Equal(TrackingState.Paused, reopened.ReadTrackingState());
        Assert.False(reopened.EnqueueOnce(imported));
        // Two queued events: the heartbeat and the imported event.
        Assert.Equal(2, reopened.QueueDepth());
        // A false that differs from the constructor default reads back as false.
        Assert.False(Assert.Single(reopened.ReadAnchors()).AgentOnly);
        Assert.Equal("b", Assert.Single(reopened.ReadGeoCache()).ClusterKey);

        // The other account has its own device id, tracking state, queue and places.
        Assert.NotEqual(id, other.GetOrCreateDeviceId());
        Assert.Null(other.ReadTrackingState());
        Assert.Equal(0, other.QueueDepth());
        Assert.True(other.EnqueueOnce(imported));
        Assert.Empty(other.ReadAnchors());
    }

    /// <summary>
    /// Builds a directory row from an anchor, with both access point counts set to the fingerprint
    /// length and FingerprintWanted always true.
    /// </summary>
    private static PlaceResponse Row(PlaceAnchor anchor, bool shared, bool? auto = null) => new(anchor.Id, anchor.Name, anchor.Kind,
        anchor.Fingerprint.Length, anchor.Fingerprint.Length, anchor.Confidence, anchor.CreatedAt, Shared: shared, Auto: auto, FingerprintWanted: true);
}
