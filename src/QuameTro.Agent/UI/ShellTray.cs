/*
 * The notification-area icon, kept through Shell_NotifyIcon with NOTIFYICON_VERSION_4 from a
 * hidden top-level window (message-only windows miss the TaskbarCreated broadcast). Selection by
 * mouse or keyboard raises Invoked with the icon's rectangle, balloon clicks and dismissals raise
 * their own events, and a restarted Explorer gets the icon back before Recreated is raised.
 */
namespace QuameTro.Agent.UI;

internal sealed unsafe class ShellTray : NativeWindow, IDisposable
{
    private const int CallbackMessage = 0x8001; // WM_APP + 1
    private const uint IconId = 1;
    private const uint NimAdd = 0, NimModify = 1, NimDelete = 2, NimSetFocus = 3, NimSetVersion = 4;
    private const uint NifMessage = 0x01, NifIcon = 0x02, NifTip = 0x04, NifInfo = 0x10, NifShowTip = 0x80;
    private const uint NiifInfo = 1, NiifWarning = 2;
    private const uint NotifyIconVersion4 = 4;
    private const int WmLButtonUp = 0x0202;
    private const int NinSelect = 0x0400, NinKeySelect = 0x0401;
    private const int NinBalloonHide = 0x0403, NinBalloonTimeout = 0x0404, NinBalloonUserClick = 0x0405;

    /// <summary>Explorer broadcasts this registered message when the taskbar is created again.</summary>
    private static readonly uint TaskbarCreated = NativeMethods.RegisterWindowMessageW("TaskbarCreated");

    /// <summary>The icon's screen rectangle (or a 1 px one at the pointer) and whether the keyboard chose it.</summary>
    public event Action<Rectangle, bool>? Invoked;
    public event Action? Recreated;
    public event Action? BalloonClicked;
    /// <summary>Raised when a balloon times out or is dismissed without a click.</summary>
    public event Action? BalloonClosed;

    private Icon _icon;
    private string _tooltip = "";
    /// <summary>
    /// False when the shell refused version 4. Callbacks then carry the bare mouse message, so a
    /// left-button release stands in for the selection.
    /// </summary>
    private bool _version4;
    private bool _disposed;

    public ShellTray(Icon initial)
    {
        _icon = initial;
        CreateHandle(new CreateParams());
        Add();
    }

    /// <summary>
    /// The shell is called only when the icon or tip differs from the last one sent, or when the
    /// state label changed: the tip is blank while the flyout is open, so only the flag tells then.
    /// </summary>
    public void Set(Icon icon, string tooltip, bool labelChanged)
    {
        if (!labelChanged && ReferenceEquals(icon, _icon) && tooltip == _tooltip) return;
        _icon = icon;
        _tooltip = tooltip;
        var data = Data(NifIcon | NifTip | NifShowTip);
        data.Icon = icon.Handle;
        Copy(tooltip, data.Tip, 128);
        Send(NimModify, data);
    }

    /// <summary>Windows 10 and 11 show the balloon as a notification; warning picks its icon.</summary>
    public void ShowBalloon(string title, string text, bool warning)
    {
        var data = Data(NifInfo);
        Copy(title, data.InfoTitle, 64);
        Copy(text, data.Info, 256);
        data.InfoFlags = warning ? NiifWarning : NiifInfo;
        Send(NimModify, data);
    }

    /// <summary>The icon's screen rectangle, or null when the shell cannot tell (hidden or no support).</summary>
    public Rectangle? Bounds()
    {
        var identifier = new NativeMethods.NotifyIconIdentifier
        {
            Size = (uint)sizeof(NativeMethods.NotifyIconIdentifier), Window = Handle, Id = IconId
        };
        NativeMethods.Rect rect;
        try
        {
            if (NativeMethods.Shell_NotifyIconGetRect(&identifier, &rect) < 0) return null;
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }

        return rect.Right > rect.Left && rect.Bottom > rect.Top
            ? Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom)
            : null;
    }

    /// <summary>Hands keyboard focus back to the icon, as after Escape closes the flyout.</summary>
    public void RestoreKeyboardFocus() => Send(NimSetFocus, Data(0));

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == CallbackMessage)
        {
            // Version 4 packs the event into the low word of lParam and the anchor point into
            // wParam; earlier versions pass the mouse message itself.
            var code = _version4 ? (int)(m.LParam & 0xFFFF) : (int)m.LParam;
            switch (code)
            {
                case NinSelect or NinKeySelect when _version4:
                    var point = new Point((short)(m.WParam & 0xFFFF), (short)((m.WParam >> 16) & 0xFFFF));
                    Invoked?.Invoke(Anchor(point), code == NinKeySelect);
                    break;
                case WmLButtonUp when !_version4:
                    Invoked?.Invoke(Anchor(Cursor.Position), false);
                    break;
                case NinBalloonUserClick:
                    BalloonClicked?.Invoke();
                    break;
                case NinBalloonHide or NinBalloonTimeout:
                    BalloonClosed?.Invoke();
                    break;
            }

            return;
        }

        if (TaskbarCreated != 0 && m.Msg == (int)TaskbarCreated)
        {
            Add();
            Recreated?.Invoke();
            return;
        }

        base.WndProc(ref m);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Send(NimDelete, Data(0));
        DestroyHandle();
    }

    private Rectangle Anchor(Point point) => Bounds() ?? new Rectangle(point, new Size(1, 1));

    private void Add()
    {
        var data = Data(NifMessage | NifIcon | NifTip | NifShowTip);
        data.CallbackMessage = CallbackMessage;
        data.Icon = _icon.Handle;
        Copy(_tooltip, data.Tip, 128);
        Send(NimAdd, data);
        var version = Data(0);
        version.TimeoutOrVersion = NotifyIconVersion4;
        _version4 = Send(NimSetVersion, version);
    }

    private NativeMethods.NotifyIconData Data(uint flags) => new()
    {
        Size = (uint)sizeof(NativeMethods.NotifyIconData), Window = Handle, Id = IconId, Flags = flags
    };

    private static bool Send(uint message, NativeMethods.NotifyIconData data) =>
        NativeMethods.Shell_NotifyIconW(message, &data) != 0;

    /// <summary>Copies at most capacity - 1 characters; the zeroed field supplies the terminator.</summary>
    private static void Copy(string text, char* field, int capacity) =>
        text.AsSpan(0, Math.Min(text.Length, capacity - 1)).CopyTo(new Span<char>(field, capacity));
}
