/*
 * Tuning values for place drift tracking, plus a candidate AP with its visit count.
 */
namespace QuameTro.Core.Location;

public sealed record DriftOptions(
    double Alpha = .05,
    int RecentVisits = 10,
    int MinimumVisits = 4,
    double ReenrollThreshold = .35,
    int NewApVisitCount = 3);

public sealed record CandidateAp(AnchorAp Ap, int Visits);
