/*
 * Pins the agent's JSON wire contract as seen through the source-generated AgentJsonContext. An
 * event batch is written with snake_case names, a type tag per event, string enums and UTC
 * instants, then read back into the same concrete event types. Enums sent as numbers and
 * unparseable timestamps are refused, and config flags missing from the wire take defaults.
 */
using System.Text.Json;
using QuameTro.Core.Contracts;

namespace QuameTro.Core.Tests;

public class WireFormatTests
{
    /// <summary>
    /// The +05:30 offset makes the UTC conversion visible: 17:30 minus 5:30 gives 12:00Z on the
    /// wire.
    /// </summary>
    private static readonly DateTimeOffset Noon = new(2026, 3, 4, 17, 30, 0, TimeSpan.FromHours(5.5));

    [Fact]
    public void EventBatchRoundTripsEveryEventKindThroughTheWireContext()
    {
        var id = Guid.NewGuid();
        var batch = new EventBatch(Guid.NewGuid(), Noon, [
            new ActivityBucketEvent(id, Noon, Noon.AddMinutes(-1), 60, 50, 3, 4, 0, 1,
                [new AppActivity("code", null, null, 60, 50)]),
            new TrackingStateEvent(Guid.NewGuid(), Noon, TrackingState.PendingReview, TrackingReason.SignInExpired,
                [PermissionKind.Camera]),
            new IntegrityEvent(Guid.NewGuid(), Noon, IntegrityKind.UpdateApplied, "1.0.0 -> 1.0.1"),
        ]);

        var json = JsonSerializer.Serialize(batch, AgentJsonContext.Default.EventBatch);
        using var document = JsonDocument.Parse(json);
        var events = document.RootElement.GetProperty("events");
        Assert.Equal("activity_bucket", events[0].GetProperty("type").GetString());
        Assert.Equal(50, events[0].GetProperty("active_s").GetInt32());
        // Instants leave as UTC whatever offset they carried.
        Assert.Equal("2026-03-04T12:00:00.0000000Z", events[0].GetProperty("ts").GetString());
        // The app was built with a null title, and the property is left out rather than written as
        // null.
        Assert.False(events[0].GetProperty("apps")[0].TryGetProperty("title", out _));
        Assert.Equal("pending_review", events[1].GetProperty("state").GetString());
        Assert.Equal("sign_in_expired", events[1].GetProperty("reason").GetString());
        Assert.Equal("update_applied", events[2].GetProperty("kind").GetString());

        var back = JsonSerializer.Deserialize(json, AgentJsonContext.Default.EventBatch)!;
        // The "type" tag picks the concrete record on the way back, so the list element comes out
        // as ActivityBucketEvent.
        var bucket = Assert.IsType<ActivityBucketEvent>(back.Events[0]);
        Assert.Equal(id, bucket.Id);
        // DateTimeOffset equality compares instants, so the UTC value read back equals the +05:30
        // original.
        Assert.Equal(Noon, bucket.Ts);
        // No constructor argument is 10, so IdleS comes from the other values: a 60 second bucket
        // minus 50 active seconds leaves 10.
        Assert.Equal(10, bucket.IdleS);
        Assert.Equal(TrackingState.PendingReview, Assert.IsType<TrackingStateEvent>(back.Events[1]).State);
        Assert.Equal(IntegrityKind.UpdateApplied, Assert.IsType<IntegrityEvent>(back.Events[2]).Kind);
    }

    [Fact]
    public void EnumsAsNumbersAndBadTimestampsAreRefused()
    {
        // Mode sent as the number 0 throws, while the string form below is accepted even with the
        // other fields absent.
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize(
            """{"mode":0,"tenant_id":null,"client_id":null,"authority":null,"api_scope":null}""",
            AgentJsonContext.Default.AuthConfig));
        Assert.Equal(AuthMode.Entra, JsonSerializer.Deserialize(
            """{"mode":"entra"}""", AgentJsonContext.Default.AuthConfig)!.Mode);
        // AgentCommand's metadata is taken from the shared options, and a non-ISO issued_at such
        // as "yesterday" fails the whole read.
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize(
            """{"id":"00000000-0000-0000-0000-000000000001","kind":"locate_now","issued_at":"yesterday","expires_at":"2026-01-01T00:00:00Z"}""",
            AgentJsonContext.Default.AgentConfig.Options.GetTypeInfo(typeof(AgentCommand))));
    }

    [Fact]
    public void ConfigFlagsReadFromTheWireAndDefaultWhenAbsent()
    {
        var config = JsonSerializer.Deserialize(
            """{"schema_version":1,"stationary":false,"capture_window_titles":true,"commands":[{"id":"00000000-0000-0000-0000-000000000001","kind":"locate_now","issued_at":"2026-01-01T00:00:00Z","expires_at":"2026-01-01T00:05:00Z"}]}""",
            AgentJsonContext.Default.AgentConfig)!;
        Assert.True(config.CaptureWindowTitles);
        // Neither location nor camera appears in the JSON, so these two asserts check their
        // default values.
        Assert.True(config.LocationEnabled);
        Assert.False(config.CameraEnabled);
        Assert.Equal(AgentCommand.LocateNow, Assert.Single(config.Commands!).Kind);
    }
}
