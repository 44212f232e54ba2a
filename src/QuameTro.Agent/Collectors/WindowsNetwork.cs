/*
 * Builds network snapshots from several sources: the .NET adapter list, IP Helper best-route
 * lookups for the IPv4 and IPv6 defaults, dial-up VPN entries from the Remote Access API, and
 * SSID/BSSID data from the Native Wifi handle. The constructor hooks .NET, Windows Runtime, WLAN
 * and route-change sources, which all funnel into QueueChange, so bursts collapse into one Changed
 * event on the thread pool. Some WLAN notifications also raise WifiInterrupted. Dispose detaches
 * every subscription that was made, so it must run before the object is dropped.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using QuameTro.Agent.Native;
using static QuameTro.Agent.Native.Wlan;
using QuameTro.Core.Platform;

namespace QuameTro.Agent.Collectors;

internal sealed partial class WindowsNetwork : INetworkProbe, IDisposable
{
    [LibraryImport("iphlpapi.dll", SetLastError = false)]
    private static unsafe partial uint GetBestInterfaceEx(
        byte* address, out uint index);

    [LibraryImport("rasapi32.dll", EntryPoint = "RasEnumConnectionsW",
        SetLastError = false)]
    private static unsafe partial uint RasEnumConnections(
        RasConnection* connections, ref uint size, out uint count);

    [LibraryImport("iphlpapi.dll", EntryPoint = "CancelMibChangeNotify2",
        SetLastError = false)]
    private static partial uint CancelMibChangeNotify2(nint handle);

    // DllImport, as the source generator does not marshal delegates.
    [DllImport("iphlpapi.dll")]
    private static extern uint NotifyRouteChange2(ushort family, RouteChangedCallback callback,
        nint context, byte initialNotification, out nint handle);

    /// <summary>
    /// This handle stays open for the object's lifetime to receive WLAN notifications. ReadAsync
    /// opens its own short-lived handle for queries.
    /// </summary>
    private readonly Wlan.ClientHandle? _notifications;
    /// <summary>
    /// The delegate is kept in a field because native code calls it through a function pointer for
    /// as long as the route notification is registered.
    /// </summary>
    private readonly RouteChangedCallback _routeChanged;
    private readonly nint _routeNotifications;
    private readonly bool _networkStatusSubscribed;
    /// <summary>
    /// Holds 1 while a Changed dispatch is queued but has not started yet.
    /// </summary>
    private int _changeQueued;
    public WindowsNetwork()
    {
        NetworkChange.NetworkAddressChanged += AddressChanged;
        NetworkChange.NetworkAvailabilityChanged += AvailabilityChanged;

        _notifications = Wlan.Open();
        // The wider mask (24u) is used only when location access isn't disabled and, on build
        // 26100 or later, the wiFiControl capability is also allowed. Otherwise only 8u is
        // requested.
        uint mask = !WindowsLocationAccess.IsDisabled() &&
            (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 26100, 0) ||
            LocationAccessMonitor.Try(() =>
            Windows.Security.Authorization.AppCapabilityAccess.AppCapability
                .Create("wiFiControl").CheckAccess()) ==
                Windows.Security.Authorization.AppCapabilityAccess
                    .AppCapabilityAccessStatus.Allowed) ?
                24u : 8u;
        // If the wider registration is refused, the code retries with 8u alone. A null handle
        // skips registration entirely.
        if (_notifications?.TrySetNotifications(
                mask, OnWlanChange) == false &&
            mask != 8u)
            _notifications.TrySetNotifications(8u, OnWlanChange);
        _routeChanged = (_, _, _) => QueueChange();
        // A nonzero return means registration failed. The handle is zeroed so Dispose skips
        // cancelling it.
        if (NotifyRouteChange2(0, _routeChanged, 0, 0,
                out _routeNotifications) != 0)
            _routeNotifications = 0;
        try
        {
            Windows.Networking.Connectivity.NetworkInformation.NetworkStatusChanged +=
                StatusChanged;
            // This flag records whether the subscription succeeded, so Dispose removes the handler
            // only if it was added.
            _networkStatusSubscribed = true;
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write("network-status-subscribe", ex);
        }
    }
    public event Action? Changed;
    public event Action? WifiInterrupted;

    private void AddressChanged(object? sender, EventArgs args) => QueueChange();
    private void AvailabilityChanged(object? sender,
        NetworkAvailabilityEventArgs args) => QueueChange();
    private void StatusChanged(object? sender) => QueueChange();
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void RouteChangedCallback(
        nint context, nint row, int kind);

    private void QueueChange()
    {
        // Only the first caller in a burst queues work; the others return at once.
        if (Interlocked.Exchange(ref _changeQueued, 1) != 0) return;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            // The flag is cleared before invoking Changed, so a change arriving during the handler
            // queues one more dispatch instead of being lost.
            Interlocked.Exchange(ref _changeQueued, 0);
            Changed?.Invoke();
        });
    }
    private void OnWlanChange(in Notification notice, nint context)
    {
        // Interruption codes are a subset that also raises WifiInterrupted. The second test adds
        // further codes that only signal a change.
        bool interrupted = (notice.Source == 8u &&
            notice.Code is 14u or 20u or 21u) ||
            (notice.Source == 16u &&
            notice.Code is 7u or 9u or 10u or 13u);
        if ((notice.Source == 8u &&
                notice.Code is 10u or 13u or 27u) ||
            (notice.Source == 16u &&
            notice.Code is 4u or 6u) ||
            interrupted)
        {
            if (interrupted)
                ThreadPool.QueueUserWorkItem(
                    _ => WifiInterrupted?.Invoke());
            QueueChange();
        }
    }


    /// <summary>
    /// All the work runs synchronously, and the result is wrapped in a completed ValueTask.
    /// </summary>
    public ValueTask<NetworkSnapshot> ReadAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
        var adapters = new List<NetworkAdapter>(interfaces.Length);
        // Each index is the interface the system would use for the fixed remote address, or -1 if
        // the lookup fails.
        int index = BestRoute(false);
        int index6 = BestRoute(true);
        string? ipv4RouteId = null, ipv6RouteId = null,
            ipv4Gateway = null, ipv6Gateway = null;
        foreach (NetworkInterface nic in interfaces)
        {
            token.ThrowIfCancellationRequested();
            bool up = nic.OperationalStatus == OperationalStatus.Up;
            adapters.Add(new(nic.Id, nic.Name, nic.Description,
                TypeOf(nic.NetworkInterfaceType), up));
            // Adapters that are down are still listed but are not checked for routes.
            if (!up) continue;
            try
            {
                IPInterfaceProperties properties = nic.GetIPProperties();
                if (index >= 0 && nic.Supports(NetworkInterfaceComponent.IPv4) &&
                    properties.GetIPv4Properties()?.Index == index)
                {
                    // ipv4RouteId/ipv4Gateway come from the IPv4 best route and
                    // ipv6RouteId/ipv6Gateway from the IPv6 one, whatever the adapter type.
                    // Each gateway is the first one of the matching address family.
                    ipv4RouteId = nic.Id;
                    ipv4Gateway = properties.GatewayAddresses
                        .FirstOrDefault(item => item.Address.AddressFamily ==
                            AddressFamily.InterNetwork)?.Address.ToString();
                }
                if (index6 >= 0 && nic.Supports(NetworkInterfaceComponent.IPv6) &&
                    properties.GetIPv6Properties()?.Index == index6)
                {
                    ipv6RouteId = nic.Id;
                    ipv6Gateway = properties.GatewayAddresses
                        .FirstOrDefault(item => item.Address.AddressFamily ==
                            AddressFamily.InterNetworkV6)?.Address.ToString();
                }
            }
            catch (NetworkInformationException)
            {
            }
        }
        AppendRas(adapters, token);
        string? ssid = null, bssid = null;
        bool? connected = null;
        var bssids = new List<string>();
        using ClientHandle? wlan = Wlan.Open();
        if (wlan is not null)
        {
            InterfaceState[] states = Wlan.InterfaceStates(wlan);
            // connected is null when no WLAN handle could be opened, and false when no interface
            // is connected.
            connected = states.Any(item => item.Connected);
            // SSIDs and BSSIDs are read on older builds unconditionally, and on build 26100 or
            // later only when location access isn't disabled.
            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 26100, 0) ||
                !WindowsLocationAccess.IsDisabled())
            {
                // If the id doesn't parse, preferred is Guid.Empty and no interface is ranked
                // first.
                Guid.TryParse(ipv4RouteId ?? ipv6RouteId, out Guid preferred);
                foreach (InterfaceState state in
                    states.Where(item => item.Connected)
                        .OrderByDescending(item => item.Id == preferred))
                {
                    token.ThrowIfCancellationRequested();
                    (string? interfaceSsid, string? interfaceBssid) = Wlan.Connection(wlan, state.Id);
                    // Interfaces with no readable BSSID are skipped entirely.
                    if (interfaceBssid is null) continue;
                    if (bssid is null)
                    {
                        ssid = interfaceSsid;
                        bssid = interfaceBssid;
                    }
                    bssids.Add(interfaceBssid);
                }
            }
        }
        // The gateway is the IPv4 one when an IPv4 route adapter exists, otherwise the IPv6 one.
        // The secondary id is null when both ids are equal, including when both are null.
        return ValueTask.FromResult(new NetworkSnapshot(adapters,
            ipv4RouteId ?? ipv6RouteId, ssid, bssid,
            ipv4RouteId is null ? ipv6Gateway : ipv4Gateway,
            ipv6RouteId == ipv4RouteId ? null : ipv6RouteId,
            bssids,
            ipv6Gateway, connected));
    }

    private static AdapterType TypeOf(NetworkInterfaceType type) => type switch
    {
        NetworkInterfaceType.Ethernet or
        NetworkInterfaceType.FastEthernetT or
        NetworkInterfaceType.FastEthernetFx or
        NetworkInterfaceType.GigabitEthernet => AdapterType.Wired,
        NetworkInterfaceType.Wireless80211 => AdapterType.Wireless,
        NetworkInterfaceType.Tunnel => AdapterType.VpnTunnel,
        NetworkInterfaceType.Ppp => AdapterType.Ppp,
        NetworkInterfaceType.Loopback => AdapterType.Loopback,
        _ => AdapterType.Unknown,
    };

    private static unsafe int BestRoute(bool ipv6)
    {
        // The 28-byte buffer is a zeroed IPv6-sized socket address, with the family in byte 0 (2
        // or 23).
        Span<byte> row = stackalloc byte[28];
        row.Clear();
        row[0] = ipv6 ? (byte)23 : (byte)2;
        if (ipv6)
        {
            ReadOnlySpan<byte> remote = [
                0x26, 0x06, 0x47, 0x00, 0x47, 0x00, 0, 0,
                0, 0, 0, 0, 0, 0, 0x11, 0x11
            ];
            // The 16 address bytes start at offset 8. For IPv4, bytes 4 to 7 hold 1.1.1.1.
            remote.CopyTo(row[8..]);
        }
        else
            row[4..8].Fill(1);
        // The span is pinned so the native call gets a stable pointer to the stack buffer.
        fixed (byte* pointer = &row.GetPinnableReference())
        {
            return GetBestInterfaceEx(pointer, out uint index) == 0 ?
                (int)index : -1;
        }
    }

    private static unsafe void AppendRas(
        List<NetworkAdapter> adapters, CancellationToken token)
    {
        int size = sizeof(RasConnection);
        uint bytes = (uint)size;
        var first = new RasConnection { Size = bytes };

        // The first attempt uses a single struct, which covers the common case of no connection or
        // one connection without allocating.
        uint result = RasEnumConnections(&first, ref bytes, out uint count);
        if (result == 0 && count == 1)
        {
            AppendRas(&first);
            return;
        }
        // Return code 603 with a larger byte count starts the retry path. The size is capped at
        // 256 entries, and zero connections also end here.
        if (result != 603 || bytes < size || bytes > size * 256) return;
        var connections = new RasConnection[(int)(bytes / size)];
        fixed (RasConnection* pointer = connections)
        {
            // Only the first element's Size is set, because the call is given a pointer to the
            // start of the array.
            pointer->Size = (uint)size;
            if (RasEnumConnections(pointer, ref bytes, out count) == 0 &&
                count <= connections.Length)
                for (int i = 0; i < count; i++) AppendRas(pointer + i);
        }
        void AppendRas(RasConnection* connection)
        {
            token.ThrowIfCancellationRequested();
            // The fixed buffers are null-padded, so trimming '\0' gives the text.
            string name = new ReadOnlySpan<char>(connection->EntryName, 257)
                .Trim('\0').ToString();
            // Only VPN-type entries are added, and only if no up adapter of the same name already
            // represents the connection. The id comes from EntryId in "D" format.
            if (new ReadOnlySpan<char>(connection->DeviceType, 17).Trim('\0').
                    Equals("vpn", StringComparison.OrdinalIgnoreCase) &&
                !adapters.Any(adapter => adapter.IsUp &&
                    adapter.Name.Equals(name,
                        StringComparison.OrdinalIgnoreCase)))
                adapters.Add(new($"ras:{connection->EntryId:D}",
                    name,
                    new ReadOnlySpan<char>(connection->DeviceName, 129)
                        .Trim('\0').ToString(),
                    AdapterType.Vpn, true));
        }
    }
    /// <summary>
    /// Pack=4, the field order and the fixed lengths set sizeof(RasConnection), which is passed as
    /// Size and used to size the buffer. Editing any of them changes what the native call accepts.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct RasConnection
    {
        public uint Size;
        public nint Handle;
        public unsafe fixed char EntryName[257];
        public unsafe fixed char DeviceType[17];
        public unsafe fixed char DeviceName[129];
        public unsafe fixed char Phonebook[260];
        public uint SubEntry;
        public Guid EntryId;
        public uint Flags;
        public uint LuidLow;
        public int LuidHigh;
        public Guid CorrelationId;
    }

    public void Dispose()
    {
        NetworkChange.NetworkAddressChanged -= AddressChanged;
        NetworkChange.NetworkAvailabilityChanged -= AvailabilityChanged;
        if (_networkStatusSubscribed)
            Windows.Networking.Connectivity.NetworkInformation.NetworkStatusChanged -=
                StatusChanged;
        // Cancelling the route notification before returning stops native callbacks into
        // _routeChanged.
        if (_routeNotifications != 0) CancelMibChangeNotify2(_routeNotifications);
        _notifications?.Dispose();
        // This keeps the delegate reachable until after the notification has been cancelled.
        GC.KeepAlive(_routeChanged);
    }
}
