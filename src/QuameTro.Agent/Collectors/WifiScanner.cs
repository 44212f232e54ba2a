/*
 * Collects nearby Wi-Fi access points for a location fingerprint. One semaphore lets only one read
 * run at a time, so the shared active-scan and fallback timestamps are only touched by one caller.
 * Every public entry goes into ReadAsync, which checks adapters and location access and then takes
 * one of two paths: the enrollment path on a single adapter, or a scan of every interface whose
 * radio is not off. Active scans are rate-limited by the shared timestamps and bounded by
 * notification waits of four seconds, after which the cached BSS lists are read and normalized.
 * When few access points are seen, parsed netsh output is merged in.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.NetworkInformation;
using QuameTro.Agent.Native;
using QuameTro.Agent.Pure;
using QuameTro.Core.Platform;
using QuameTro.Core.Location;
using static QuameTro.Agent.Native.Wlan;

namespace QuameTro.Agent.Collectors;

internal sealed class WifiScanner : IWifiScanner
{
    /// <summary>
    /// Guards _lastActiveScan and _lastFallback, which are read and written across awaits inside
    /// the locked section.
    /// </summary>
    private readonly SemaphoreSlim _serial = new(1, 1);
    /// <summary>
    /// Stopwatch timestamp shared by the monitor, verification and enrollment paths; null means
    /// never, so the first request is always due.
    /// </summary>
    private long? _lastActiveScan;
    private long? _lastFallback;

    public ValueTask<WifiScan> ScanAsync(CancellationToken cancellationToken) =>
        ScanAsync(WifiScanPurpose.Monitor, cancellationToken);

    public ValueTask<WifiScan> ScanAsync(WifiScanPurpose purpose, CancellationToken token) =>
        ReadAsync(purpose, null, token);

    public ValueTask<WifiScan> ScanEnrollmentAsync(WifiScan start, CancellationToken token) =>
        ReadAsync(WifiScanPurpose.Enrollment, start, token);

    private async ValueTask<WifiScan> ReadAsync(
        WifiScanPurpose purpose,
        WifiScan? start,
        CancellationToken token)
    {
        // The wait observes the token, so a cancelled caller never acquires the semaphore; release
        // happens only in the finally below.
        await _serial.WaitAsync(token).ConfigureAwait(false);
        try
        {
            token.ThrowIfCancellationRequested();
            using var client = Wlan.Open();
        // Without a Native Wifi client the interface list is empty, and only NetworkInterface
        // adapters decide whether anything is present.
        var interfaces = client is null ? [] : Wlan.InterfaceStates(client);
        var adapters = NetworkInterface
            .GetAllNetworkInterfaces()
            .Where(adapter => adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
            .ToArray();
        if (interfaces.Length == 0 && adapters.Length == 0)
        {
            return new WifiScan([], WifiRadioState.NoAdapter);
        }
        // On Windows builds 10.0.26100 and later, disabled location access returns an empty
        // LocationDisabled scan before any radio is queried.
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 26100) &&
            WindowsLocationAccess.IsDisabled())
        {
            return new WifiScan(
                [],
                WifiRadioState.Unknown,
                AccessDenied: true);
        }
        if (purpose == WifiScanPurpose.Enrollment)
        {
            // Enrollment needs the adapter id from an earlier scan; without it or a client, an
            // empty Unknown scan is returned.
            if (client is not null &&
                start?.AdapterId is { } id)
            {
                return await ReadEnrollmentAsync(
                        client,
                        interfaces,
                        id,
                        start.Connected,
                        token)
                    .ConfigureAwait(false);
            }
            return new WifiScan([], WifiRadioState.Unknown);
        }

        var available = new List<Guid>();
        var radio = WifiRadioState.Unknown;
        if (client is not null && interfaces.Length > 0)
        {
            // Any radio that is not Off is scanned, but the overall state becomes Available only
            // if one reports it. For example, one Off and one Unknown interface leave one entry in
            // the list, and the state stays Unknown.
            foreach (var iface in interfaces)
            {
                var state = Wlan.Radio(client, iface.Id);
                if (state != WifiRadioState.Off) available.Add(iface.Id);
                if (state == WifiRadioState.Available) radio = state;
            }
            if (available.Count == 0)
                return new WifiScan([], WifiRadioState.Off);
        }

        var access = new List<WifiAccessPoint>();
        int? selectedChannel = null;
        var scanDenied = false;
        // Verification forces an active scan on just the selected adapter, ignoring the 60-second
        // limit.
        var verificationRequested = purpose == WifiScanPurpose.Verification;
        // Connected interfaces sort first; with none available this yields the default value with
        // Guid.Empty, which later maps AdapterId to null.
        var selected = interfaces
            .Where(item => available.Contains(item.Id))
            .OrderByDescending(item => item.Connected)
            .FirstOrDefault();
        if (client is not null && available.Count > 0)
        {
            var activeDue = verificationRequested ||
                            Due(_lastActiveScan, seconds: 60);
            if (activeDue)
            {
                token.ThrowIfCancellationRequested();
                // Stamped before the await, so a denied, failed or cancelled request still counts
                // toward the limit.
                _lastActiveScan = Stopwatch.GetTimestamp();
                var target = verificationRequested
                    ? [selected.Id]
                    : available;
                var active = await RequestScanAsync(client, target, token)
                    .ConfigureAwait(false);
                scanDenied |= active.AccessDenied;
                // Denial ends the read only when one interface was targeted; with several, the
                // cached lists of the others are still read.
                if (active.AccessDenied && (verificationRequested || available.Count == 1))
                {
                    return new WifiScan([], radio, AccessDenied: true);
                }
            }
            foreach (var iface in available)
            {
                token.ThrowIfCancellationRequested();
                // BssList appends into access; a result of 5 marks denial, and after any denial no
                // channel is recorded.
                scanDenied |= Wlan.BssList(client, iface, access)
                    == 5;
                if (!scanDenied) selectedChannel ??= Wlan.Channel(client, iface);
            }
        }
        // A denial with nothing gathered is reported as location disabled.
        if (scanDenied && access.Count == 0)
        {
            return new WifiScan([], radio, AccessDenied: true);
        }
        var observed = WifiFingerprint.Normalize(access);
        // Two or fewer normalized access points count as unreliable, but a denial suppresses the
        // netsh fallback.
        var unreliable = !scanDenied && observed.Length <= 2;
        // For verification, netsh runs only when no interface was available; otherwise it runs at
        // most once per 60 seconds. For example, two access points with the last fallback 90
        // seconds ago means netsh runs, and its results are merged and normalized again.
        var fallbackDue = verificationRequested
            ? available.Count == 0
            : Due(_lastFallback, 60);
        if (unreliable && fallbackDue)
        {
            token.ThrowIfCancellationRequested();
            _lastFallback = Stopwatch.GetTimestamp();
            observed = WifiFingerprint.Normalize(
                observed.Concat(await NetshAsync(token).ConfigureAwait(false)));
        }
        // Any observation means Available, even when Native Wifi said Unknown or could not be
        // opened.
        if (observed.Length > 0) radio = WifiRadioState.Available;

        // The MAC comes from the NetworkInterface whose Id parses to the selected Guid; it is null
        // when none matches.
        var mac = adapters.FirstOrDefault(candidate =>
            Guid.TryParse(candidate.Id, out var id) &&
            id == selected.Id)?.GetPhysicalAddress().ToString();
        return new WifiScan(
            observed,
            radio,
            AdapterId: selected.Id == Guid.Empty ? null : selected.Id,
            Connected: selected.Connected,
            AdapterMac: mac,
            ConnectedChannel: selectedChannel,
            AccessDenied: false);
        }
        finally
        {
            _serial.Release();
        }
    }

    private async Task<WifiScan> ReadEnrollmentAsync(
        ClientHandle client,
        InterfaceState[] interfaces,
        Guid id,
        bool? wasConnected,
        CancellationToken token)
    {
        // Returns no access points and Fresh false; it reports only the adapter's radio and
        // connection, or Unavailable if the adapter is gone.
        WifiScan BuildScan(InterfaceState[] current)
        {
            var selected = Array.Find(
                current,
                item => item.Id == id);
            if (selected.Id == Guid.Empty)
            {
                return new WifiScan([], WifiRadioState.NoAdapter);
            }
            return new WifiScan(
                [],
                Wlan.Radio(client, id),
                AdapterId: id,
                Connected: selected.Connected,
                Fresh: false);
        }

        // A scan needs a retry when the radio is not Available or the connection differs from the
        // one in the starting scan.
        bool ShouldRetry(WifiScan scan) =>
            scan.RadioState != WifiRadioState.Available ||
            wasConnected is { } originallyConnected &&
            scan.Connected != originallyConnected;

        var current = BuildScan(interfaces);
        // Enrollment uses a 10-second limit; if the limit has not passed, the state-only scan is
        // returned.
        if (ShouldRetry(current) || !Due(_lastActiveScan, 10))
        {
            return current;
        }
        token.ThrowIfCancellationRequested();
        _lastActiveScan = Stopwatch.GetTimestamp();
        var active = await RequestScanAsync(
                client,
                [id],
                token,
                requireCompletion: true)
            .ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        // States are read again after the scan, because the adapter may have disconnected or
        // switched off during it.
        current = BuildScan(Wlan.InterfaceStates(client));
        if (ShouldRetry(current))
        {
            return current;
        }
        // An enrolment that could not guarantee Windows' bounded active scan is
        // invalid; never fall back to stale driver results.
        if (active.AccessDenied || !active.Completed)
        {
            return current with { AccessDenied = active.AccessDenied };
        }
        var access = new List<WifiAccessPoint>();
        // Fresh is true only when BssList returns 0; a result of 5 sets AccessDenied.
        var code = Wlan.BssList(client, id, access);
        return current with
        {
            AccessPoints = WifiFingerprint.Normalize(access),
            AccessDenied = code == 5,
            Fresh = code == 0
        };
    }

    private static async Task<(bool AccessDenied, bool Completed)> RequestScanAsync(
        ClientHandle client,
        IReadOnlyList<Guid> interfaces,
        CancellationToken token,
        bool requireCompletion = false)
    {
        // One completion source per interface. Continuations run asynchronously, so awaiting code
        // never runs on the notification callback.
        var pending = new ConcurrentDictionary<Guid, TaskCompletionSource<bool>>();
        foreach (var iface in interfaces)
            pending[iface] = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
        var notificationsArmed = client.TrySetNotifications(
            8u,
            (in Notification notification, nint _) =>
            {
                // Only source 8 notifications for requested interfaces count: code 7 completes as
                // success and code 8 as failure.
                if (notification.Source == 8u &&
                    notification.Code is 7u or 8u &&
                    pending.TryGetValue(notification.InterfaceId, out var request))
                {
                    request.TrySetResult(notification.Code == 7u);
                }
            });
        // Without notifications, successful requests can never complete, so callers that need
        // completion get (false, false) without any scan being issued.
        if (requireCompletion && !notificationsArmed)
        {
            return (false, false);
        }
        var denied = false;
        foreach (var iface in interfaces)
        {
            token.ThrowIfCancellationRequested();
            var result = Wlan.WlanScan(client, in iface, 0, 0, 0);
            denied |= result == 5;
            // A nonzero result completes that interface as failed right away, so WhenAll does not
            // wait the full timeout for it.
            if (result != 0) pending[iface].TrySetResult(false);
        }
        try
        {
            // Completed is true only if every interface reported success within four seconds;
            // caller cancellation throws instead of returning.
            var results = await Task.WhenAll(pending.Values.Select(item => item.Task))
                .WaitAsync(TimeSpan.FromSeconds(4), token).ConfigureAwait(false);
            return (denied, results.All(value => value));
        }
        catch (TimeoutException)
        {
            return (denied, false);
        }
    }

    /// <summary>
    /// For example, a last value 45 seconds old against 60 seconds is not due, while null always
    /// is.
    /// </summary>
    private static bool Due(long? last, int seconds) =>
        last is null ||
        Stopwatch.GetElapsedTime(last.Value) >= TimeSpan.FromSeconds(seconds);

    /// <summary>
    /// Bounded BSSID enrichment that never waits for a stalled netsh process.
    /// </summary>
    private static async Task<WifiAccessPoint[]> NetshAsync(CancellationToken token)
    {
        // netsh is resolved from the system directory rather than the search path.
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, "netsh.exe"),
                "wlan show networks mode=bssid")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            }
        };
        try
        {
            if (!process.Start())
            {
                return [];
            }
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            // One four-second budget covers both reading the output and waiting for exit.
            timeout.CancelAfter(TimeSpan.FromSeconds(4));
            var output = await process.StandardOutput.ReadToEndAsync(timeout.Token)
                .ConfigureAwait(false);
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            // A nonzero exit code discards whatever output was read.
            return process.ExitCode == 0 ? NetshScan.Parse(output) : [];
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Only the internal timeout is absorbed here; cancellation by the caller propagates.
            return [];
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return [];
        }
        finally
        {
            try
            {
                // Kills a process that is still running after a timeout or error; the exceptions
                // thrown when the process has already exited or never started are ignored.
                if (!process.HasExited) process.Kill();
            }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
        }
    }
}
