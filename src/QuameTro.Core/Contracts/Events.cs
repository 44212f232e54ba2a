namespace QuameTro.Core.Contracts;

/// <summary>Webcam presence check result.</summary>
public sealed record PresenceCheckEvent(
    Guid Id, DateTimeOffset Ts,
    PresenceResult Result, int FaceCount, int DurationMs) : AgentEvent(Id, Ts);

/// <summary>One location sample at any tier.</summary>
public sealed record LocationSampleEvent(
    Guid Id, DateTimeOffset Ts,
    LocationTier Tier, LocationVerdict Verdict,
    Guid? PlaceId, string? PlaceName, PlaceKind? PlaceKind,
    double? Lat, double? Lon, double? RadiusM,
    LocationSource Source, Confidence Confidence,
    int ApCount, string? FpHash,
    LocationFlag[] Flags, LocationContext Context,
    Guid? RequestId = null) : AgentEvent(Id, Ts);

/// <summary>Derived: cluster of location_samples collapsed into a place visit.</summary>
public sealed record VisitEvent(
    Guid Id, DateTimeOffset Ts,
    Guid? PlaceId, string? PlaceName, PlaceKind? PlaceKind,
    DateTimeOffset StartedAt, DateTimeOffset? EndedAt,
    double CoveragePct,
    LocationTier DominantTier, Confidence MaxConfidence,
    double? Lat = null, double? Lon = null, double? RadiusM = null,
    string? Label = null) : AgentEvent(Id, Ts);
