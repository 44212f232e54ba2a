/*
 * Wraps one HttpClient in typed calls to the agent, auth and health routes, and every call funnels
 * through ReadAsync or SendAsync. Request bodies are passed as factories built by Body, so a fresh
 * JSON content object can be created for each send attempt. Responses are deserialized with
 * per-type metadata from the shared AgentJsonContext. SendAsync attaches a bearer token to
 * authorized calls, retries once with a refreshed token after a 401, and turns any other
 * non-success status into an AgentApiException. ReadAsync adds deserialization on top of that and
 * rejects a null payload.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization.Metadata;
using QuameTro.Core.Contracts;
using QuameTro.Core.Platform;

namespace QuameTro.Core.Sync;

/// <summary>Typed HTTP boundary for registration, config polling, places, and event uploads.</summary>
public sealed class AgentApiClient(HttpClient http, ITokenProvider tokens) : ILocationApi, ISyncApi, IPlaceApi
{
    /// <summary>
    /// Shared serializer context whose per-type metadata is handed to every Body and ReadAsync
    /// call.
    /// </summary>
    private static readonly AgentJsonContext Wire = AgentJsonContext.Default;
    /// <summary>
    /// Prefix for the interpolated routes; all routes are relative, so the HttpClient must carry a
    /// BaseAddress or sending fails.
    /// </summary>
    private const string Agent = "/api/v1/agent";
    private readonly HttpClient _http = http;
    private readonly ITokenProvider _tokens = tokens;

    /// <inheritdoc cref="ITokenProvider.AccountId"/>
    public string? AccountId => _tokens.AccountId;

    /// <summary>Registers a device.</summary>
    public Task<RegistrationResponse> RegisterAsync(DeviceRegistration device, CancellationToken cancellationToken = default) =>
        ReadAsync(HttpMethod.Post, "/api/v1/agent/devices/register", Body(device, Wire.DeviceRegistration), Wire.RegistrationResponse, true, cancellationToken);

    /// <summary>Fetches this account's configuration snapshot.</summary>
    public Task<AgentConfig> GetConfigAsync(CancellationToken cancellationToken = default) =>
        ReadAsync(HttpMethod.Get, "/api/v1/agent/config", null, Wire.AgentConfig, true, cancellationToken);

    /// <summary>Fetches this device's configuration snapshot.</summary>
    public Task<AgentConfig> GetConfigAsync(Guid deviceId, CancellationToken cancellationToken = default) =>
        ReadAsync(HttpMethod.Get, $"{Agent}/config?device_id={deviceId:D}", null, Wire.AgentConfig, true, cancellationToken);

    /// <summary>Uploads one batch of 1 to 500 events.</summary>
    public Task<BatchResponse> UploadAsync(EventBatch batch, CancellationToken cancellationToken = default)
    {
        var count = batch.Events.Length;
        // An out-of-range size fails before any token is fetched or request sent, and an empty
        // Events array is refused here as well.
        if (count < 1 || count > 500) throw new ArgumentOutOfRangeException(nameof(batch));
        return ReadAsync(HttpMethod.Post, "/api/v1/agent/events/batch", Body(batch, Wire.EventBatch), Wire.BatchResponse, true, cancellationToken);
    }

    /// <summary>Creates or updates a place's metadata.</summary>
    public Task<PlaceResponse> PutPlaceAsync(Guid placeId, PlaceMetadata place, CancellationToken cancellationToken = default) =>
        ReadAsync(HttpMethod.Put, $"{Agent}/places/{placeId:D}", Body(place, Wire.PlaceMetadata), Wire.PlaceResponse, true, cancellationToken);

    /// <summary>Lists the places known to the server.</summary>
    public Task<PlaceResponse[]> GetPlacesAsync(CancellationToken cancellationToken = default) =>
        ReadAsync(HttpMethod.Get, "/api/v1/agent/places", null, Wire.PlaceResponseArray, true, cancellationToken);

    /// <summary>Deletes a place.</summary>
    public async Task DeletePlaceAsync(Guid placeId, CancellationToken cancellationToken = default)
    {
        // The response is only disposed: SendAsync has already thrown on any non-success status,
        // so reaching this point means the delete succeeded.
        using var response = await SendAsync(HttpMethod.Delete, $"{Agent}/places/{placeId:D}", null, true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Uploads a place's fingerprint.</summary>
    public async Task PutPlaceFingerprintAsync(Guid placeId, PlaceFingerprintUpload fingerprint, CancellationToken cancellationToken = default)
    {
        // As with deletion, success is signalled only by the absence of an exception, and the
        // response body is never read.
        using var response = await SendAsync(HttpMethod.Put, $"{Agent}/places/{placeId:D}/fingerprint",
            Body(fingerprint, Wire.PlaceFingerprintUpload), true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Resolves a location from observed access points.</summary>
    public Task<GeolocateResponse> GeolocateAsync(GeolocateRequest request, CancellationToken cancellationToken = default)
    {
        var count = request.Aps.Length;
        // Fewer than two or more than sixteen access points are refused locally, so no request is
        // sent.
        if (count < 2 || count > 16) throw new ArgumentOutOfRangeException(nameof(request));
        return ReadAsync(HttpMethod.Post, "/api/v1/agent/geolocate", Body(request, Wire.GeolocateRequest), Wire.GeolocateResponse, true, cancellationToken);
    }
    /// <summary>Fetches the public-network summary.</summary>
    public Task<NetworkResponse> GetNetworkAsync(CancellationToken cancellationToken = default) =>
        ReadAsync(HttpMethod.Get, "/api/v1/agent/network", null, Wire.NetworkResponse, true, cancellationToken);

    /// <summary>Reads public authentication configuration.</summary>
    public Task<AuthConfig> GetAuthConfigAsync(CancellationToken cancellationToken = default) =>
        ReadAsync(HttpMethod.Get, "/api/v1/auth/config", null, Wire.AuthConfig, false, cancellationToken);

    /// <summary>Performs a development login.</summary>
    public Task<DevLoginResponse> DevLoginAsync(DevLoginRequest request, CancellationToken cancellationToken = default) =>
        ReadAsync(HttpMethod.Post, "/api/v1/auth/dev-login", Body(request, Wire.DevLoginRequest), Wire.DevLoginResponse, false, cancellationToken);

    /// <summary>Reads the signed-in user's profile.</summary>
    public Task<UserProfile> GetMeAsync(CancellationToken cancellationToken = default) =>
        ReadAsync(HttpMethod.Get, "/api/v1/me", null, Wire.UserProfile, true, cancellationToken);

    /// <summary>Checks server health.</summary>
    public Task<HealthResponse> GetHealthAsync(CancellationToken cancellationToken = default) =>
        ReadAsync(HttpMethod.Get, "/api/v1/health", null, Wire.HealthResponse, false, cancellationToken);

    /// <summary>
    /// Returns a factory rather than content, because each HttpRequestMessage is disposed together
    /// with its content after its attempt; SendAsync calls the factory once per attempt so that a
    /// retry after a 401 gets new content.
    /// </summary>
    private static Func<HttpContent> Body<T>(T body, JsonTypeInfo<T> info) => () => JsonContent.Create(body, info);

    private async Task<T> ReadAsync<T>(HttpMethod method, string route, Func<HttpContent>? body, JsonTypeInfo<T> info,
        bool authorized, CancellationToken cancellationToken)
    {
        // The response is disposed once its body is read; a body that deserializes to JSON null
        // becomes an InvalidDataException naming the route, so callers never receive null.
        using var response = await SendAsync(method, route, body, authorized, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync(info, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException($"Empty API response for {route}.");
    }

    /// <summary>
    /// Returns the successful response undisposed, and the caller then owns it.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string route, Func<HttpContent>? body,
        bool authorized, CancellationToken cancellationToken)
    {
        // The token is fetched once before the loop; on the second attempt bearer holds the value
        // returned by RefreshAfterUnauthorizedAsync instead.
        var bearer = authorized ? await _tokens.GetAccessTokenAsync(false, cancellationToken).ConfigureAwait(false) : null;
        // At most two attempts: the first uses the current token, and the second happens only
        // after a 401 on the first.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            using var request = new HttpRequestMessage(method, route);
            if (authorized)
            {
                // A blank token, whether initial or refreshed, fails as Unauthorized without
                // anything being sent.
                if (string.IsNullOrWhiteSpace(bearer)) throw new AgentApiException(HttpStatusCode.Unauthorized, route);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            }
            request.Content = body?.Invoke();
            var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.IsSuccessStatusCode) return response;
            var status = response.StatusCode;
            response.Dispose();
            // Every failure ends here except a 401 on the first authorized attempt, which falls
            // through to a refresh. Example: a 500 on attempt 0 throws at once, while 401,
            // refresh, 401 reports the refreshed token as rejected and then throws.
            if (!authorized || status != HttpStatusCode.Unauthorized || attempt != 0)
            {
                // An authorized 401 reaches this point only on the second attempt; the report is
                // skipped when cancellation has already been requested.
                if (authorized && status == HttpStatusCode.Unauthorized && !cancellationToken.IsCancellationRequested)
                    await _tokens.AuthenticationRejectedAsync(bearer, cancellationToken).ConfigureAwait(false);
                throw new AgentApiException(status, route);
            }
            // Passes the token that was just refused; the loop then checks the returned token for
            // blankness before it is used.
            bearer = await _tokens.RefreshAfterUnauthorizedAsync(bearer, cancellationToken).ConfigureAwait(false);
        }
        // Unreachable, because the second iteration always returns or throws, but the method still
        // needs a statement after the loop.
        throw new InvalidOperationException("The authenticated request retry loop terminated unexpectedly.");
    }
}
