/*
 * Groups an environment string set and a reason with an optional follow-up time, age, Jaccard and
 * new-environment flag.
 */
namespace QuameTro.Core.Location;

internal readonly record struct PlaceLearningObservation(
    HashSet<string> Environment,
    TimeSpan? FollowUpAt,
    string Reason,
    int? BaselineAgeSeconds = null,
    double? Jaccard = null,
    bool NewEnvironment = false);
