/*
 * A held access token and the rule for how long it may be sent without renewing it.
 */
namespace QuameTro.Core.Authentication;

/// <summary>An access token and the instant its issuer stops accepting it.</summary>
public sealed record TokenLease(string AccessToken, DateTimeOffset ExpiresOn);

public static class SilentTokenRenewal
{
    /// <summary>
    /// A lease is renewed this long before it expires, so no request leaves with a token that
    /// lapses on the way and no uninstall report relies on one.
    /// </summary>
    public static readonly TimeSpan Margin = TimeSpan.FromMinutes(5);

    /// <summary>Usable until Margin before it expires: a lease expiring at 10:00 is usable up to 09:55 exclusive.</summary>
    public static bool IsUsable(TokenLease lease, DateTimeOffset now) =>
        lease.AccessToken.Length > 0 && now < lease.ExpiresOn - Margin;
}
