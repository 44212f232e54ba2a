/*
 * Stands in for ILocationApi so a test can read back what was asked through Requests. The answers
 * never vary from call to call.
 */
using QuameTro.Core.Contracts;
using QuameTro.Core.Sync;

namespace QuameTro.Core.Tests;

/// <summary>Answers every geolocation with one fixed town and keeps the requests.</summary>
internal sealed class FakeLocationApi : ILocationApi
{
    /// <summary>
    /// Grows by one for each GeolocateAsync call, in call order.
    /// </summary>
    public readonly List<GeolocateRequest> Requests = [];

    public Task<GeolocateResponse> GeolocateAsync(GeolocateRequest request, CancellationToken cancellationToken = default)
    {
        Requests.Add(request);
        return Task.FromResult(new GeolocateResponse(52.37, 4.89, 120, "Town"));
    }

    /// <summary>
    /// A constant network answer with a loopback address.
    /// </summary>
    public Task<NetworkResponse> GetNetworkAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new NetworkResponse("127.0.0.1", false, false));
}
