using QuameTro.Core.Contracts;

namespace QuameTro.Core.Storage;

/// <summary>Durably queued event awaiting coordinator delivery.</summary>
public sealed record OutboxRow(long Sequence, AgentEvent Event);

/// <summary>Place metadata row paired with its latest revision.</summary>
internal sealed record PlaceChange(Guid Id, Guid Revision, PlaceMetadata Metadata);
