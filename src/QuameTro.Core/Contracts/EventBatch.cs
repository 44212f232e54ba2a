/*
 * Pairs an uploaded batch of device events with the server's counted reply.
 */
namespace QuameTro.Core.Contracts;

public sealed record EventBatch(
    Guid DeviceId,
    DateTimeOffset SentAt,
    AgentEvent[] Events);

public sealed record RejectedEvent(Guid Id, string Reason);

/// <summary>
/// Commands may be null, not just empty.
/// </summary>
public sealed record BatchResponse(
    int Accepted,
    int Duplicates,
    RejectedEvent[] Rejected,
    AgentCommand[]? Commands = null);
