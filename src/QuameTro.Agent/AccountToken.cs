/*
 * The bearer of one signed-in account. It hands out the held access token while its lease is
 * usable and renews it silently otherwise: a development token through the email login, a
 * Microsoft token from the token cache of the app that signed in. When renewal is no longer
 * possible — the login or the cache refuses, or the server refuses a freshly renewed token — it
 * raises Lost once, with the time sign-in was lost, and hands out no token after that.
 */
using Microsoft.Identity.Client;
using QuameTro.Core.Authentication;
using QuameTro.Core.Contracts;
using QuameTro.Core.Platform;
using QuameTro.Core.Sync;

namespace QuameTro.Agent;

internal sealed class AccountToken : ITokenProvider, IDisposable
{
    private readonly Func<CancellationToken, Task<TokenLease>> _renew;
    /// <summary>One renewal at a time; a caller that waited finds the new lease already held.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>Cancelled by BeginUninstall, ending a renewal still blocked on a broker or the network.</summary>
    private readonly CancellationTokenSource _uninstall = new();
    private TokenLease? _lease;
    private int _lost;

    private AccountToken(string accountId, TokenLease? lease, Func<CancellationToken, Task<TokenLease>> renew)
    {
        AccountId = accountId;
        _lease = lease;
        _renew = renew;
    }

    public string AccountId { get; }

    /// <summary>The last lease renewed, usable or not.</summary>
    public TokenLease? Lease => _lease;

    public event Action<DateTimeOffset>? Lost;

    /// <summary>The development server gives a token for an email; it is asked again whenever one is needed.</summary>
    public static AccountToken ForDev(AgentApiClient publicApi, string email) => new(email, null, async token =>
    {
        var login = await publicApi.DevLoginAsync(new DevLoginRequest(email), token).ConfigureAwait(false);
        return new TokenLease(login.AccessToken, DateTimeOffset.UtcNow.AddSeconds(login.ExpiresIn));
    });

    /// <summary>Renews from the token cache of the app that signed in: the browser's, or the broker's.</summary>
    public static AccountToken ForEntra(EntraClients clients, AuthenticationResult result, bool browser)
    {
        var app = browser ? clients.GetBrowser() : clients.GetBroker() ?? clients.GetBrowser();
        var account = result.Account;
        return new(account.HomeAccountId.Identifier, new TokenLease(result.AccessToken, result.ExpiresOn), async token =>
        {
            var renewed = await app.AcquireTokenSilent(clients.Scope, account).ExecuteAsync(token).ConfigureAwait(false);
            EntraClients.LogLease(renewed, browser ? "browser-cache" : "wam-cache");
            return new TokenLease(renewed.AccessToken, renewed.ExpiresOn);
        });
    }

    /// <summary>
    /// Null once sign-in is lost, and after BeginUninstall whenever the held lease is no longer
    /// usable. A temporary failure (network, timeout, a server error) is thrown and keeps the
    /// session.
    /// </summary>
    public async ValueTask<string?> GetAccessTokenAsync(bool forceRefresh, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_lost != 0) return null;
            if (!forceRefresh && _lease is { } held && SilentTokenRenewal.IsUsable(held, DateTimeOffset.UtcNow))
                return held.AccessToken;
            if (_uninstall.IsCancellationRequested) return null;
            using var renewal = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _uninstall.Token);
            try
            {
                _lease = await _renew(renewal.Token).ConfigureAwait(false);
                return _lease.AccessToken;
            }
            catch (Exception error) when (error is MsalUiRequiredException
                or AgentApiException { StatusCode: >= System.Net.HttpStatusCode.BadRequest and < System.Net.HttpStatusCode.InternalServerError })
            {
                DiagnosticLog.Write("token-renewal", error);
                Lose();
                return null;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>The server refused even the token just renewed: the session is gone.</summary>
    public ValueTask AuthenticationRejectedAsync(string? rejectedToken, CancellationToken cancellationToken)
    {
        Lose();
        return ValueTask.CompletedTask;
    }

    /// <summary>Keeps the held token for the tombstone and stops every renewal.</summary>
    public void BeginUninstall() => _uninstall.Cancel();

    public void Dispose()
    {
        _uninstall.Cancel();
        _uninstall.Dispose();
    }

    /// <summary>Sign-in was lost when the held lease ran out, or now if it had not yet.</summary>
    private void Lose()
    {
        if (Interlocked.Exchange(ref _lost, 1) != 0) return;
        var now = DateTimeOffset.UtcNow;
        Lost?.Invoke(_lease is { } lease && lease.ExpiresOn < now ? lease.ExpiresOn : now);
    }
}
