/*
 * The two Microsoft sign-in apps of one server configuration: the Windows broker (WAM), where
 * this Windows offers one, and the system browser, whose token cache is kept in the user's data
 * folder so that a browser sign-in resumes after a restart. Both are built from AuthConfig's
 * client, tenant or authority, and scope; without an ApiScope the scope is the API's own
 * .default.
 */
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Broker;
using Microsoft.Identity.Client.Extensions.Msal;
using QuameTro.Core.Contracts;

namespace QuameTro.Agent;

internal sealed class EntraClients : IDisposable
{
    private readonly IPublicClientApplication _browser;
    private readonly IPublicClientApplication? _broker;
    private readonly MsalCacheHelper? _cache;

    private EntraClients(IPublicClientApplication browser, IPublicClientApplication? broker, MsalCacheHelper? cache, string scope)
    {
        _browser = browser;
        _broker = broker;
        _cache = cache;
        Scope = [scope];
    }

    public IEnumerable<string> Scope { get; }

    /// <summary>A configuration without a client id, or without both tenant and authority, is incomplete.</summary>
    public static async Task<EntraClients> CreateAsync(AuthConfig config, Uri apiBaseUrl)
    {
        if (config.ClientId is not { } client || config.Authority is null && config.TenantId is null)
            throw new InvalidDataException("The Microsoft sign-in configuration names no client or tenant.");
        var authority = config.Authority ?? $"https://login.microsoftonline.com/{config.TenantId:D}";
        var browser = PublicClientApplicationBuilder.Create(client.ToString("D")).WithAuthority(authority)
            .WithRedirectUri("http://localhost").Build();
        MsalCacheHelper? cache = null;
        try
        {
            cache = await MsalCacheHelper.CreateAsync(
                new StorageCreationPropertiesBuilder("msal.cache", Settings.DataDirectory).Build()).ConfigureAwait(false);
            cache.RegisterCache(browser.UserTokenCache);
        }
        catch (MsalCachePersistenceException error)
        {
            // Without the cache a browser sign-in still works; it just does not survive a restart.
            DiagnosticLog.Write("msal-cache", error);
        }
        IPublicClientApplication? broker = null;
        try
        {
            broker = PublicClientApplicationBuilder.Create(client.ToString("D")).WithAuthority(authority)
                .WithBroker(new BrokerOptions(BrokerOptions.OperatingSystems.Windows)).Build();
        }
        catch (Exception error) when (Authentication.BrokerUnavailable(error))
        {
            DiagnosticLog.Write("wam", error);
        }
        return new EntraClients(browser, broker, cache, config.ApiScope ?? new Uri(apiBaseUrl, ".default").AbsoluteUri);
    }

    /// <summary>The Windows broker app, or null where this Windows offers none.</summary>
    public IPublicClientApplication? GetBroker() => _broker;

    public IPublicClientApplication GetBrowser() => _browser;

    /// <summary>A broker or MSAL failure that may pass: reported like an unreachable server.</summary>
    public static HttpRequestException TemporaryFailure(Exception error) =>
        new("Microsoft sign-in is unavailable for now.", error);

    /// <summary>Logs where a token came from and when it expires; never the token.</summary>
    public static void LogLease(AuthenticationResult result, string path) =>
        DiagnosticLog.Info($"entra-lease path={path} expires={result.ExpiresOn:O} source={result.AuthenticationResultMetadata.TokenSource}");

    public void Dispose() => _cache?.UnregisterCache(_browser.UserTokenCache);
}
