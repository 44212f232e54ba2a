/*
 * Moves queued events from LocalStore to the server in batches of up to 500 and checks that each
 * acknowledgement accounts for every event before the store marks rows. One semaphore serializes
 * RunAsync and FlushUninstallAsync, so the registration flag, failure count and retry deadline
 * they share change under one caller at a time. RunAsync registers once, refreshes config,
 * forwards config and commands through the received callback, uploads the locate outbox, syncs
 * places, then drains up to eight upload batches. Retryable failures set a jittered backoff on the
 * monotonic clock, and calls made before that deadline return at once.
 */
using QuameTro.Core.Contracts;
using QuameTro.Core.Platform;
using QuameTro.Core.Storage;
using QuameTro.Core.Location;

namespace QuameTro.Core.Sync;

/// <summary>The result of one synchronization attempt.</summary>
public sealed record SyncOutcome(AgentConfig? Config, DateTimeOffset? LastSync, TimeSpan NextAttemptIn, bool Failed);

/// <summary>Durable outbox flush with bounded jittered retry; serialises concurrent callers.</summary>
public sealed partial class OutboxSync(
    LocalStore store, ISyncApi api, DeviceRegistration device, IClock clock, Func<double>? jitter = null,
    FingerprintMatcher? matcher = null)
{
    /// <summary>
    /// A single permit shared by both entry points; each releases it in a finally block.
    /// </summary>
    private readonly SemaphoreSlim _serial = new(1, 1);
    private readonly Func<double> _jitter = jitter ?? Random.Shared.NextDouble;
    private readonly ISyncApi _api = api;
    private readonly DeviceRegistration _device = device;
    private readonly IClock _clock = clock;
    private readonly FingerprintMatcher? _matcher = matcher;
    /// <summary>
    /// Set only after an acknowledgement that echoes this device's id and includes a config. It is
    /// never reset, so each instance registers once.
    /// </summary>
    private bool _registered;
    /// <summary>
    /// Consecutive failed runs, capped at 10 and reset to zero by a run with no failures.
    /// </summary>
    private int _failures;
    /// <summary>
    /// Monotonic time before which RunAsync skips all work and only reports the remaining wait.
    /// </summary>
    private TimeSpan? _retryAt;

    /// <summary>Uploads queued events until the upload outbox is empty, for use before uninstall.</summary>
    public async Task FlushUninstallAsync(CancellationToken token)
    {
        await _serial.WaitAsync(token).ConfigureAwait(false);
        try
        {
            while (true)
            {
                token.ThrowIfCancellationRequested();
                // This loop has no batch limit and no backoff, so any exception ends the flush
                // with the failing batch left unacknowledged.
                var snapshot = store.ReadUploadOutbox(500, _clock.UtcNow);
                if (snapshot.Count == 0) return;
                var batch = new EventBatch(_device.DeviceId, _clock.UtcNow, [.. snapshot.Select(row => row.Event)]);
                var response = await _api.UploadAsync(batch, token).ConfigureAwait(false);
                // Validation comes before Acknowledge, so a mismatched response throws and no rows
                // are marked.
                ValidateAcknowledgement(batch, response);
                store.Acknowledge(snapshot, response.Rejected, _clock.UtcNow);
            }
        }
        finally { _serial.Release(); }
    }

    /// <summary>Runs registration, config refresh, command receipt, place sync, and up to eight event batches.</summary>
    public async Task<SyncOutcome> RunAsync(TimeSpan interval, CancellationToken cancellationToken = default,
        Action<AgentConfig, AgentCommand[]>? received = null)
    {
        await _serial.WaitAsync(cancellationToken).ConfigureAwait(false);
        AgentConfig? config = null;
        DateTimeOffset? lastSync = null;
        try
        {
            // Example: with a retry due at monotonic 100s and a check at 90s, the run reports
            // failure with NextAttemptIn of 10s and touches neither the server nor the store.
            if (_retryAt is { } retryAt && _clock.MonotonicNow < retryAt)
                return new(null, null, retryAt - _clock.MonotonicNow, true);
            if (!_registered)
            {
                var registration = await _api.RegisterAsync(_device, cancellationToken).ConfigureAwait(false);
                // A mismatched id or a missing config raises InvalidDataException, which counts as
                // retryable, so the run backs off and registration is tried again next time.
                if (registration.DeviceId != _device.DeviceId || registration.Config is null)
                    throw new InvalidDataException("Invalid device registration acknowledgement.");
                config = registration.Config;
                _registered = true;
            }
            var configFailed = false;
            // Registration already supplies a config, so the separate fetch runs only on later
            // runs.
            if (config is null)
            {
                try
                {
                    config = await _api.GetConfigAsync(_device.DeviceId, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception error) when (IsRetryable(error, cancellationToken))
                {
                    // A retryable config failure does not stop the uploads; it is only remembered
                    // so that the run still ends with backoff.
                    configFailed = true;
                }
            }
            // The config passed to the callback has its commands stripped out, and they are passed
            // separately, with null turned into an empty array.
            if (config is not null) received?.Invoke(config with { Commands = null }, config.Commands ?? []);
            var locateSnapshot = store.ReadLocateOutbox();
            if (locateSnapshot.Count != 0) await UploadAndAcknowledgeAsync(locateSnapshot).ConfigureAwait(false);
            // Places sync only when the API also implements IPlaceApi; a false result marks the
            // run as failed without skipping the event batches.
            var placesFailed = _api is IPlaceApi places && !await SyncPlacesAsync(places, cancellationToken).ConfigureAwait(false);

            // At most eight batches of 500 each, so one run uploads up to 4,000 events; any
            // leftovers shorten NextAttemptIn to one second.
            for (var batchNumber = 0; batchNumber < 8; batchNumber++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var snapshot = store.ReadUploadOutbox(500, _clock.UtcNow);
                if (snapshot.Count == 0) break;
                await UploadAndAcknowledgeAsync(snapshot).ConfigureAwait(false);
            }
            // A partial failure still applies backoff, but the outcome keeps the lastSync time
            // from any uploads that succeeded.
            if (configFailed || placesFailed) return Retry(config, lastSync, interval);
            _failures = 0; _retryAt = null;
            async Task UploadAndAcknowledgeAsync(IReadOnlyList<OutboxRow> rows)
            {
                var batch = new EventBatch(_device.DeviceId, _clock.UtcNow, [.. rows.Select(row => row.Event)]);
                var response = await _api.UploadAsync(batch, cancellationToken).ConfigureAwait(false);
                ValidateAcknowledgement(batch, response);
                lastSync = _clock.UtcNow;
                store.Acknowledge(rows, response.Rejected, lastSync.Value);
                // Commands from an upload response reach the callback with a null config, so the
                // callback must handle that case.
                if (response.Commands is { Length: > 0 } commands) received?.Invoke(null!, commands);
            }
            // Reads one row to see whether anything is still queued: if so, the next attempt is
            // due in one second, otherwise after interval. LastSync falls back to now when no
            // batch was uploaded.
            return new(config, lastSync ?? _clock.UtcNow, store.ReadUploadOutbox(1, _clock.UtcNow).Count > 0 ? TimeSpan.FromSeconds(1) : interval, false);
        }
        catch (Exception error) when (IsRetryable(error, cancellationToken))
        {
            // Non-retryable errors, and any error after cancellation, propagate without changing
            // the backoff state.
            return Retry(config, lastSync, interval);
        }
        finally
        {
            _serial.Release();
        }
    }

    /// <summary>
    /// Never retryable once the caller's token is cancelled; an OperationCanceledException without
    /// that, such as an HttpClient timeout, is retryable.
    /// </summary>
    internal static bool IsRetryable(Exception error, CancellationToken cancellationToken) =>
        !cancellationToken.IsCancellationRequested && error is HttpRequestException or IOException
            or System.Text.Json.JsonException or InvalidDataException or OperationCanceledException;

    private SyncOutcome Retry(AgentConfig? config, DateTimeOffset? lastSync, TimeSpan interval)
    {
        _failures = Math.Min(_failures + 1, 10);
        // Example: the third failure gives a base of 2^3 = 8s times a factor between 0.5 and 1.5,
        // so 4s to 12s. At the cap of ten failures the base is min(600, 1024) = 600s, and the
        // delay never exceeds interval.
        var delay = TimeSpan.FromSeconds(Math.Min(Math.Min(600, Math.Pow(2, _failures)) * (0.5 + Math.Clamp(_jitter(), 0, 1)), interval.TotalSeconds));
        _retryAt = _clock.MonotonicNow + delay;
        return new(config, lastSync, delay, true);
    }

    private static void ValidateAcknowledgement(EventBatch batch, BatchResponse response)
    {
        // The counts must add up to the batch size, computed in long so that large counts cannot
        // overflow, and every rejected id must come from the batch; removing ids from the set also
        // catches one id rejected twice.
        var ids = batch.Events.Select(item => item.Id).ToHashSet();
        if (response.Rejected is null || response.Accepted < 0 || response.Duplicates < 0
            || (long)response.Accepted + response.Duplicates + response.Rejected.Length != batch.Events.Length
            || response.Rejected.Any(rejected => rejected is null || !ids.Remove(rejected.Id)))
            throw new InvalidDataException("The event batch acknowledgement does not account for every submitted event.");
    }
}
