using QuameTro.Core.Platform;

namespace QuameTro.Core.Tests;

/// <summary>A clock the test moves by hand; DelayAsync advances it instead of waiting.</summary>
internal sealed class TestClock(DateTimeOffset start) : IClock
{
    public DateTimeOffset UtcNow { get; private set; } = start;
    public TimeSpan MonotonicNow { get; private set; }
    public TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;

    public void Advance(TimeSpan by)
    {
        UtcNow += by;
        MonotonicNow += by;
    }

    public ValueTask DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Advance(delay);
        return ValueTask.CompletedTask;
    }
}
