namespace QuameTro.Core.Contracts;

public sealed record SessionEvent(
    Guid Id,
    DateTimeOffset Ts,
    SessionKind Kind) : AgentEvent(Id, Ts);
