/*
 * One signed-in account: its profile, the API client authorised by its bearer, and what Save
 * needs to resume it (origin, config, account and whether the browser signed it in). It owns the
 * Microsoft clients it was handed and raises Expired once when its bearer can no longer be
 * renewed. An update check asked for with RequestUpdateCheck rides on the next token fetch, which
 * leaves the fresh token for the maintenance program.
 */
using QuameTro.Core.Authentication;
using QuameTro.Core.Contracts;
using QuameTro.Core.Sync;
using QuameTro.Managed;

namespace QuameTro.Agent;

internal sealed class AuthSession : IDisposable
{
    private readonly AccountToken _bearer;
    private readonly EntraClients? _clients;
    private int _updateCheck;

    public AuthSession(HttpClient http, string origin, AuthConfig config, AccountToken bearer, string account,
        bool browser, EntraClients? clients = null)
    {
        Origin = origin;
        Config = config;
        Account = account;
        Browser = browser;
        _bearer = bearer;
        _clients = clients;
        Api = new AgentApiClient(http, bearer);
        bearer.Lost += lostAt => Expired?.Invoke(lostAt);
    }

    public string Origin { get; }

    public AuthConfig Config { get; }

    /// <summary>The MSAL home account id for Microsoft sign-in, the email for the development login.</summary>
    public string Account { get; }

    /// <summary>True when the browser, not the Windows broker, produced this session.</summary>
    public bool Browser { get; }

    public UserProfile Profile { get; set; } = null!;

    public AgentApiClient Api { get; }

    /// <summary>The held lease while it is still usable without renewal.</summary>
    public TokenLease? CachedToken =>
        _bearer.Lease is { } lease && SilentTokenRenewal.IsUsable(lease, DateTimeOffset.UtcNow) ? lease : null;

    public event Action<DateTimeOffset>? Expired;

    public void RequestUpdateCheck() => Volatile.Write(ref _updateCheck, 1);

    /// <summary>
    /// After RequestUpdateCheck the token fetched here is written, with a new start id, where the
    /// maintenance program reads it as this user's request to check for an update; a fetch that
    /// gives no token fails the request.
    /// </summary>
    public async Task<string?> GetAccessTokenAsync(bool forceRefresh, CancellationToken cancellationToken)
    {
        var token = await _bearer.GetAccessTokenAsync(forceRefresh, cancellationToken).ConfigureAwait(false);
        if (Interlocked.Exchange(ref _updateCheck, 0) == 1)
            UpdateBearer.Write(token ?? throw new InvalidOperationException("Sign-in can no longer be renewed."),
                Guid.NewGuid().ToString("N"));
        return token;
    }

    public void BeginUninstall() => _bearer.BeginUninstall();

    public void Dispose()
    {
        _bearer.Dispose();
        _clients?.Dispose();
    }
}
