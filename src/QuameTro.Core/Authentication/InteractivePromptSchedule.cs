/*
 * Gates interactive sign-in prompts with an in-flight flag and a monotonic deadline for the next
 * automatic attempt. Each true result from TryBegin must be paired with one Complete call;
 * otherwise the flag stays set and every later TryBegin returns false.
 */
using QuameTro.Core.Platform;

namespace QuameTro.Core.Authentication;

/// <summary>
/// Decides whether an automatic interactive sign-in prompt is due. One in-flight at a
/// time across all paths, and a failed automatic attempt backs off rather than
/// re-prompting every loop tick.
/// </summary>
public sealed class InteractivePromptSchedule
{
    private static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(10);

    private readonly IClock _clock;
    private TimeSpan _nextAutomatic;
    private bool _inProgress;

    public InteractivePromptSchedule(IClock clock) => _clock = clock;

    /// <summary>True when an automatic prompt is allowed and not in flight or backing off.</summary>
    public bool AutomaticDue => !_inProgress && _clock.MonotonicNow >= _nextAutomatic;

    /// <summary>
    /// Atomically reserve the single prompt slot if <paramref name="userInitiated"/> or an
    /// automatic prompt is due. False if one is already in flight or an automatic one is
    /// not due — the caller must not prompt. The reservation is taken under the caller's
    /// lock so words and Mullvad login can't both prompt at once.
    /// </summary>
    public bool TryBegin(bool userInitiated)
    {
        // User-initiated calls skip the back-off deadline but are still refused while a prompt is
        // in flight.
        if (_inProgress || (!userInitiated && !AutomaticDue))
        {
            return false;
        }

        _inProgress = true;
        return true;
    }

    /// <summary>Mark the in-flight prompt finished, backing off an automatic miss.</summary>
    public void Complete(bool signedIn)
    {
        _inProgress = false;
        // Example: a failed prompt at monotonic 5 min sets the deadline to 15 min. A success
        // resets it to zero, so the next automatic check passes at once.
        _nextAutomatic = signedIn ? TimeSpan.Zero : _clock.MonotonicNow + RetryInterval;
    }
}
