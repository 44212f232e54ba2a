/*
 * Holds the tunable thresholds and weights for place matching, and the per-access-point record
 * stored in an anchor's fingerprint.
 */
namespace QuameTro.Core.Location;

public sealed record MatcherOptions(
    double MinimumScore = 55,
    double MinimumMargin = 2.5,
    double GateWeight = 100,
    double LikelihoodWeight = .25,
    double PenaltyWeight = 1,
    double UnseenWeight = 2.5,
    double GateFraction = .6,
    double LikelihoodFloor = -3,
    int StrongUnseenRssi = -65,
    double OverwhelmingScore = 75,
    double OverwhelmingMargin = 8,
    int MinimumThinCoreAps = 4);

/// <summary>
/// PresenceP and MuRssi are smoothed on each visit by the drift tracker.
/// </summary>
public sealed record AnchorAp(
    string Bssid,
    string? Ssid,
    int? Channel,
    double PresenceP,
    double MuRssi,
    double SigmaRssi,
    DateTimeOffset LastSeen);
