/*
 * The server calls OutboxSync, LocationResolver and the place sync make, each as a narrow
 * interface that AgentApiClient implements, and the error that carries a refused status.
 */
using System.Net;
using QuameTro.Core.Contracts;

namespace QuameTro.Core.Sync;

public interface ISyncApi
{
    Task<RegistrationResponse> RegisterAsync(DeviceRegistration device, CancellationToken cancellationToken = default);

    Task<AgentConfig> GetConfigAsync(Guid deviceId, CancellationToken cancellationToken = default);

    Task<BatchResponse> UploadAsync(EventBatch batch, CancellationToken cancellationToken = default);
}

public interface ILocationApi
{
    Task<GeolocateResponse> GeolocateAsync(GeolocateRequest request, CancellationToken cancellationToken = default);

    Task<NetworkResponse> GetNetworkAsync(CancellationToken cancellationToken = default);
}

public interface IPlaceApi
{
    Task<PlaceResponse> PutPlaceAsync(Guid placeId, PlaceMetadata place, CancellationToken cancellationToken = default);

    Task<PlaceResponse[]> GetPlacesAsync(CancellationToken cancellationToken = default);

    Task PutPlaceFingerprintAsync(Guid placeId, PlaceFingerprintUpload fingerprint, CancellationToken cancellationToken = default);
}

/// <summary>
/// A non-success answer from the server. It is an HttpRequestException carrying the status, so
/// retries treat it as a transport failure and sign-in messages can tell a refusal by its status.
/// </summary>
public sealed class AgentApiException(HttpStatusCode status, string route)
    : HttpRequestException($"The server answered {(int)status} for {route}.", null, status);
