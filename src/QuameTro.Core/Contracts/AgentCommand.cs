/*
 * Carries one received command: its id, kind string, and the times it was issued and expires.
 */
using System.Text.Json.Serialization;

namespace QuameTro.Core.Contracts;

public sealed record AgentCommand(
    Guid Id,
    string Kind,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt)
{
    /// Kinds the agent may receive.
    public const string LocateNow = "locate_now";
}
