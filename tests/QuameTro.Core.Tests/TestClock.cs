using QuameTro.Core.Platform;

namespace QuameTro.Core.Tests;

/// <summary>
/// A clock the test moves by hand; DelayAsync advances it instead of waiting, or, when held, waits
/// until Advance reaches the end of the delay.
/// </summary>
internal sealed class TestClock(DateTimeOffset start, bool held = false) : IClock
{
    private readonly List<(TimeSpan Due, TaskCompletionSource Done)> _delays = [];

    public DateTimeOffset UtcNow { get; private set; } = start;
    public TimeSpan MonotonicNow { get; private set; }
    public TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;

    public void Advance(TimeSpan by)
    {
        TaskCompletionSource[] due;
        lock (_delays)
        {
            UtcNow += by;
            MonotonicNow += by;
            due = [.. _delays.Where(delay => delay.Due <= MonotonicNow).Select(delay => delay.Done)];
            _delays.RemoveAll(delay => delay.Due <= MonotonicNow);
        }
        foreach (var done in due) done.TrySetResult();
    }

    /// <summary>Whether a held delay of this length, started at the current time, is still waiting.</summary>
    public bool Waits(TimeSpan delay)
    {
        lock (_delays) return _delays.Any(pending => pending.Due - MonotonicNow == delay && !pending.Done.Task.IsCompleted);
    }

    public ValueTask DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!held)
        {
            Advance(delay);
            return ValueTask.CompletedTask;
        }
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_delays) _delays.Add((MonotonicNow + delay, done));
        cancellationToken.Register(() => done.TrySetCanceled(cancellationToken));
        return new(done.Task);
    }
}
