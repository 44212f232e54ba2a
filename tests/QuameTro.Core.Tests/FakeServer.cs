/*
 * Plays both the sync and the place API for tests. Registration and upload results depend on the
 * public fields a test sets beforehand. Every batch, place put and fingerprint is recorded for
 * assertions afterwards. Each method has finished its work by the time it returns its task.
 */
using QuameTro.Core.Contracts;
using QuameTro.Core.Sync;

namespace QuameTro.Core.Tests;

/// <summary>Acknowledges every batch, rejecting the ids it is told to, and keeps what it is sent.</summary>
internal sealed class FakeServer : ISyncApi, IPlaceApi
{
    public readonly string RejectReason = "invalid_event";
    public readonly HashSet<Guid> Reject = [];
    public readonly List<EventBatch> Batches = [];
    public readonly List<(Guid Id, PlaceMetadata Place)> Puts = [];
    public readonly List<(Guid Id, PlaceFingerprintUpload Fingerprint)> Fingerprints = [];
    public PlaceResponse[] Directory = [];
    public Action<Guid>? OnPut;
    /// <summary>
    /// When set, registration answers with this id instead of the device id that was sent.
    /// </summary>
    public Guid? EchoId;
    /// <summary>
    /// Thrown by the next upload only and then cleared, so the upload after it succeeds.
    /// </summary>
    public Exception? Fail;
    public int Registrations;
    public AgentConfig Config = new(1, false, null, null, null, null);

    public Task<RegistrationResponse> RegisterAsync(DeviceRegistration device, CancellationToken cancellationToken = default)
    {
        Registrations++;
        // Counts every call, so tests can see whether registration was repeated.
        return Task.FromResult(new RegistrationResponse(EchoId ?? device.DeviceId, Config));
    }

    public Task<AgentConfig> GetConfigAsync(Guid deviceId, CancellationToken cancellationToken = default) =>
        Task.FromResult(Config);

    public Task<BatchResponse> UploadAsync(EventBatch batch, CancellationToken cancellationToken = default)
    {
        if (Fail is { } error) { Fail = null; throw error; }
        Batches.Add(batch);
        RejectedEvent[] rejected = [.. batch.Events.Where(item => Reject.Contains(item.Id)).Select(item => new RejectedEvent(item.Id, RejectReason))];
        // The accepted count is the batch size less the rejected ids; the second count is always
        // 0.
        return Task.FromResult(new BatchResponse(batch.Events.Length - rejected.Length, 0, rejected));
    }

    public Task<PlaceResponse> PutPlaceAsync(Guid placeId, PlaceMetadata place, CancellationToken cancellationToken = default)
    {
        Puts.Add((placeId, place));
        // Called after the put is recorded, so a hook that counts Puts already sees the current
        // one.
        OnPut?.Invoke(placeId);
        return Task.FromResult(new PlaceResponse(placeId, place.Name, place.Kind, place.ApCount, place.CoreApCount, place.Confidence, place.EnrolledAt));
    }

    public Task<PlaceResponse[]> GetPlacesAsync(CancellationToken cancellationToken = default) => Task.FromResult(Directory);

    public Task PutPlaceFingerprintAsync(Guid placeId, PlaceFingerprintUpload fingerprint, CancellationToken cancellationToken = default)
    {
        Fingerprints.Add((placeId, fingerprint));
        return Task.CompletedTask;
    }
}
