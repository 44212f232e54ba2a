/*
 * Defines the seams through which the agent gets its session access token and reads time. A
 * refused token is handled along default paths: RefreshAfterUnauthorizedAsync falls back to a
 * forced GetAccessTokenAsync, and AuthenticationRejectedAsync falls back to the synchronous
 * AuthenticationRejected, which does nothing unless overridden. SystemClock measures monotonic
 * time from a stopwatch timestamp it takes when it is constructed.
 */
namespace QuameTro.Core.Platform;

/// <summary>Supplies the session access token. Refreshes it when it is expired
/// or near expiry, so a caller may keep the host signed in indefinitely.
/// Implementations cope with the host store being missing - the shadow host
/// runs as a distinct user with its own private store.</summary>
public interface ITokenProvider
{
    /// <summary>The ledger account the held session belongs to, when there is one.</summary>
    string AccountId { get; }

    /// <summary>
    /// The default RefreshAfterUnauthorizedAsync calls this with forceRefresh set to true. An
    /// implementation that does not act on the flag therefore hands back the refused token again.
    /// </summary>
    ValueTask<string> GetAccessTokenAsync(bool forceRefresh, CancellationToken cancellationToken);

    /// <summary>Re-establishes the access credential after one was refused, without
    /// discarding the session's identity: it refreshes the held token where the
    /// provider holds one, and nothing otherwise. The token presented is what the
    /// provider now supplies; where that is the token just refused, the caller
    /// retries once and reports the second refusal to
    /// <see cref="AuthenticationRejectedAsync"/> rather than triggering a second refresh,
    /// or a refresh and registration for every upload.</summary>
    ValueTask<string> RefreshAfterUnauthorizedAsync(string rejectedToken, CancellationToken cancellationToken)
        => GetAccessTokenAsync(forceRefresh: true, cancellationToken);

    /// <summary>The access credential the agent presents was refused although it was
    /// offered, so the held session is invalid and is dropped. The host continues
    /// rather than exiting: it is running, and will sign in afresh when next
    /// configured and handed a session. Without this the host keeps a token it can no
    /// longer be served with - its identity still intact, so AgentRegistrar does not
    /// re-register - and every upload fails in a retry loop.</summary>
    void AuthenticationRejected()
    {
    }

    /// <param name="rejectedToken">The access token whose use drew the refusal. The
    /// fast-path signing credential and the interactive access token are distinct
    /// secrets - one authenticates device traffic, the other human sessions - with
    /// rotation state of their own, so an implementation consults the named token's
    /// own state before concluding the session is gone. Where that state could not be
    /// read - the keyring momentarily locked, a secret-service round-trip failing -
    /// the refusal is inconclusive and the held credential stands, as for an offline
    /// verification; only a read that succeeded and found the held credential no
    /// longer valid clears it. <c>null</c> means the caller cannot name the token and
    /// asks plainly.</param>
    ValueTask AuthenticationRejectedAsync(string rejectedToken, CancellationToken cancellationToken)
    {
        // The default drops rejectedToken and the cancellation token. An implementation that must
        // check the named token's own state has to override this method, not only
        // AuthenticationRejected.
        AuthenticationRejected();
        return ValueTask.CompletedTask;
    }
}

/// <summary>The host's clock. A seam so the agent's logic is testable against a
/// fake clock and never reads wall-clock time directly for elapsed measurement.</summary>
public interface IClock
{
    /// <summary>Wall-clock instant, for timestamps. Not for measuring elapsed time.</summary>
    DateTimeOffset UtcNow { get; }

    /// <summary>Monotonic time since the clock's own origin, for measuring elapsed
    /// time. Unaffected by the wall clock being stepped or synced.</summary>
    TimeSpan MonotonicNow { get; }

    /// <summary>
    /// SystemClock waits through Task.Delay, so cancelling the token ends the wait as a cancelled
    /// task instead of a normal return.
    /// </summary>
    ValueTask DelayAsync(TimeSpan delay, CancellationToken cancellationToken);

    /// <summary>The timezone the clock reports local time in. Defaults to the
    /// machine's; a test fake overrides it so locally-formatted output is
    /// deterministic.</summary>
    TimeZoneInfo LocalTimeZone => TimeZoneInfo.Local;
}

public sealed class SystemClock : IClock
{
    /// <summary>
    /// Taken once per instance, so readings from two SystemClock instances have different origins
    /// and compare only within one instance.
    /// </summary>
    private readonly long _start = System.Diagnostics.Stopwatch.GetTimestamp();

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

    /// <summary>
    /// Subtracts _start from the current stopwatch timestamp. For example, 2.5 seconds after
    /// construction this returns about 00:00:02.5, even if the wall clock is stepped meanwhile.
    /// </summary>
    public TimeSpan MonotonicNow => System.Diagnostics.Stopwatch.GetElapsedTime(_start);

    /// <summary>
    /// Task.Delay throws ArgumentOutOfRangeException for a negative delay other than the infinite
    /// one.
    /// </summary>
    public ValueTask DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
        => new(Task.Delay(delay, cancellationToken));
}
