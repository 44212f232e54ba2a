/*
 * The Native Wifi (wlanapi) calls the Wi-Fi scanner and the network probe make. Every query fails
 * soft: an API error gives an empty list, Unknown, or null, so a machine without the WLAN service
 * reads as one without Wi-Fi. Native buffers are read at their documented offsets and released
 * with WlanFreeMemory before the call returns.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using QuameTro.Core.Location;
using QuameTro.Core.Platform;

namespace QuameTro.Agent.Native;

internal static unsafe partial class Wlan
{
    private const uint RadioStateOpcode = 4, CurrentConnectionOpcode = 7, ChannelNumberOpcode = 8;

    /// <summary>WLAN_NOTIFICATION_DATA as the notification callback receives it.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public readonly struct Notification
    {
        public readonly uint Source;
        public readonly uint Code;
        public readonly Guid InterfaceId;
        public readonly uint DataSize;
        public readonly nint Data;
    }

    public delegate void NotificationCallback(in Notification notification, nint context);

    /// <summary>Guid.Empty in the default value stands for "no interface".</summary>
    public readonly record struct InterfaceState(Guid Id, bool Connected);

    /// <summary>
    /// A client handle from WlanOpenHandle. Closing it also ends its notification registration,
    /// so the registered callback is held here until then.
    /// </summary>
    public sealed class ClientHandle() : SafeHandleZeroOrMinusOneIsInvalid(true)
    {
        private NativeCallback? _native;

        /// <summary>
        /// A new registration replaces the previous one on this handle. The callback runs on a
        /// wlanapi thread.
        /// </summary>
        public bool TrySetNotifications(uint sourceMask, NotificationCallback callback)
        {
            NativeCallback native = (data, context) => callback(in *(Notification*)data, context);
            if (WlanRegisterNotification(this, sourceMask, 1, Marshal.GetFunctionPointerForDelegate(native),
                    0, 0, out _) != 0)
                return false;
            _native = native;
            return true;
        }

        protected override bool ReleaseHandle()
        {
            var closed = WlanCloseHandle(handle, 0) == 0;
            _native = null;
            return closed;
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void NativeCallback(nint data, nint context);

    [LibraryImport("wlanapi.dll")]
    private static partial uint WlanOpenHandle(uint clientVersion, nint reserved, out uint negotiated,
        out nint handle);

    [LibraryImport("wlanapi.dll")]
    private static partial uint WlanCloseHandle(nint handle, nint reserved);

    [LibraryImport("wlanapi.dll")]
    private static partial uint WlanEnumInterfaces(ClientHandle client, nint reserved, out nint list);

    [LibraryImport("wlanapi.dll")]
    private static partial uint WlanQueryInterface(ClientHandle client, in Guid id, uint opcode,
        nint reserved, out uint size, out nint data, nint valueType);

    [LibraryImport("wlanapi.dll")]
    private static partial uint WlanGetNetworkBssList(ClientHandle client, in Guid id, nint ssid,
        uint bssType, int securityEnabled, nint reserved, out nint list);

    [LibraryImport("wlanapi.dll")]
    private static partial uint WlanRegisterNotification(ClientHandle client, uint sources,
        int ignoreDuplicate, nint callback, nint context, nint reserved, out uint previous);

    [LibraryImport("wlanapi.dll")]
    private static partial void WlanFreeMemory(nint memory);

    /// <summary>Asks the driver for a new scan; 0 means the request was accepted.</summary>
    [LibraryImport("wlanapi.dll")]
    public static partial uint WlanScan(ClientHandle client, in Guid id, nint ssid, nint ie, nint reserved);

    /// <summary>Null when the WLAN service is absent or refuses a client.</summary>
    public static ClientHandle? Open()
    {
        try
        {
            if (WlanOpenHandle(2, 0, out _, out var raw) != 0) return null;
            var client = new ClientHandle();
            Marshal.InitHandle(client, raw);
            return client;
        }
        catch (DllNotFoundException)
        {
            return null;
        }
    }

    /// <summary>WLAN_INTERFACE_INFO is 532 bytes: the Guid, a 256-character description, the state.</summary>
    public static InterfaceState[] InterfaceStates(ClientHandle client)
    {
        if (WlanEnumInterfaces(client, 0, out var list) != 0) return [];
        try
        {
            var states = new InterfaceState[*(uint*)list];
            for (var i = 0; i < states.Length; i++)
            {
                var info = (byte*)list + 8 + i * 532;
                // wlan_interface_state_connected is 1.
                states[i] = new(*(Guid*)info, *(uint*)(info + 528) == 1);
            }
            return states;
        }
        finally
        {
            WlanFreeMemory(list);
        }
    }

    /// <summary>
    /// Available when any PHY has both its software and hardware switch on, Off when every PHY has
    /// one of them off (dot11_radio_state: 1 on, 2 off), Unknown otherwise.
    /// </summary>
    public static WifiRadioState Radio(ClientHandle client, Guid id) =>
        Query(client, id, RadioStateOpcode, static data =>
        {
            var count = Math.Min(*(uint*)data, 64u);
            var phys = (uint*)data + 1;
            var off = 0;
            for (var i = 0; i < count; i++, phys += 3)
            {
                if (phys[1] == 1 && phys[2] == 1) return WifiRadioState.Available;
                if (phys[1] == 2 || phys[2] == 2) off++;
            }
            return count > 0 && off == count ? WifiRadioState.Off : WifiRadioState.Unknown;
        }, WifiRadioState.Unknown);

    public static int? Channel(ClientHandle client, Guid id) =>
        Query<int?>(client, id, ChannelNumberOpcode, static data => (int)*(uint*)data, null);

    /// <summary>
    /// From WLAN_CONNECTION_ATTRIBUTES: the association's SSID length sits at byte 520, its bytes
    /// at 524 and the BSSID at 560. A zero or broadcast BSSID reads as null.
    /// </summary>
    public static (string? Ssid, string? Bssid) Connection(ClientHandle client, Guid id) =>
        Query<(string?, string?)>(client, id, CurrentConnectionOpcode, static data =>
            (Ssid((byte*)data + 520),
                WifiFingerprint.NormalizeBssid(Convert.ToHexString(new ReadOnlySpan<byte>((byte*)data + 560, 6)))),
            (null, null));

    /// <summary>
    /// Appends the driver's cached BSS list and returns the wlanapi result: 0 ok, 5 access denied
    /// (location access withheld). WLAN_BSS_ENTRY is 360 bytes: SSID at 0, BSSID at 40, RSSI at 56,
    /// centre frequency in kHz at 92.
    /// </summary>
    public static uint BssList(ClientHandle client, Guid id, List<WifiAccessPoint> into)
    {
        // dot11_BSS_type_any is 3.
        var result = WlanGetNetworkBssList(client, in id, 0, 3, 0, 0, out var list);
        if (result != 0) return result;
        try
        {
            var count = *(uint*)((byte*)list + 4);
            for (var i = 0; i < count; i++)
            {
                var entry = (byte*)list + 8 + i * 360;
                into.Add(new(
                    Convert.ToHexString(new ReadOnlySpan<byte>(entry + 40, 6)),
                    Ssid(entry),
                    *(int*)(entry + 56),
                    ChannelOf((int)(*(uint*)(entry + 92) / 1000))));
            }
            return 0;
        }
        finally
        {
            WlanFreeMemory(list);
        }
    }

    /// <summary>For example 2437 MHz is channel 6, 5180 MHz channel 36 and 5955 MHz channel 1 (6 GHz).</summary>
    private static int? ChannelOf(int megahertz) => megahertz switch
    {
        2484 => 14,
        5935 => 2,
        >= 2412 and < 2484 => (megahertz - 2407) / 5,
        >= 5000 and < 5925 => (megahertz - 5000) / 5,
        > 5950 and <= 7115 => (megahertz - 5950) / 5,
        _ => null
    };

    /// <summary>DOT11_SSID: a length (at most 32) followed by the UTF-8 bytes.</summary>
    private static string Ssid(byte* ssid) =>
        System.Text.Encoding.UTF8.GetString(ssid + 4, (int)Math.Min(*(uint*)ssid, 32u));

    private static T Query<T>(ClientHandle client, Guid id, uint opcode, Func<nint, T> read, T fallback)
    {
        if (WlanQueryInterface(client, in id, opcode, 0, out _, out var data, 0) != 0) return fallback;
        try
        {
            return read(data);
        }
        finally
        {
            WlanFreeMemory(data);
        }
    }
}
