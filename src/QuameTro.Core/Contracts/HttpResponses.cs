using System.Text.Json;

namespace QuameTro.Core.Contracts;

/// <summary>Response shape for a geolocation lookup.</summary>
public sealed record GeolocateResponse(
    double Lat,
    double Lon,
    double AccuracyM,
    string? Label = null);

/// <summary>
/// Response shape for a network lookup.
/// Without attributes, names follow the context policy, so IsDatacenter becomes is_datacenter
/// and AsnOrg becomes asn_org. The optional trailing parameters default to null and are then
/// omitted.
/// </summary>
public sealed record NetworkResponse(
    string Ip,
    bool IsDatacenter,
    bool IsKnownVpn,
    int? Asn = null,
    string? AsnOrg = null,
    string? Country = null);

/// <summary>Request shape for the developer login.</summary>
public sealed record DevLoginRequest(string Email, string? Name = null);

/// <summary>Response shape for the developer login.</summary>
public sealed record DevLoginResponse(string AccessToken, string TokenType, int ExpiresIn);

/// <summary>Authentication settings.</summary>
public sealed record AuthConfig(
    AuthMode Mode,
    Guid? TenantId,
    Guid? ClientId,
    string? Authority,
    string? ApiScope);

/// <summary>The profile of the authenticated user.</summary>
public sealed record UserProfile(
    Guid Id,
    string Email,
    string? Name,
    bool IsAdmin);

/// <summary>Response shape for health checks.</summary>
public sealed record HealthResponse(
    string Status,
    string Version);

/// <summary>
/// Error envelope. Keeps the full JSON error document in case the caller wants it.
/// </summary>
public sealed record ApiError(JsonElement Detail);
