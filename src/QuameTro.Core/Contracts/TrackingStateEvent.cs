namespace QuameTro.Core.Contracts;

public sealed record TrackingStateEvent(
    Guid Id,
    DateTimeOffset Ts,
    TrackingState State,
    TrackingReason Reason,
    PermissionKind[]? Missing = null,
    bool? WindowsUserIsAdmin = null) : AgentEvent(Id, Ts);
