/*
 * Declares the heartbeat, integrity and command-result events the agent reports, each getting its
 * Id and Ts through AgentEvent.
 */
namespace QuameTro.Core.Contracts;

/// <summary>
/// Blocked and Missing default to null when a heartbeat carries no permission state.
/// </summary>
public sealed record HeartbeatEvent(
	Guid Id,
	DateTimeOffset Ts,
	bool Tracking,
	long UptimeS,
	long QueueDepth,
	string AgentVersion,
	bool? Blocked = null,
	PermissionKind[]? Missing = null) : AgentEvent(Id, Ts);

public sealed record IntegrityEvent(
	Guid Id,
	DateTimeOffset Ts,
	IntegrityKind Kind,
	string Detail) : AgentEvent(Id, Ts);

public sealed record CommandResultEvent(
	Guid Id,
	DateTimeOffset Ts,
	string Kind,
	string Status,
	string Reason) : AgentEvent(Id, Ts);
