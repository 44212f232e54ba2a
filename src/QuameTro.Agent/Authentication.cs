/*
 * Signs the employee in through the mode the server's auth config selects and keeps the result
 * resumable across runs. GetConfigAsync runs first. TrySilentAsync then reads the DPAPI-protected
 * record written by Save and restores it without UI, while SignInAsync runs the visible flow,
 * trying the Windows broker before the browser. Entra silent sign-in tries the Windows account,
 * then each app's token cache, and raises the first temporary failure only after every app has
 * been tried. RememberUninstallToken must run before ReportUninstallWithoutRuntimeAsync, which
 * reuses that in-memory lease to send an uninstall event without any UI.
 */
using QuameTro.Core;
using QuameTro.Core.Authentication;
using QuameTro.Core.Contracts;
using QuameTro.Core.Location;
using QuameTro.Core.Platform;
using QuameTro.Core.Storage;
using QuameTro.Core.Sync;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Identity.Client;

namespace QuameTro.Agent;

/// <summary>
/// Coordinates interactive and silent sign-in, retaining one short-lived
/// Microsoft token for uninstall reporting. Dev-authentication runs use the
/// same session path.
/// </summary>
internal sealed class Authentication(HttpClient http, Settings settings)
{
    /// <summary>
    /// Save writes this file, and ReadResume and RemoveBrokerBindingsAsync read it; it always holds
    /// base64 text of DPAPI ciphertext.
    /// </summary>
    private static readonly string ResumePath = Path.Combine(Settings.DataDirectory, "signin.dat");
    /// <summary>
    /// Save and ReadResume must pass identical entropy, or Unprotect throws CryptographicException
    /// and the saved session is treated as absent.
    /// </summary>
    private static readonly byte[] Entropy = "QuameTro signin v1"u8.ToArray();
    private readonly HttpClient _http = http;
    private readonly Settings _settings = settings;
    /// <summary>
    /// Used for calls made before any account exists, such as fetching the auth config; PublicToken
    /// supplies no access token.
    /// </summary>
    private readonly AgentApiClient _publicApi =
        new(http, new PublicToken());
    /// <summary>
    /// Held only in memory and set only by RememberUninstallToken, so an uninstall report can use
    /// it only within the process that remembered it.
    /// </summary>
    private (Guid Account, TokenLease Token)? _uninstallCache;

    /// <summary>
    /// Compared with the origin stored in the resume record, so a record saved under a different
    /// ApiBaseUrl is ignored.
    /// </summary>
    private string Origin => _settings.ApiBaseUrl.AbsoluteUri;

    /// <summary>
    /// A session without a CachedToken clears the field, so a later uninstall report does nothing
    /// rather than reuse an earlier account's lease.
    /// </summary>
    public void RememberUninstallToken(AuthSession session) =>
        _uninstallCache = session.CachedToken is { } token ? (session.Profile.Id, token) : null;

    public async Task<AuthConfig> GetConfigAsync(CancellationToken token)
    {
        var config = await _publicApi.GetAuthConfigAsync(token).ConfigureAwait(false);
        // The check runs before any MSAL client is built; dev-auth configs may still use plain
        // HTTP.
        if (config.Mode == AuthMode.Entra && _settings.ApiBaseUrl.Scheme != Uri.UriSchemeHttps)
        {
            throw new SignInException(
                "This server uses Microsoft sign-in and requires an HTTPS address. Ask IT to update the Ethos server URL.");
        }
        return config;
    }

    /// <summary>
    /// The config for an automatic sign-in. When the server cannot be reached (see
    /// ServerUnreachable) the config saved with the last session stands in, so that session can
    /// still be resumed, and Reachable is false so that no prompt follows.
    /// </summary>
    public async Task<(AuthConfig Config, bool Reachable)> GetAutomaticConfigAsync(CancellationToken token)
    {
        try
        {
            return (await GetConfigAsync(token).ConfigureAwait(false), true);
        }
        catch (Exception ex) when (ServerUnreachable(ex, token) && ReadResume() is { } resume)
        {
            DiagnosticLog.Write("auth-config", ex);
            return (resume.Config, false);
        }
    }

    private ResumeIdentity? ReadResume()
    {
        try
        {
            if (!File.Exists(ResumePath))
            {
                return null;
            }

            // Decrypts with the current Windows user's key, so a file written under another user
            // account fails here with CryptographicException.
            var bytes = ProtectedData.Unprotect(
                Convert.FromBase64String(File.ReadAllText(ResumePath)), Entropy,
                DataProtectionScope.CurrentUser);
            try
            {
                var resume = JsonSerializer.Deserialize<ResumeIdentity>(bytes);
                // The whole record is dropped when the configured server URL changed after it was
                // saved.
                return resume?.Origin == Origin ? resume : null;
            }
            finally
            {
                // Wipes the decrypted JSON, which includes the profile, once it has been
                // deserialized or has failed to parse.
                CryptographicOperations.ZeroMemory(bytes);
            }
        }
        catch (Exception ex) when (ex is
            IOException or UnauthorizedAccessException or
            CryptographicException or FormatException or JsonException)
        {
            DiagnosticLog.Write("signin-cache", ex);
            return null;
        }
    }

    /// <summary>
    /// Attempts the same session the user consented to before, without ever
    /// creating an interactive UI surface. A server operator who changes the
    /// identity provider forces the visible selector to appear again instead
    /// of replaying a session obtained before the policy change; dev-auth
    /// sessions are restored only from a matching retained account.
    /// </summary>
    public async Task<AuthSession?> TrySilentAsync(AuthConfig config, CancellationToken token)
    {
        var resume = ReadResume();
        // Any difference between the saved and current AuthConfig, as judged by its equality,
        // discards the record and forces the visible sign-in.
        if (resume?.Config != config)
        {
            resume = null;
        }
        // Dev-auth has no token cache, so without a matching record the result is null and the
        // user has to enter an email.
        if (config.Mode == AuthMode.Development)
        {
            return resume is null ? null :
                await SignInDevAsync(config, resume.Account, token).ConfigureAwait(false);
        }
        // Entra proceeds even with no record; it can still restore from the Windows account or
        // from a single cached account.
        return await TryEntraSilentAsync(config, resume, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Last local operation after broker/profile deletion. No user profile
    /// lookup may be here: a damaged installation must still be able to mark
    /// itself uninstalled. The final path uses an exact cached Microsoft
    /// account only while its lease remains usable, so this never opens a
    /// browser or WAM UI.
    /// </summary>
    public async Task ReportUninstallWithoutRuntimeAsync(
        bool windowsUserIsAdmin, CancellationToken token)
    {
        // No remembered lease, a lease no longer usable now, or no local database each end the
        // call quietly, without throwing.
        if (_uninstallCache is not { } cache ||
            !SilentTokenRenewal.IsUsable(cache.Token, DateTimeOffset.UtcNow) ||
            !File.Exists(Settings.DatabasePath))
        {
            return;
        }
        // The store key is the origin and the account GUID in hyphenated D form, joined by '|'.
        var account = $"{Origin}|{cache.Account:D}";
        var store = new LocalStore(Settings.DatabasePath, account);
        // Tracking is set to paused and the uninstall event is written locally before any network
        // call is made.
        store.SaveTrackingState(TrackingState.Paused, [TrackingEngine.UninstallEvent(
            DateTimeOffset.UtcNow, windowsUserIsAdmin)]);
        var api = new AgentApiClient(_http, new UninstallToken(account, cache.Token));
        // Only the device id and version are filled in; the remaining fields stay empty, null or
        // Unknown because no runtime or profile lookup happens here.
        var device = new DeviceRegistration(store.GetOrCreateDeviceId(), "", "", "", DeviceArchitecture.Unknown, Settings.Version, null, null, null);
        // The flush authenticates through UninstallToken, which never contacts MSAL and never
        // refreshes.
        await new OutboxSync(store, api, device, new SystemClock()).FlushUninstallAsync(token).ConfigureAwait(false);
    }

    public async Task RemoveBrokerBindingsAsync(CancellationToken token)
    {
        // Only an Entra resume record can identify a broker to clean; with a dev-auth record or no
        // record the call returns at once.
        if (ReadResume() is not { Config.Mode: AuthMode.Entra } resume)
        {
            return;
        }
        using var clients = await EntraClients.CreateAsync(
            resume.Config, _settings.ApiBaseUrl).ConfigureAwait(false);
        if (clients.GetBroker() is not { } broker)
        {
            return;
        }
        // Removes every account the broker reports for this client configuration, not only the
        // resumed one.
        var accounts = await broker.GetAccountsAsync().WaitAsync(token).ConfigureAwait(false);
        foreach (var account in accounts)
        {
            await broker.RemoveAsync(account).WaitAsync(token).ConfigureAwait(false);
        }
    }

    private async Task<AuthSession?> TryEntraSilentAsync(
        AuthConfig config, ResumeIdentity? resume, CancellationToken token)
    {
        // This method owns the clients until a session takes them; setting the variable to null
        // transfers that ownership, so the finally block skips Dispose.
        var clients = await EntraClients.CreateAsync(
            config, _settings.ApiBaseUrl).ConfigureAwait(false);
        // Keeps the first temporary failure; it is thrown only after every cache path has failed.
        HttpRequestException? temporary = null;
        try
        {
            var broker = clients.GetBroker();
            // This attempt sits outside the per-app catch below, so an exception here leaves the
            // method after the clients are disposed.
            if (broker is not null &&
                await TryAccountAsync(
                    broker, PublicClientApplication.OperatingSystemAccount,
                    "windows-account").ConfigureAwait(false) is { } silent)
            {
                DiagnosticLog.Info("entra-silent succeeded path=windows-account");
                clients = null;
                return silent;
            }

            // A session saved from the browser tries the browser cache and then the broker;
            // otherwise the broker comes first and slot 1 stays null.
            var apps = resume?.Browser == true
                ? new[] { clients.GetBrowser(), broker }
                : new[] { broker, null };
            for (var i = 0; i < apps.Length; i++)
            {
                // A null slot 1 is replaced with the browser app only in broker-first order.
                // Example: Browser false and no broker gives {null, null}; slot 0 is skipped and
                // slot 1 uses the browser.
                var app = apps[i] ??
                    (i == 1 && resume?.Browser != true ? clients.GetBrowser() : null);
                if (app is null)
                {
                    continue;
                }
                // The log label comes from object identity, because both apps share one interface
                // type.
                var path = ReferenceEquals(app, broker)
                    ? "wam-cache" : "browser-cache";
                try
                {
                    // With a record, the exact saved account is looked up; without one, an account
                    // is used only if exactly one is cached. Take(2) is enough to tell one from
                    // several, and two accounts give null.
                    var account = resume is not null
                        ? await app.GetAccountAsync(resume.Account)
                            .WaitAsync(token).ConfigureAwait(false)
                        : (await app.GetAccountsAsync().WaitAsync(token).ConfigureAwait(false))
                            .Take(2)
                            .ToArray() is [{ } only] ? only : null;
                    if (account is not null &&
                        await TryAccountAsync(app, account, path).ConfigureAwait(false)
                            is { } restoredSession)
                    {
                        DiagnosticLog.Info($"entra-silent succeeded path={path}");
                        clients = null;
                        return restoredSession;
                    }
                }
                catch (Exception ex) when (
                    !token.IsCancellationRequested &&
                    (ex is MsalException || BrokerUnavailable(ex)))
                {
                    DiagnosticLog.Write($"entra-silent path={path}", ex);
                    // Only the first failure is kept; failures from later paths are logged but not
                    // rethrown.
                    temporary ??= EntraClients.TemporaryFailure(ex);
                }
            }
            // Temporary failures are raised to the caller; otherwise null tells the caller that
            // interactive sign-in is required.
            if (temporary is not null)
            {
                throw temporary;
            }
            DiagnosticLog.Info("entra-silent interaction-required");
            return null;
        }
        finally
        {
            clients?.Dispose();
        }

        // Captures clients, config and the cancellation token. A silent token is followed
        // by GetMeAsync, so a server rejection throws instead of returning a session with no
        // profile.
        async Task<AuthSession?> TryAccountAsync(
            IPublicClientApplication app, IAccount account, string path)
        {
            var tokenResult = await app.AcquireTokenSilent(clients.Scope, account)
                .ExecuteAsync(token).ConfigureAwait(false);
            EntraClients.LogLease(tokenResult, path);
            // The app that restored the token, not the saved record, decides which cache renews it.
            var browser = ReferenceEquals(app, clients.GetBrowser());
            var bearer = AccountToken.ForEntra(clients, tokenResult, browser);
            var session = new AuthSession(
                _http, Origin, config, bearer, tokenResult.Account.HomeAccountId.Identifier,
                browser, clients);
            session.Profile = await session.Api.GetMeAsync(token).ConfigureAwait(false);
            return session;
        }
    }

    /// <summary>
    /// Timeouts, connection errors and 5xx responses count as unreachable; a status below 500, such
    /// as 401, does not. An already requested cancellation always gives false.
    /// </summary>
    private static bool ServerUnreachable(Exception ex, CancellationToken token) =>
        !token.IsCancellationRequested && ex switch
        {
            TaskCanceledException => true,
            HttpRequestException { StatusCode: { } status } => (int)status >= 500,
            HttpRequestException => true,
            _ => false,
        };

    /// <summary>
    /// Arm order matters: the guarded HttpRequestException arm must come before the general one.
    /// For example, a 503 maps to the connection message and a 403 to the rejection message.
    /// </summary>
    internal static string DescribeFailure(Exception exception) => exception switch
    {
        SignInException signIn => signIn.Message,
        MsalException microsoft => MicrosoftFailure(microsoft),
        HttpRequestException when ServerUnreachable(exception, default) => 
            "Ethos couldn't reach its server. Check your connection and try again.",
        HttpRequestException => 
            "The Ethos server rejected the sign-in. Ask IT to check your account and the server configuration.",
        InvalidDataException => 
            "The Ethos server returned an incomplete sign-in configuration. Ask IT to check the server setup.",
        TaskCanceledException => 
            "Ethos couldn't reach its server. Check your connection and try again.",
        _ => 
            "Ethos couldn't sign in. Ask IT to check the diagnostic log.",
    };

    private static string MicrosoftFailure(MsalException exception)
    {
        // Takes the first AADSTS code in the message; a null message becomes "" and yields the
        // generic text.
        var code = System.Text.RegularExpressions.Regex.Match(
            exception.Message ?? "", @"AADSTS\d+").Value;
        return code.Length == 0
            ? "Microsoft couldn't complete sign-in. Try again or ask IT for help."
            : $"Microsoft rejected the sign-in request ({code}). Give this code to IT.";
    }

    /// <summary>
    /// In dev mode, tuple elements evaluate left to right, so present() runs first and a null email
    /// then throws ArgumentException synchronously rather than in the returned task.
    /// </summary>
    public Task<AuthSession> SignInAsync(
        AuthConfig config, string? email, Func<nint> present,
        CancellationToken token, bool preferBrowser = false) =>
        config.Mode == AuthMode.Entra
            ? SignInEntraAsync(config, present, preferBrowser, token)
            : (present(), SignInDevAsync(
                config, email ?? throw new ArgumentException("Email is required."), token)).Item2;

    private async Task<AuthSession> SignInDevAsync(
        AuthConfig config, string email, CancellationToken token)
    {
        // The dev bearer is derived from the email through the public API client; there is no
        // cache to restore later.
        var bearer = AccountToken.ForDev(_publicApi, email);
        var session = new AuthSession(_http, Origin, config, bearer, email, false);
        session.Profile = await session.Api.GetMeAsync(token).ConfigureAwait(false);
        return session;
    }

    private async Task<AuthSession> SignInEntraAsync(
        AuthConfig config, Func<nint> present, bool preferBrowser, CancellationToken token)
    {
        var clients = await EntraClients.CreateAsync(config, _settings.ApiBaseUrl);
        try
        {
            // Setting preferBrowser skips the broker entirely, which also makes the session
            // browser-based.
            var broker = preferBrowser ? null : clients.GetBroker();
            var browser = broker is null;
            var app = broker ?? clients.GetBrowser();
            // Checked before present() so that a request already cancelled never shows the window.
            token.ThrowIfCancellationRequested();
            // The returned handle becomes the parent of the MSAL window.
            var owner = present();
            AuthenticationResult result;
            try
            {
                result = await app.AcquireTokenInteractive(clients.Scope)
                    .WithParentActivityOrWindow(owner).WithUseEmbeddedWebView(false)
                    .ExecuteAsync(token).ConfigureAwait(false);
            }
            catch (Exception ex) when (!browser && BrokerUnavailable(ex))
            {
                // The browser fallback happens once and reuses the same owner window; a failure
                // from the browser attempt propagates.
                browser = true;
                app = clients.GetBrowser();
                result = await app.AcquireTokenInteractive(clients.Scope)
                    .WithParentActivityOrWindow(owner).WithUseEmbeddedWebView(false)
                    .ExecuteAsync(token).ConfigureAwait(false);
            }
            EntraClients.LogLease(result, browser ? "browser-interactive" : "wam-interactive");
            var bearer = AccountToken.ForEntra(clients, result, browser);
            var session = new AuthSession(_http, Origin, config, bearer, result.Account.HomeAccountId.Identifier, browser, clients);
            session.Profile = await session.Api.GetMeAsync(token).ConfigureAwait(false);
            // The session now owns the clients, so the finally block must not dispose them.
            clients = null;
            return session;
        }
        catch (MsalClientException ex) when (
            ex.ErrorCode is "authentication_canceled" or "user_canceled")
        {
            // The MSAL exception is kept as the inner exception, which WasCancelled relies on to
            // recognize the wrapped case.
            throw new SignInException(
                "Microsoft sign-in was cancelled. Tracking is off until you sign in.", ex);
        }
        finally
        {
            clients?.Dispose();
        }
    }

    /// <summary>
    /// Persists only identity, config, the browser flag and the profile; ResumeIdentity has no
    /// field for a token.
    /// </summary>
    internal static void Save(AuthSession session)
    {
        // Creates the data directory so a first sign-in on a new machine can write the file.
        Directory.CreateDirectory(Settings.DataDirectory);
        var json = JsonSerializer.SerializeToUtf8Bytes(
            new ResumeIdentity(
                session.Origin, session.Config, session.Account,
                session.Browser, session.Profile));
        try
        {
            var encrypted = ProtectedData.Protect(
                json, Entropy, DataProtectionScope.CurrentUser);
            Settings.WriteAtomic(ResumePath, Convert.ToBase64String(encrypted));
        }
        finally
        {
            // The plaintext JSON is wiped even when Protect or the write throws.
            CryptographicOperations.ZeroMemory(json);
        }
    }

    // Broker unavailability is a platform condition, not evidence that the
    // employee cancelled interactive consent. A missing runtime DLL or an
    // unavailable broker falls back to the MSAL browser flow.
    internal static bool BrokerUnavailable(Exception ex) =>
        ex is DllNotFoundException or EntryPointNotFoundException or
            BadImageFormatException or PlatformNotSupportedException ||
        (ex is MsalClientException client &&
         client.ErrorCode is "broker_unavailable" or "broker_not_available" or
             "broker_application_required" or "platform_not_supported" or
             "wam_runtime_init_failed" or "wam_runtime_initialization_failed");

    /// <summary>
    /// Covers both the raw MSAL cancellation and the SignInException that SignInEntraAsync wraps
    /// around it.
    /// </summary>
    internal static bool WasCancelled(Exception ex) =>
        (ex is MsalClientException client &&
         client.ErrorCode is "authentication_canceled" or "user_canceled") ||
        (ex is SignInException { InnerException: MsalClientException inner } &&
         inner.ErrorCode is "authentication_canceled" or "user_canceled");

    /// <summary>
    /// A deliberately synchronous final-flush identity. It never enters MSAL
    /// and returns no token once the cached lease is no longer usable.
    /// </summary>
    private sealed class UninstallToken(string account, TokenLease cached) : ITokenProvider
    {
        public string AccountId => account;
        public ValueTask<string?> GetAccessTokenAsync(
            bool forceRefresh, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // A forceRefresh request always gets null, so a retry cannot renew the token; once the
            // lease stops being usable, every call gets null.
            return ValueTask.FromResult<string?>(
                !forceRefresh && SilentTokenRenewal.IsUsable(cached, DateTimeOffset.UtcNow)
                ? cached.AccessToken : null);
        }
    }

    // Carries just enough to identify and restore the same cached session,
    // without ever persisting the bearer token itself.
    private sealed record ResumeIdentity(
        string Origin, AuthConfig Config, string Account, bool Browser, UserProfile Profile);
    /// <summary>
    /// Empty account id and a null token make requests through _publicApi unauthenticated.
    /// </summary>
    private sealed class PublicToken : ITokenProvider
    {
        public string AccountId => "";
        public ValueTask<string?> GetAccessTokenAsync(bool forceRefresh, CancellationToken cancellationToken) =>
            ValueTask.FromResult<string?>(null);
    }
}

/// <summary>
/// DescribeFailure shows this message to the user verbatim, so it must be written for employees.
/// </summary>
internal sealed class SignInException : Exception
{
    public SignInException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
