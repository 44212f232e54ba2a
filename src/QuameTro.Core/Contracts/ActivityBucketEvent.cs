using System.Text.Json.Serialization;

namespace QuameTro.Core.Contracts;

public sealed record ActivityBucketEvent(
    Guid Id,
    DateTimeOffset Ts,
    DateTimeOffset Start,
    int DurationS,
    int ActiveS,
    long KeyEvents,
    long MouseEvents,
    int InjectedSuspectS,
    int AppSwitches,
    AppActivity[] Apps,
    int IdleS = -1) : AgentEvent(Id, Ts)
{
    // Buckets that omit IdleS (negative value) fall back to the
    // DurationS - ActiveS derivation.
    public int IdleS { get; init; } = IdleS < 0 ? Math.Max(0, DurationS - ActiveS) : IdleS;

    [JsonIgnore]
    public int CountedSeconds => Math.Max(0, DurationS - IdleS - InjectedSuspectS);
}
