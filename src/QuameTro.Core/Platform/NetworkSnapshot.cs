/*
 * Describes the network as a list of adapters plus optional Wi-Fi, gateway and IPv6 route details,
 * and defines a probe that reads such a snapshot on demand and raises events when the link
 * changes. Every snapshot field after DefaultRouteAdapterId defaults to null, so a consumer treats
 * null as not reported rather than as a value. A typical owner subscribes to the events and then
 * calls ReadAsync to get the new state.
 */
namespace QuameTro.Core.Platform;

/// <summary>What the shadow sensor sees of the network. Nothing here is collected
/// by the OS in more detail than it chooses to expose: an interface and its
/// name, never an address.</summary>
public readonly record struct NetworkAdapter(
    string Id,
    string Name,
    string Description,
    AdapterType Type,
    bool IsUp);

/// <param name="ConnectedBssids">For a station in a Wi-Fi network, the set of
/// access points it is registered with: one per band or node it can roam among.
/// A network adapter participates in a wired link and no wireless association, so
/// this is empty for it; absent where the link cannot be queried. It complements
/// <see cref="ConnectedBssid"/> rather than replacing it, which names only one of
/// these access points.</param>
public sealed record NetworkSnapshot(
    IReadOnlyList<NetworkAdapter> Adapters,
    string DefaultRouteAdapterId,
    string? ConnectedSsid = null,
    string? ConnectedBssid = null,
    string? Gateway = null,
    string? Ipv6DefaultRouteAdapterId = null,
    IReadOnlyList<string>? ConnectedBssids = null,
    string? Ipv6Gateway = null,
    bool? WifiConnected = null);

/// <summary>
/// The WifiInterrupted default accessors discard every handler, so subscribers to it are never
/// called unless an implementation overrides both accessors.
/// </summary>
public interface INetworkProbe
{
    /// <summary>
    /// Carries no payload, so a handler has to call ReadAsync to learn what changed.
    /// </summary>
    event Action Changed;

    /// <summary>Raised the instant the network link is lost - before a shadow session
    /// has noticed - so the owner can record a time of last connectivity at the moment
    /// it is still known rather than reconstruct it at the next reconnect. Optional: an
    /// owner tolerates its absence, which records connectivity at latest.</summary>
    event Action WifiInterrupted { add { } remove { } }

    /// <summary>Reads the state now. May block briefly; never throws because a
    /// query failed - an unreadable network is reported as absent, not as
    /// broken.</summary>
    ValueTask<NetworkSnapshot> ReadAsync(CancellationToken cancellationToken);
}
