/*
 * The Win32 messages, styles, structures and functions the tray and the flyout use. Windows Forms
 * has an internal class of the same name; this one, in the callers' own namespace, is the one they
 * bind to. The constants stay const because the flyout matches messages with `is` patterns.
 */
using System.Runtime.InteropServices;

namespace QuameTro.Agent.UI;

internal static unsafe partial class NativeMethods
{
    public const int CsDropShadow = 0x00020000;
    public const int WsExToolWindow = 0x00000080;
    public const int WmKeyDown = 0x0100;
    public const int WmSysKeyDown = 0x0104;
    public const int WmLButtonDown = 0x0201;
    public const int WmRButtonDown = 0x0204;
    public const int WmMButtonDown = 0x0207;
    public const int WmThemeChanged = 0x031A;

    /// <summary>NOTIFYICONDATAW with every field through hBalloonIcon (976 bytes on x64).</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NotifyIconData
    {
        public uint Size;
        public nint Window;
        public uint Id;
        public uint Flags;
        public uint CallbackMessage;
        public nint Icon;
        public fixed char Tip[128];
        public uint State;
        public uint StateMask;
        public fixed char Info[256];
        public uint TimeoutOrVersion;
        public fixed char InfoTitle[64];
        public uint InfoFlags;
        public Guid Item;
        public nint BalloonIcon;
    }

    /// <summary>NOTIFYICONIDENTIFIER: the icon is named by window and id, so Item stays empty.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NotifyIconIdentifier
    {
        public uint Size;
        public nint Window;
        public uint Id;
        public Guid Item;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Rect(int left, int top, int right, int bottom)
    {
        public int Left = left;
        public int Top = top;
        public int Right = right;
        public int Bottom = bottom;
    }

    [LibraryImport("shell32.dll", SetLastError = false)]
    public static partial int Shell_NotifyIconW(uint message, NotifyIconData* data);

    [LibraryImport("shell32.dll", SetLastError = false)]
    public static partial int Shell_NotifyIconGetRect(NotifyIconIdentifier* identifier, Rect* location);

    [LibraryImport("user32.dll", StringMarshalling = StringMarshalling.Utf16, SetLastError = false)]
    public static partial uint RegisterWindowMessageW(string name);

    [LibraryImport("user32.dll", SetLastError = false)]
    public static partial int SystemParametersInfoW(uint action, uint parameter, int* value, uint update);

    [LibraryImport("user32.dll", SetLastError = false)]
    public static partial nint MonitorFromRect(Rect* rect, uint flags);

    [LibraryImport("shcore.dll", SetLastError = false)]
    public static partial int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);

    [LibraryImport("dwmapi.dll", SetLastError = false)]
    public static partial int DwmSetWindowAttribute(nint window, uint attribute, int* value, uint size);

    [LibraryImport("user32.dll", SetLastError = false)]
    public static partial int SetForegroundWindow(nint window);

    [LibraryImport("user32.dll", SetLastError = false)]
    public static partial int DestroyIcon(nint icon);
}
