using System.Text.Json.Serialization;

namespace QuameTro.Core.Contracts;

/// <summary>
/// Typed projection of one place summary object. The coordinates, radius,
/// auto flag, fingerprint hash and label are optional and may be null.
/// </summary>
public sealed record PlaceMetadata(
    string Name,
    PlaceKind Kind,
    int ApCount,
    int CoreApCount,
    Confidence Confidence,
    DateTimeOffset EnrolledAt,
    double? Lat = null,
    double? Lon = null,
    double? RadiusM = null,
    bool? Auto = null,
    string? FpHash = null,
    string? Label = null);
