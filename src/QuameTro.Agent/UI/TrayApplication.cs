/*
 * Runs the tray icon's whole lifecycle on a single UI thread. A hidden control acts as the
 * dispatcher: background callbacks reach it through Post, and the shared fields are read and
 * written there. Startup loads settings, starts the permission monitor and tries a silent sign-in,
 * then an interactive one. A successful session becomes an AgentRuntime whose status events drive
 * Refresh, which redraws the icon, tooltip, flyout and balloons from one computed TrayState.
 * RunAsync lets only one operation run at a time. A two-second timer polls for stop marker files,
 * imports maintenance events and retries sign-in, and either stop path ends the message loop with
 * ExitThread.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using QuameTro.Agent.Collectors;
using QuameTro.Agent.Native;
using QuameTro.Agent.Pure;
using QuameTro.Core;
using QuameTro.Core.Authentication;
using QuameTro.Core.Contracts;
using QuameTro.Core.Platform;
using QuameTro.Core.Updates;
using QuameTro.Managed;

namespace QuameTro.Agent.UI;

/// <summary>
/// An ApplicationContext with no main form, so the message loop keeps running until one of the stop
/// paths calls ExitThread.
/// </summary>
internal sealed class TrayApplication : ApplicationContext
{
    /// <summary>
    /// This control is never shown. Reading its Handle in the constructor creates a window on the
    /// UI thread, so BeginInvoke and Post work before any form exists.
    /// </summary>
    private readonly Control _dispatcher = new();
    private readonly TrayIcons _icons = new();
    private readonly ShellTray _tray;
    private TrayFlyout? _panel;
    private readonly SessionLifetime _sessionLifetime;
    /// <summary>
    /// DPI of the monitor that holds the tray icon, used to choose icon bitmaps. It stays at the
    /// unscaled 96 until UpdateTrayDpi measures it.
    /// </summary>
    private int _trayDpi = 96;
    /// <summary>
    /// Starts at the default minimum, so the first timer tick that sees a runtime imports
    /// maintenance events at once.
    /// </summary>
    private DateTimeOffset _nextMaintenanceRead;
    /// <summary>
    /// Gates the timer's sign-in retries. AutomaticSignInAsync moves it one minute ahead each time
    /// it starts.
    /// </summary>
    private DateTimeOffset _nextSignInRetry;
    /// <summary>
    /// Starts completed so the first maintenance read can begin. Reads are only started when this
    /// IsCompleted, so two never overlap.
    /// </summary>
    private Task _maintenanceRead = Task.CompletedTask;
    private HttpClient? _http;
    private Settings? _settings;
    private Authentication? _auth;
    private AgentRuntime? _runtime;
    private readonly WifiScanner _wifi = new();
    /// <summary>
    /// Cancelled only by the uninstall and maintenance stop paths. The sign-in and location-check
    /// token sources are linked to it.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private WindowsPermissionMonitor? _permissions;
    /// <summary>
    /// A fifteen-second poll that rechecks permissions in case Windows raises no change event.
    /// </summary>
    private readonly System.Windows.Forms.Timer _permissionRecheck = new() { Interval = 15_000 };
    /// <summary>
    /// Makes sure the foreground location check runs at most once per process.
    /// </summary>
    private bool _automaticLocationCheckAttempted;
    private bool _preferBrowserOnRecovery;
    /// <summary>
    /// A 0/1 flag that merges recheck requests. Any thread sets it with Interlocked; the posted
    /// callback clears it on the UI thread.
    /// </summary>
    private int _postedPermissionRecheck;
    private readonly InteractivePromptSchedule _prompts = new(new SystemClock());
    private AuthConfig? _interactiveConfig;
    private TraySignIn _signIn;
    /// <summary>
    /// Non-null while RunAsync runs an operation. Other code awaits its Task to wait until that
    /// operation ends.
    /// </summary>
    private TaskCompletionSource? _operation;
    private bool Busy => _operation is not null;
    private bool _collectorError;
    /// <summary>
    /// Environment.TickCount64 at the last update request, or null when none is outstanding.
    /// Refresh uses it to repeat automatic requests every ten minutes.
    /// </summary>
    private long? _updateRequested;
    /// <summary>
    /// The engine's LastSync value at the moment the collector error was latched. PanelContent
    /// compares later syncs against it.
    /// </summary>
    private DateTimeOffset? _collectorErrorSync;
    private bool _exiting;
    private bool _uninstallPrompt;
    private bool _permissionNotificationSent;
    /// <summary>
    /// The permission whose settings pane the current balloon opens when clicked. Null means a
    /// click does nothing.
    /// </summary>
    private PermissionKind? _permissionBalloonAction;
    private int _postedRefresh;
    private TrayState? _lastState;
    private readonly System.Windows.Forms.Timer _maintenance = new() { Interval = 2000 };
    /// <summary>
    /// A session whose expiry has been seen but not yet handled, with the time sign-in was lost.
    /// Handling waits until no operation is running.
    /// </summary>
    private (AuthSession Session, DateTimeOffset LostAt)? _expired;

    public TrayApplication(SessionLifetime sessionLifetime)
    {
        _sessionLifetime = sessionLifetime;
        _ = _dispatcher.Handle;
        _tray = new ShellTray(_icons.Get(TrayIconState.SignedOut, _trayDpi));
        // Post queues the flyout opening on the dispatcher's thread instead of running it inside
        // the shell callback.
        _tray.Invoked += (anchor, keyboard) => Post(() => OpenPanel(anchor, keyboard));
        _tray.Recreated += UpdateTrayDpi;
        // Once the balloon is dismissed, a later click must not open a settings pane.
        _tray.BalloonClosed += () => _permissionBalloonAction = null;
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnTrayDisplayChanged;
        _tray.BalloonClicked += async () =>
        {
            // The pattern copies the field and checks it for null in one step. Clearing the field
            // before the await stops a second click from opening the pane again.
            if (_permissionBalloonAction is not { } permission || _exiting) return;
            _permissionBalloonAction = null;
            try { await OpenPermissionSettingsAsync(permission).ConfigureAwait(true); }
            catch (Exception e) { DiagnosticLog.Write("permission-settings", e); }
        };
        _permissionRecheck.Tick += (_, _) => RecheckPermissions();
        UpdateTrayDpi();
        _maintenance.Tick += async (_, _) => await CheckMaintenanceAsync().ConfigureAwait(true);
        _maintenance.Start();

        // Settings and sign-in may wait for first-run installer secrets; never stall Explorer.
        _dispatcher.BeginInvoke(async () =>
        {
            // RunAsync catches and logs startup failures. Because the operation name is "startup",
            // it shows a balloon rather than a modal message box.
            await RunAsync("startup", InitializeAsync).ConfigureAwait(true);
            // Runtime work runs on background threads; trim transient startup allocations.
            if (!_exiting) WorkingSet.RequestTrim();
        });
    }

    /// <summary>
    /// If a flyout is already open it is reused and only brought forward; a new one is built only
    /// after the old one is disposed.
    /// </summary>
    private void OpenPanel(Rectangle anchor, bool keyboard)
    {
        if (_exiting) return;
        if (_panel is { IsDisposed: false } existing)
        {
            existing.SetKeyboardCues(keyboard);
            existing.Activate();
            return;
        }

        UpdateTrayDpi();
        // The flyout is built from a fresh content snapshot and placed relative to the click
        // anchor and the tray icon bounds.
        var panel = new TrayFlyout(PanelContent(), anchor, _tray.Bounds, keyboard);
        _panel = panel;
        panel.ActionRequested += async state =>
        {
            // Actions that legitimately outlast the click -- an interactive sign-in awaits for
            // minutes -- must not strand the panel in its action-pending state.
            if (_operation is { } inFlight) await inFlight.Task.ConfigureAwait(true);
            // Waiting first means the click normally runs instead of being dropped by RunAsync's
            // Busy check. RunAsync still skips the action if another operation started in the
            // meantime.
            await RunAsync("tray-action", () => RunPanelActionAsync(state)).ConfigureAwait(true);
            // RunAsync swallows failures, so this always runs and ends the flyout's pending state
            // even when the action failed.
            if (!panel.IsDisposed) panel.ActionFinished();
        };
        panel.UninstallRequested += RequestUninstall;
        panel.EscapeClosed += _tray.RestoreKeyboardFocus;
        panel.FormClosed += (_, _) =>
        {
            // Clears the field only if this flyout is still the current one; a newer flyout may
            // already have replaced it.
            if (ReferenceEquals(_panel, panel)) _panel = null;
            // The tooltip is blank while a flyout is open, so Refresh restores it once the flyout
            // closes.
            if (!_exiting) Refresh();
        };
        Refresh();
        panel.Show();
        panel.Activate();
        // Opening the flyout counts as a user gesture, a good moment to look at permissions again
        // without a busy loop.
        QueuePermissionRecheck();
    }

    private void RequestUninstall()
    {
        // The flag stops a second confirmation dialog from stacking on the modal one that is
        // already open.
        if (_exiting || _uninstallPrompt) return;
        // The signed management app owns uninstall. A newer tray from a cancelled or pending
        // update must not remove the older managed client out from under its replacement.
        if (!MaintenanceCompatibility.CanUninstall(Settings.Version, MaintenanceComponent.Version))
        {
            _panel?.Close();
            MessageBox.Show(
                "Update pending: uninstall is unavailable until Ethos finishes updating",
                "Ethos",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }
        _panel?.Close();
        _uninstallPrompt = true;
        try
        {
            using var dialog = Dialogs.Create("Uninstall Ethos", new Size(440, 145));
            dialog.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Text = "Remove Ethos and all of its data from this PC? Tracking stops and this is reported to your organisation."
            });
            var confirm = Dialogs.Button("Uninstall", DialogResult.OK);
            var cancel = Dialogs.Button("Cancel", DialogResult.Cancel);
            dialog.Controls.Add(Dialogs.Buttons(confirm, cancel));
            // Enter and Escape both act as Cancel, so only an explicit click on Uninstall confirms
            // removal; Cancel has the focus, since a focused button takes Enter.
            dialog.AcceptButton = cancel;
            dialog.CancelButton = cancel;
            dialog.ActiveControl = cancel;
            dialog.Shown += (_, _) => WindowsFlyout.RequestForeground(dialog.Handle);
            // Any result other than OK returns before anything is launched. The finally block
            // still clears the prompt flag.
            if (dialog.ShowDialog() != DialogResult.OK) return;
            // Thrown inside the try so the catch below shows this exact message to the user.
            if (!Program.IsManagedInstall)
                throw new InvalidOperationException("Ask IT to use the managed Ethos installer.");
            using var script = typeof(TrayApplication).Assembly.GetManifestResourceStream("Removal.launch.ps1");
            using var reader = new StreamReader(script!);
            // PowerShell's -EncodedCommand takes Base64 of UTF-16LE text, which is what
            // Encoding.Unicode produces, so the script needs no quoting on the command line.
            var encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(reader.ReadToEnd()));
            // The "runas" verb asks Windows for elevation and needs UseShellExecute to be true.
            // The process object is disposed straight away; the tray does not wait for the script.
            using var process = Process.Start(new ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"))
            {
                Arguments = "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded,
                WorkingDirectory = Environment.SystemDirectory,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            });
            // The server decides whether removal is official and exits only after the
            // request is signed. Staying alive keeps tokens, policy and sync usable.
        }
        catch (System.ComponentModel.Win32Exception native) when (native.NativeErrorCode == 1223) { }
        catch (Exception e)
        {
            // A Win32Exception with the native code filtered above is dropped without any message.
            // Every other failure is logged here, and only an InvalidOperationException has its
            // own text shown to the user.
            DiagnosticLog.Write("uninstall-launch", e);
            MessageBox.Show(
                e is InvalidOperationException ? e.Message : "Windows could not start the uninstaller.",
                "Uninstall Ethos",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
        finally
        {
            // Reset on every path, including the early return on Cancel, so later requests can
            // prompt again.
            _uninstallPrompt = false;
        }
    }

    /// <summary>
    /// Dispatches on the panel action. Cases with a when guard do nothing if the guard fails; for
    /// example, SignIn while a runtime exists is ignored.
    /// </summary>
    private async Task RunPanelActionAsync(TrayState state)
    {
        switch (state.Action)
        {
            case TrayAction.Resume:
                if (_runtime?.Engine is { } engine)
                {
                    // The collector-error latch is cleared before resuming, so the panel does not
                    // keep showing a failure from before the pause.
                    _collectorError = false;
                    // Task.Run keeps the engine call off the UI thread. ConfigureAwait(true)
                    // brings the continuation back to it, where the tray state is kept.
                    await Task.Run(engine.Resume).ConfigureAwait(true);
                }
                break;
            case TrayAction.Pause:
                if (_runtime?.Engine is { } live)
                    await Task.Run(live.Pause).ConfigureAwait(true);
                break;
            case TrayAction.OpenSettings when state.SettingsFor is { } permission:
                _panel?.Close();
                await OpenPermissionSettingsAsync(permission).ConfigureAwait(true);
                break;
            case TrayAction.Update when _runtime is { } runtime:
                await RequestUpdateAsync(runtime, true).ConfigureAwait(true);
                break;
            case TrayAction.SignIn when _interactiveConfig is { } config
                && _runtime is null:
                _panel?.Close();
                // Passes userInitiated true to the prompt schedule and uses the cached
                // Authentication, creating it on first use.
                await TryInteractiveAsync(GetAuthentication(), config, true).ConfigureAwait(true);
                break;
        }
    }

    private async Task RequestUpdateAsync(AgentRuntime runtime, bool userInitiated)
    {
        // Stamped before the managed-install check, so a developer install also counts as
        // requested and Refresh will not repeat the request for ten minutes.
        _updateRequested = Environment.TickCount64;
        if (!Program.IsManagedInstall)
        {
            if (userInitiated)
            {
                _tray.ShowBalloon(
                    "Ethos",
                    "This developer install has no updater. Run the latest Ethos installer.",
                    true);
            }
            return;
        }
        try
        {
            // The update flag is set first. A non-forced token fetch on a worker thread follows
            // it, and any failure of that fetch is reported as a failed request.
            runtime.Session.RequestUpdateCheck();
            await Task.Run(() => runtime.Session.GetAccessTokenAsync(false, _lifetime.Token)).ConfigureAwait(true);
            DiagnosticLog.Info("update-request " + (userInitiated ? "user" : "automatic"));
            if (userInitiated)
                _tray.ShowBalloon("Ethos", "Update requested. Ethos restarts by itself in a minute or two, then tracking resumes.", false);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // OutOfMemoryException is excluded by the filter and propagates; everything else is
            // logged, and only a user-initiated request shows a balloon.
            DiagnosticLog.Write("update-request", e);
            if (userInitiated)
                _tray.ShowBalloon("Ethos", "Could not request the update. It will be retried automatically.", true);
        }
    }

    private void OnTrayDisplayChanged(object? sender, EventArgs args) => Post(UpdateTrayDpi);

    private void UpdateTrayDpi()
    {
        // Falls back from the tray bounds to the primary screen, and then to a 1×1 rectangle at
        // the origin, so MonitorDpi always receives a rectangle.
        _trayDpi = WindowsFlyout.MonitorDpi(_tray.Bounds() ?? Screen.PrimaryScreen?.Bounds ?? new Rectangle(0, 0, 1, 1));
        Refresh();
    }

    private async Task InitializeAsync()
    {
        try
        {
            // Only IO, access and security failures are logged and ignored here. Any other
            // exception ends startup and reaches RunAsync.
            Settings.ClearLegacyStartup();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            DiagnosticLog.Write("legacy-startup", e);
        }
        // Started is logged even if LoadSettings throws, with a null URL in that case.
        try { LoadSettings(); } finally { DiagnosticLog.Started(_settings?.ApiBaseUrl); }
        if (Program.IsManagedInstall)
            WindowsLocationAccess.InitializeCurrentUser();
        StartPermissionMonitor();
        // Readiness is marked after the permission monitor starts but before sign-in, which can
        // wait for a long time.
        _sessionLifetime.MarkReady();
        Refresh();
        await AutomaticSignInAsync().ConfigureAwait(true);
    }

    private void LoadSettings()
    {
        // Idempotent: settings are loaded once per process. Placeholder settings put the tray in
        // SetupNeeded, and AutomaticSignInAsync then returns at once.
        if (_settings is not null) return;
        _settings = Settings.Load();
        if (_settings.IsPlaceholder) _signIn = TraySignIn.SetupNeeded;
    }

    /// <summary>
    /// Creates the client on first use and keeps it: redirects off, a 12-second timeout, and the
    /// configured API base address. _settings must already be loaded. Dispose releases the
    /// HttpClient.
    /// </summary>
    private Authentication GetAuthentication() => _auth ??= new Authentication(
        _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        { BaseAddress = _settings!.ApiBaseUrl, Timeout = TimeSpan.FromSeconds(12) },
        _settings);

    private async Task AutomaticSignInAsync()
    {
        // Set before the early returns, so every call, even one that does nothing, pushes the next
        // timer retry one minute out.
        _nextSignInRetry = DateTimeOffset.UtcNow.AddMinutes(1);
        if (_settings is null || _settings.IsPlaceholder || _exiting || _runtime is not null) return;
        var auth = GetAuthentication();
        var token = _lifetime.Token;
        AuthConfig config;
        bool reachable;
        // The when filter means that once the lifetime is cancelled, the exception is not recorded
        // as a sign-in failure and passes up to the caller instead.
        try { (config, reachable) = await auth.GetAutomaticConfigAsync(token).ConfigureAwait(true); }
        catch (Exception e) when (!token.IsCancellationRequested)
        {
            NoteSignInFailure(e, false);
            return;
        }

        try
        {
            // The silent attempt runs on a worker thread. A null result means there is no cached
            // account, so the code falls through to the interactive path.
            if (await Task.Run(() => auth.TrySilentAsync(config, token), token).ConfigureAwait(true) is { } session)
            {
                await StartRuntimeAsync(session).ConfigureAwait(true);
                return;
            }
        }
        catch (Exception e) when (!token.IsCancellationRequested)
        {
            NoteSignInFailure(e, false);
            // Network and timeout failures end the attempt here. Other silent failures still go on
            // to the interactive prompt below.
            if (e is HttpRequestException or TaskCanceledException) return;
        }
        // The configuration was fetched but the service was reported unreachable, so the tray
        // waits for the next timer retry instead of prompting.
        if (!reachable)
        {
            _signIn = TraySignIn.Offline;
            return;
        }

        // Keeping the config enables the panel's SignIn action. It also makes timer retries wait
        // for the schedule's AutomaticDue.
        _interactiveConfig = config;
        if (_runtime is null) _signIn = TraySignIn.NeedsInteraction;
        // A mid-flight exit, blocking or not, must not fire one last interactive prompt into
        // a process that is already surrendering.
        if (!_exiting && !token.IsCancellationRequested)
            await TryInteractiveAsync(auth, config, false).ConfigureAwait(true);
    }

    private async Task TryInteractiveAsync(Authentication auth, AuthConfig config, bool userInitiated)
    {
        // The schedule may refuse, for example an automatic prompt that is not yet due. In that
        // case nothing changes and no status is touched.
        if (!_prompts.TryBegin(userInitiated)) return;
        // Shows the automatic-sign-in state while the prompt is pending. The finally block falls
        // back to NeedsInteraction if no runtime results.
        _signIn = TraySignIn.Automatic;
        Refresh();
        try { await ShowInteractiveAsync(auth, config).ConfigureAwait(true); }
        catch (Exception e) when (!_lifetime.IsCancellationRequested)
        {
            var cancelled = Authentication.WasCancelled(e);
            if (!cancelled) _preferBrowserOnRecovery = false;
            NoteSignInFailure(e, !cancelled); // a user cancellation is a choice, not an error
        }
        finally
        {
            // Tells the schedule whether the attempt produced a running runtime.
            _prompts.Complete(_runtime is not null);
            if (_runtime is null && !_exiting) _signIn = TraySignIn.NeedsInteraction;
        }
    }

    private void NoteSignInFailure(Exception exception, bool showDialog)
    {
        // Logs the inner exception when a SignInException carries one, so the root cause reaches
        // the diagnostic log.
        DiagnosticLog.Write("sign-in", exception is SignInException { InnerException: { } detail } ? detail : exception);
        // An interactive configuration still present means the failure came after the query
        // succeeded and inside the prompt or token exchange -- the account or network -- not
        // from the endpoint. Without this, any interactive sign-in failure on plain http:// is
        // shown as an HTTPS problem, which is true for none of them: on a site deploying over
        // http://, an unreachable server read as an HTTPS error with its own remedy.
        _signIn = exception switch
        {
            SignInException when _interactiveConfig is null && _settings?.ApiBaseUrl.Scheme == Uri.UriSchemeHttp => TraySignIn.HttpsRequired,
            InvalidDataException when _interactiveConfig is null => TraySignIn.SetupNeeded,
            _ => _interactiveConfig is null ? TraySignIn.Offline : TraySignIn.NeedsInteraction
        };
        // Automatic attempts pass false and stay silent. No modal box is opened once shutdown has
        // begun.
        if (showDialog && !_exiting)
            MessageBox.Show(Authentication.DescribeFailure(exception), "Ethos sign-in", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope",
        Justification = "The sign-in cancellation source and foreground scheduler are disposed because Ownership transfers to tracking or fails.")]
    private async Task ShowInteractiveAsync(Authentication auth, AuthConfig config)
    {
        // Stops before building any UI if shutdown has already begun.
        _lifetime.Token.ThrowIfCancellationRequested();
        // Development mode asks for an email address. A null answer means the user dismissed the
        // request, which ends sign-in quietly with no failure recorded.
        var email = config.Mode == AuthMode.Development ? Dialogs.DevEmail() : null;
        if (config.Mode == AuthMode.Development && email is null) return;
        using var dialog = Dialogs.Create("Sign in to Ethos", new Size(420, 122));
        dialog.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = config.Mode == AuthMode.Development
                ? "Signing in to the development server…"
                : "Complete sign-in in Windows or in your default browser."
        });
        // Linked to the lifetime, so either shutdown or closing the dialog cancels the pending
        // sign-in call.
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var cancelButton = Dialogs.Button("Cancel", DialogResult.None);
        // Close raises FormClosing, and that handler cancels the token; the button needs no logic
        // of its own.
        cancelButton.Click += (_, _) => dialog.Close();
        dialog.Controls.Add(Dialogs.Buttons(cancelButton));
        // Tearing the prompt down must release the service call it is blocked in, whether
        // the patient user clicked Cancel or closed the window -- not strand the call.
        dialog.FormClosing += (_, _) => cancel.Cancel();
        // Drops TopMost half a second after the dialog is raised, so it does not stay above every
        // other window.
        using var foreground = new System.Windows.Forms.Timer { Interval = 500 };
        foreground.Tick += (_, _) =>
        {
            foreground.Stop();
            if (!dialog.IsDisposed) dialog.TopMost = false;
        };
        try
        {
            // The dialog appears only when SignInAsync calls this delegate for a parent window
            // handle. If the token is already cancelled, it throws instead of showing anything.
            var session = await auth.SignInAsync(config, email, () =>
            {
                cancel.Token.ThrowIfCancellationRequested();
                // WAM can host its own window; bring both above unrelated foreground windows
                // until this prompt is dismissed, then relinquish the topmost request.
                dialog.TopMost = true;
                dialog.Show();
                dialog.Activate();
                WindowsFlyout.RequestForeground(dialog.Handle);
                foreground.Start();
                return dialog.Handle;
            }, cancel.Token, _preferBrowserOnRecovery).ConfigureAwait(true);
            // The call may have succeeded just as the user cancelled. The new session is then
            // disposed instead of being started.
            if (cancel.IsCancellationRequested)
            {
                session.Dispose();
                return;
            }
            await StartRuntimeAsync(session).ConfigureAwait(true);
            // Trims the working set after tracking starts, as is done after startup.
            WorkingSet.RequestTrim();
        }
        // The ceremony -- WAM, browser, token acquisition -- has no client deadline: a slow
        // corporate network must never be outrun by a constant. Patience ends only on the
        // user's own choice, which closes the prompt and cancels the call it is blocked in;
        // only that cancellation is the user's. Anything else -- our own deadline included --
        // is a real failure the tray must report, not swallow into a silent offline.
        catch (OperationCanceledException) when (cancel.IsCancellationRequested && !_lifetime.IsCancellationRequested)
        {
            // Only browser mode records the cancellation as a status message. Other modes leave
            // the status to the finally block in TryInteractiveAsync.
            if (_preferBrowserOnRecovery)
                NoteSignInFailure(new SignInException("Microsoft sign-in was cancelled. Tracking is off until you sign in.", null), false);
        }
        finally
        {
            // Closing raises FormClosing, which cancels the linked source. By this point the
            // sign-in call has already returned.
            dialog.Close();
        }
    }

    /// <summary>
    /// Takes ownership of the session: if anything fails, the session or the runtime holding it is
    /// disposed before the exception is rethrown.
    /// </summary>
    private async Task StartRuntimeAsync(AuthSession session)
    {
        // The session is recorded for uninstall reporting before anything can fail.
        _auth?.RememberUninstallToken(session);
        // These read-only access probes let an already-denied Windows permission appear in
        // the very first activation report.
        AgentRuntime? runtime = null;
        try
        {
            // Copied to a local before the recheck and the worker lambda, so the worker uses this
            // monitor instance.
            var permissions = _permissions;
            RecheckPermissions();
            // The runtime is created on a worker thread and receives the lifetime token, so
            // shutdown can cancel creation.
            runtime = await Task.Run(() => AgentRuntime.CreateAsync(session, _settings!, _wifi, permissions, _sessionLifetime.Unexpected, _lifetime.Token)).ConfigureAwait(true);
            permissions!.Refresh();
            // Fields are set on the UI thread after the await returns, and before the event
            // handlers are attached.
            _runtime = runtime;
            _preferBrowserOnRecovery = false;
            _collectorError = false;
            _interactiveConfig = null;
            _signIn = TraySignIn.Automatic;
            runtime.Engine.StatusChanged += QueueRefresh;
            runtime.Engine.BackgroundError += CollectorFailed;
            session.Expired += AuthExpired;
            // Saving the session, importing maintenance events, starting the engine and marking
            // the session reported all run off the UI thread. A cancellation check comes first, so
            // shutdown stops a start that has not yet begun.
            await Task.Run(() =>
            {
                _lifetime.Token.ThrowIfCancellationRequested();
                Authentication.Save(session);
                runtime.ImportMaintenanceEvents();
                runtime.Start();
                _sessionLifetime.MarkReported();
            }).ConfigureAwait(true);
        }
        catch
        {
            // Once created, the runtime owns the session, so only one of the two is disposed: the
            // runtime if it exists, otherwise the bare session.
            _runtime = null;
            if (runtime is not null)
                await Task.Run(async () => await runtime.DisposeAsync().ConfigureAwait(false)).ConfigureAwait(true);
            else session.Dispose();
            throw;
        }
    }

    private async Task StopRuntimeAsync(bool signOut, DateTimeOffset? authLostAt = null)
    {
        // Does nothing when no runtime exists, so stop paths can call it without checking first.
        if (_runtime is not { } runtime) return;
        _auth?.RememberUninstallToken(runtime.Session);
        // Unsubscribed first, so a session that is being stopped cannot trigger another expiry.
        runtime.Session.Expired -= AuthExpired;
        try
        {
            await Task.Run(async () =>
            {
                // Sign-out runs only when requested; disposal always runs, even if sign-out
                // throws.
                try { if (signOut) await runtime.Engine.SignOutAsync(authLostAt).ConfigureAwait(false); }
                finally { await runtime.DisposeAsync().ConfigureAwait(false); }
            }).ConfigureAwait(true);
        }
        finally
        {
            // The runtime is no longer running even if the interactive sign-out
            // network call failed after authenticating.
            _runtime = null;
            // The collector-error latch belonged to the stopped runtime and must not carry over to
            // the next one.
            _collectorError = false;
        }
    }

    /// <summary>
    /// Reads _runtime once, starts the sign-out without awaiting it, and leaves the rest to a
    /// callback posted to the UI thread.
    /// </summary>
    private void AuthExpired(DateTimeOffset lostAt)
    {
        var runtime = _runtime;
        if (runtime is null) return;
        try { _ = runtime.Engine.SignOutAsync(lostAt); }
        catch (Exception exception) { DiagnosticLog.Write("auth-lost", exception); }
        // The gap is settled eagerly above -- later ticks inside the token cache window must
        // emit nothing -- but the lifecycle is handled only once no other operation is using
        // the runtime, never out from under it or ahead of a queued sign-out.
        Post(async () =>
        {
            // The post may run after another session has replaced this one, or after shutdown
            // began; either case is ignored.
            if (!ReferenceEquals(_runtime?.Session, runtime.Session) || _exiting) return;
            _expired = (runtime.Session, lostAt);
            // When another operation is running, the code after RunAsync's finally block notices
            // _expired and calls ExpireAsync later.
            if (!Busy) await ExpireAsync().ConfigureAwait(true);
        });
    }

    private Task ExpireAsync() => RunAsync("session-expired", async () =>
    {
        // Checked again because the runtime may have changed since the expiry was recorded; the
        // field is cleared so the expiry is handled once.
        if (_expired is not { } expired || !ReferenceEquals(_runtime?.Session, expired.Session)) return;
        _expired = null;
        // A persistent sign-in can only have ended in a Microsoft surface, which the user may
        // sever at the browser: that host must re-authenticate through one, not loop here.
        _preferBrowserOnRecovery = expired.Session.Browser;
        await StopRuntimeAsync(true, expired.LostAt).ConfigureAwait(true);
        // A pending permission balloon takes priority, so the expiry notice does not replace it.
        if (_permissionBalloonAction is null)
            _tray.ShowBalloon("Ethos", "Sign-in expired. Tracking is off while Ethos reconnects.", true);
        // Tries silent sign-in again at once, inside the same RunAsync operation, so the timer
        // cannot start a second attempt.
        await AutomaticSignInAsync().ConfigureAwait(true);
    });

    private void StartPermissionMonitor()
    {
        // Every change event from the monitor goes through QueuePermissionRecheck, which merges
        // bursts into one recheck.
        _permissions = new WindowsPermissionMonitor();
        _permissions.WindowsChanged += QueuePermissionRecheck;
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += OnWindowsPreferenceChanged;
        _permissionRecheck.Start();
        RecheckPermissions();
    }

    private void OnWindowsPreferenceChanged(object? sender, Microsoft.Win32.UserPreferenceChangedEventArgs args)
        => QueuePermissionRecheck();

    private void QueuePermissionRecheck()
    {
        // Example: three WindowsChanged events arrive before the dispatcher runs. Only the first
        // posts, and one recheck runs for all three.
        if (Interlocked.Exchange(ref _postedPermissionRecheck, 1) != 0) return;
        Post(() =>
        {
            // Cleared before the recheck runs, so an event raised during the recheck posts another
            // one instead of being lost.
            Volatile.Write(ref _postedPermissionRecheck, 0);
            RecheckPermissions();
        });
    }

    private void RecheckPermissions()
    {
        // Does nothing once shutdown has begun or before StartPermissionMonitor has created the
        // monitor.
        if (_exiting || _permissions is not { } permissions) return;
        // Captured before Refresh so the code can detect a transition into Allowed.
        var previousLocation = permissions.LocationState;
        permissions.Refresh();
        // One foreground-only, one-time check: a user at the PC is engaged, so the grant
        // surfaces close to the event that produced it instead of at the next collection.
        if (!_automaticLocationCheckAttempted && permissions.Location.IsPromptRequired())
        {
            _automaticLocationCheckAttempted = true;
            // An invisible Form.Show is flaky: Windows decides whether the prompt may take the
            // foreground from its Activated handler, and a shown-while-hidden window may never get
            // one. A zero-size window works independently only while a fresh tray gesture still
            // grants foreground rights; after the menu has closed, the prompt can become a
            // taskbar thumbnail that no single re-entry reliably lifts. Keep an explicit,
            // sizeable check window until the OS records a decision, while still limiting
            // rechecks to foreground transitions.
            CheckLocationInForeground(permissions);
            // The answer can have arrived synchronously (already granted). Read it back now so
            // the flyout never opens on a stale "permission pending" while tracking is healthy.
            permissions.Refresh();
        }
        // A user may remove pending consent and grant it in Windows settings. This one promotion
        // is deliberately tied to the transition, never repeated as an unwanted timer loop.
        if (previousLocation is not LocationAccessState.Allowed
            && permissions.LocationState == LocationAccessState.Allowed)
            _runtime?.Engine.LocateNow();
        // Refresh redraws the icon and flyout from the permission state just read.
        Refresh();
    }

    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope",
        Justification = "The form, deadline and foreground timer are owned and disposed by ShowDialog's bounded native message loop.")]
    private void CheckLocationInForeground(WindowsPermissionMonitor permissions)
    {
        // Blocks in ShowDialog's modal loop. Once the window is shown, the request is capped at
        // eight seconds, and the window closes itself when the request ends.
        using var form = Dialogs.Create("Ethos", new Size(330, 105));
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        form.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "Checking Windows location access…" });
        form.FormClosing += (_, _) => deadline.Cancel();
        form.Shown += async (_, _) =>
        {
            // The eight-second limit starts only when the window is actually shown, not while it
            // is being created.
            deadline.CancelAfter(TimeSpan.FromSeconds(8));
            try { await permissions.RequestLocationAsync(deadline.Token, false).ConfigureAwait(true); }
            catch (OperationCanceledException) when (deadline.IsCancellationRequested) { }
            catch (Exception e) { DiagnosticLog.Write("location-access-check", e); }
            finally { if (!form.IsDisposed) form.Close(); }
        };
        form.ShowDialog();
    }

    /// <summary>
    /// Synchronous: opens the camera privacy pane for Camera and the location pane for every other
    /// kind, then returns a completed task.
    /// </summary>
    private static Task OpenPermissionSettingsAsync(PermissionKind permission)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = permission == PermissionKind.Camera
                ? "ms-settings:privacy-webcam"
                : "ms-settings:privacy-location",
            UseShellExecute = true
        })?.Dispose();
        return Task.CompletedTask;
    }

    private async Task CheckMaintenanceAsync()
    {
        if (_exiting) return;
        // The uninstall marker is checked before the maintenance marker, so uninstall wins when
        // both files exist.
        var request = Path.Combine(ManagedFiles.InstallRoot, "uninstall.request");
        if (Program.IsManagedInstall && File.Exists(request))
        {
            await StopForUninstallAsync(request).ConfigureAwait(true);
            return;
        }
        if (Program.IsManagedInstall && File.Exists(Path.Combine(ManagedFiles.InstallRoot, "maintenance.stop")))
        {
            await StopForMaintenanceAsync().ConfigureAwait(true);
            return;
        }
        var now = DateTimeOffset.UtcNow;
        // Example: a tick at time t starts a read and schedules the next for t+20s. Ticks every
        // two seconds are skipped until then, and a read that runs longer than 20 seconds also
        // delays the next one.
        if (_runtime is { } activeRuntime && now >= _nextMaintenanceRead && _maintenanceRead.IsCompleted)
        {
            _nextMaintenanceRead = now.AddSeconds(20);
            _maintenanceRead = Task.Run(() =>
            {
                try { activeRuntime.ImportMaintenanceEvents(); }
                catch (Exception e) { DiagnosticLog.Write("maintenance-events", e); }
            });
        }
        // Never begin another token acquisition on the timer while any operation owns the provider.
        if (_runtime is null && !Busy && now >= _nextSignInRetry && (_interactiveConfig is null || _prompts.AutomaticDue))
        {
            // Retries only when no runtime or operation exists and the one-minute gate has passed.
            // Once an interactive config exists, the schedule's AutomaticDue must also allow it.
            await RunAsync("automatic-sign-in", AutomaticSignInAsync).ConfigureAwait(true);
        }
    }

    private async Task StopForUninstallAsync(string request)
    {
        // _exiting is set first, so RunAsync refuses new operations and the later handlers return
        // early.
        _exiting = true;
        _sessionLifetime.MarkNormal();
        _lifetime.Cancel();
        // ToArray copies the collection, because closing a form removes it from OpenForms during
        // the loop.
        foreach (var form in Application.OpenForms.Cast<Form>().ToArray()) form.Close();
        try
        {
            var now = DateTimeOffset.UtcNow;
            // The marker file holds a deadline. Example: a deadline 4s away gives a 4000 ms
            // budget, 30s away is clamped to 10000 ms, and a past or unreadable deadline gives
            // zero.
            var deadline = DateTimeOffset.TryParse(File.ReadAllText(request), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var parsed) ? parsed : now;
            using var budget = new CancellationTokenSource(TimeSpan.FromMilliseconds(Math.Clamp((deadline - now).TotalMilliseconds, 0, 10000)));
            if (_runtime is { } runtime)
            {
                // Keep the token held while the tombstone is queued, then cancel a token
                // acquisition still blocked on a broker or network. The offline manager retries.
                runtime.Session.BeginUninstall();
                // Without a cached token there is nothing quick to send, so the budget is
                // cancelled at once instead of waiting on token acquisition.
                if (runtime.Session.CachedToken is null) budget.Cancel();
                await Task.Run(() => runtime.Engine.UninstallAsync(_sessionLifetime.IsUserAdministrator, budget.Token)).ConfigureAwait(true);
            }
            // A too-late or out-of-date install still needs an honest result when no
            // current runtime exists. Otherwise a blocked old client can look invincible.
            else if (_settings is { IsPlaceholder: false })
            {
                // WaitAsync ends the wait when the budget runs out, whether or not the report call
                // itself honours the token.
                await Task.Run(() => GetAuthentication().ReportUninstallWithoutRuntimeAsync(
                    _sessionLifetime.IsUserAdministrator, budget.Token)).WaitAsync(budget.Token).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { DiagnosticLog.Write("uninstall-report", exception); }
        // A three-second budget covers both the runtime stop and the broker cleanup. ExitThread
        // runs in the finally block whatever happens.
        try
        {
            using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await StopRuntimeAsync(false).WaitAsync(cleanup.Token).ConfigureAwait(true);
            if (_auth is { } authentication)
                await Task.Run(() => authentication.RemoveBrokerBindingsAsync(cleanup.Token))
                    .WaitAsync(cleanup.Token).ConfigureAwait(true);
        }
        catch (Exception e) { DiagnosticLog.Write("uninstall-broker", e); }
        finally { ExitThread(); }
    }

    /// <summary>
    /// Unlike uninstall, this path waits for any running operation with no time limit, and it stops
    /// the runtime without signing out.
    /// </summary>
    private async Task StopForMaintenanceAsync()
    {
        _exiting = true;
        _sessionLifetime.MarkNormal();
        try
        {
            _lifetime.Cancel();
            foreach (var form in Application.OpenForms.Cast<Form>().ToArray()) form.Close();
            if (_operation is { } inFlight) await inFlight.Task.ConfigureAwait(true);
            await StopRuntimeAsync(false).ConfigureAwait(true);
        }
        catch (Exception e) { DiagnosticLog.Write("maintenance-stop", e); }
        finally { ExitThread(); }
    }

    /// <summary>
    /// Runs one named operation at a time; a call made while Busy or exiting is dropped, not
    /// queued. Cancellations are swallowed, and other failures update the status, are logged and
    /// are reported to the user.
    /// </summary>
    private async Task RunAsync(string operation, Func<Task> action)
    {
        if (Busy || _exiting) return;
        // With RunContinuationsAsynchronously, code awaiting this task does not run inline inside
        // SetResult in the finally block.
        var completion = new TaskCompletionSource(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        _operation = completion;
        try
        {
            Refresh();
            await action().ConfigureAwait(true);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            // With no runtime, the status falls back to SetupNeeded if settings never loaded,
            // otherwise to Offline.
            if (_runtime is null)
                _signIn = _settings is null ? TraySignIn.SetupNeeded : TraySignIn.Offline;
            DiagnosticLog.Write(operation, exception);
            if (!_exiting)
            {
                // Startup failures show a balloon, unless a permission balloon is pending.
                // Failures of later actions show a modal error box.
                if (operation == "startup")
                {
                    if (_permissionBalloonAction is null)
                        _tray.ShowBalloon("Ethos", "Setup or sign-in could not complete. Tracking is off.", true);
                }
                else
                {
                    MessageBox.Show(
                        "Ethos could not complete this action. Contact your IT team for diagnostic details.",
                        "Ethos",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            }
        }
        finally
        {
            // Cleared before SetResult, so anything awaiting the task sees Busy as false. The
            // pending-expiry check after this block can then start its own operation.
            _operation = null;
            completion.SetResult();
            if (!_exiting) Refresh();
        }

        // Expiry can resolve while another operation is using the session. Start the only
        // unrestricted interactive prompt after that operation has given control back.
        if (!_exiting && _expired is { } expired && ReferenceEquals(expired.Session, _runtime?.Session)) await ExpireAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// May be called on the collector's thread. The failure is logged there, and the latch is set
    /// on the UI thread only while a runtime exists.
    /// </summary>
    private void CollectorFailed(Exception ex)
    {
        DiagnosticLog.Write("tracker", ex);
        Post(() =>
        {
            if (_runtime is null) return;
            _collectorError = true;
            // Records the sync time so PanelContent can clear the latch once CollectorErrorStands
            // says a later sync has carried the failure.
            _collectorErrorSync = _runtime.Engine.Status.LastSync;
            Refresh();
        });
    }

    private void QueueRefresh()
    {
        // Uses the same 0/1 flag as QueuePermissionRecheck, so a burst of StatusChanged events
        // causes one Refresh.
        if (Interlocked.Exchange(ref _postedRefresh, 1) != 0) return;
        Post(() =>
        {
            Volatile.Write(ref _postedRefresh, 0);
            Refresh();
        });
    }

    private void Post(Action action)
    {
        // BeginInvoke throws InvalidOperationException once the control's handle no longer exists;
        // posts made after disposal are dropped.
        try { _dispatcher.BeginInvoke(action); }
        catch (InvalidOperationException) { }
    }

    private TrayPanelContent PanelContent()
    {
        // With no runtime this uses a default status, so the counters read as empty.
        var status = _runtime?.Engine.Status ?? default;
        // Counts as linked only with a runtime whose state is not PendingReview. Only then is the
        // account email shown.
        var linked = _runtime is not null && status.State != TrackingState.PendingReview;
        // The latch is posted by the collector thread: drop it once the sync journal has carried
        // the same failure to the panel, so the verdict neither lingers nor pre-empts a timer.
        if (_collectorError && !TrayState.CollectorErrorStands(_collectorErrorSync, status.LastSync))
            _collectorError = false;
        var collectorFailure = _collectorError
            || status.LastPresenceResult == PresenceResult.CollectorException;
        return new TrayPanelContent(
            TrayState.From(linked, status, collectorFailure,
                _exiting && !status.Collecting, _signIn),
            linked ? _runtime!.Session.Profile.Email : null,
            status.TodayCountedSeconds,
            status.CurrentPlace?.Name);
    }

    private void Refresh()
    {
        var content = PanelContent();
        var state = content.State;
        // The tooltip stays empty while the flyout is open. With no account, Tooltip receives null
        // instead of the counted seconds.
        var tooltip = _panel is { IsDisposed: false } ? "" : state.Tooltip(content.Account is null ? null : content.CountedSeconds);
        // The last argument is true only when the state label differs from the last one applied.
        _tray.Set(_icons.Get(state.Icon, _trayDpi), tooltip,
            _lastState?.Label != state.Label);
        _panel?.UpdateContent(content);

        // End a manual check once an update has gone away, or stopped trying since.
        if (state.Action != TrayAction.Update) _updateRequested = null;
        else if (!_exiting
            && _runtime is { } runtime
            && (_updateRequested is not { } sinceRequested || Environment.TickCount64 - sinceRequested >= 600_000))
        {
            // A bounded background request; never block the shell on signing or network I/O.
            var firstRequest = _updateRequested is null;
            // RequestUpdateAsync stamps _updateRequested before its first await, so later Refresh
            // calls see it. Example: first Update state with no stamp, a request and the balloon;
            // 300000 ms later, nothing; at 600000 ms or more, another request with no balloon.
            _ = RequestUpdateAsync(runtime, false);
            if (firstRequest)
                _tray.ShowBalloon(
                    "Ethos",
                    "A required update is installing. Tracking is off until it finishes.",
                    true);
        }

        // Blocked-state notices are handled below with their own one-time balloon, so the general
        // icon-change balloon skips them.
        var blocked = state.Icon == TrayIconState.Blocked;
        if (_lastState != state)
        {
            // The icon-change balloon needs a real icon change, no pending permission balloon, a
            // signed-in account and no open flyout.
            if (_lastState is { } last && last.Icon != state.Icon && !blocked
                && _permissionBalloonAction is null && content.Account is not null
                && _panel is not { IsDisposed: false })
                _tray.ShowBalloon("Ethos", state.Label, state.Icon == TrayIconState.Error);
            _lastState = state;
        }
        if (!blocked)
        {
            // Leaving the blocked state re-arms the one-time permission balloon and disables any
            // stale click target.
            _permissionNotificationSent = false;
            _permissionBalloonAction = null;
            return;
        }
        // Only point at a pane we actually have a setting for: for any other blocked cause the
        // remedy lies elsewhere and is already named by the panel and the tooltip.
        if (!_exiting && state.SettingsFor is { } permission)
        {
            // The permission balloon is shown once per stretch of blocked state; later refreshes
            // only keep the click target current.
            if (!_permissionNotificationSent)
            {
                _permissionNotificationSent = true;
                _permissionBalloonAction = permission;
                _tray.ShowBalloon("Ethos", state.Label + ". Click to open Windows settings.", true);
            }
            // A later transition within the same permission (consent pending -> declined) must
            // repoint the click, or it opens the pane of a permission that is no longer blocked.
            else if (_permissionBalloonAction is not null) _permissionBalloonAction = permission;
        }
    }

    /// <summary>
    /// Timers are disposed first so no tick runs during teardown. Handlers on the static
    /// SystemEvents are removed, since those events would otherwise keep this object reachable.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _maintenance.Dispose();
            _permissionRecheck.Dispose();
            if (_permissions is not null)
            {
                Microsoft.Win32.SystemEvents.UserPreferenceChanged -= OnWindowsPreferenceChanged;
                _permissions.WindowsChanged -= QueuePermissionRecheck;
                _permissions.Dispose();
            }
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnTrayDisplayChanged;
            _panel?.Close();
            _tray.Dispose();
            _icons.Dispose();
            _dispatcher.Dispose();
            _http?.Dispose();
            _lifetime.Dispose();
        }
        base.Dispose(disposing);
    }
}
