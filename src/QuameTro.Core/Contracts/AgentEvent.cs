using System.Text.Json.Serialization;

namespace QuameTro.Core.Contracts;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(ActivityBucketEvent), "activity_bucket")]
[JsonDerivedType(typeof(TrackingStateEvent), "tracking_state")]
[JsonDerivedType(typeof(SessionEvent), "session_event")]
[JsonDerivedType(typeof(PresenceCheckEvent), "presence_check")]
[JsonDerivedType(typeof(LocationSampleEvent), "location_sample")]
[JsonDerivedType(typeof(VisitEvent), "visit")]
[JsonDerivedType(typeof(HeartbeatEvent), "heartbeat")]
[JsonDerivedType(typeof(IntegrityEvent), "integrity")]
[JsonDerivedType(typeof(CommandResultEvent), "command_result")]
public abstract record AgentEvent(Guid Id, DateTimeOffset Ts);
