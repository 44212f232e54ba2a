/*
 * A borderless, topmost panel that lays itself out in pixels from a content DPI and places itself
 * against the notification-area icon. The constructor builds the controls, reads the theme and
 * DPI, and lays out once. OnShown then subscribes to system setting changes, starts the motion
 * clock and focuses the action. Content updates, primary clicks and ActionFinished all pass
 * through UpdateLabels and then ResizeToContent. One timer reading a shared stopwatch drives a
 * short slide-in and a pulsing status dot. Setting-change notifications from several sources are
 * merged into one posted refresh.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using Microsoft.Win32;
using QuameTro.Agent.Pure;
using WinForms = System.Windows.Forms;

namespace QuameTro.Agent.UI;

/// <summary>
/// While shown, the form is also an application-wide message filter, so it sees key and mouse
/// presses before its child controls handle them.
/// </summary>
internal sealed class TrayFlyout : WinForms.Form, WinForms.IMessageFilter
{
    /// <summary>
    /// Raised with the current state on every primary click. For Pause, Resume and Update the
    /// button stays disabled until ActionFinished runs or a content update brings a different
    /// state.
    /// </summary>
    public event Action<TrayState>? ActionRequested;
    public event Action? UninstallRequested;
    /// <summary>
    /// Raised only on Escape, after Close. Closing on deactivation does not raise it.
    /// </summary>
    public event Action? EscapeClosed;

    /// <summary>
    /// Panel width in DIP. ResizeToContent scales it with P and caps it at the work-area width
    /// minus 16 DIP.
    /// </summary>
    private const int WidthDip = 352;
    private const int WmXButtonDown = 0x020B;
    private const int WmSettingChange = 0x001A;
    private const int WmDwmColorizationColorChanged = 0x0320;

    /// <summary>
    /// Returns the icon's current screen rectangle, or null. Every layout falls back to
    /// _openingAnchor when it returns null.
    /// </summary>
    private readonly Func<Rectangle?> _iconBounds;
    private readonly Rectangle _openingAnchor;
    /// <summary>
    /// Started in OnShown. Both the 150 ms slide-in and the dot pulse phase read it.
    /// </summary>
    private readonly Stopwatch _motionClock = new();
    /// <summary>
    /// Ticks every 16 ms during the slide-in and every 80 ms afterwards for the pulse. SetMotion
    /// chooses the interval and whether it runs.
    /// </summary>
    private readonly WinForms.Timer _motion = new() { Interval = 16 };
    private readonly WinForms.Label _brand;
    private readonly WinForms.Label _state;
    private readonly WinForms.Label _account;
    private readonly WinForms.Label _timeCaption;
    private readonly CountedTimeLabel _time;
    private readonly WinForms.Label _place;
    private readonly FlyoutButton _primary;
    private readonly FlyoutButton _uninstall;
    private readonly WinForms.ToolTip _toolTip;
    /// <summary>
    /// Every font made by PixelFont is kept here, so UpdateFonts and Dispose can release fonts once
    /// the controls no longer use them.
    /// </summary>
    private readonly List<Font> _fonts = [];
    private TrayPanelContent _content;
    private FlyoutTheme _theme;
    private Windows.UI.ViewManagement.UISettings? _uiSettings;
    /// <summary>
    /// _target holds the final screen bounds. The four client rectangles below are set by
    /// ResizeToContent and read by OnPaint.
    /// </summary>
    private Rectangle _target;
    private Rectangle _card;
    private Rectangle _dot;
    private Rectangle _mark;
    private Rectangle _footer;
    private TaskbarEdge _edge;
    /// <summary>
    /// _dpi is the monitor DPI, used to turn pixel sizes back into DIP for placement. _contentDpi
    /// is the fitted DPI that P and the fonts use for everything inside the panel.
    /// </summary>
    private int _dpi;
    private int _contentDpi;
    /// <summary>
    /// True only while the slide-in runs. It starts equal to _animate.
    /// </summary>
    private bool _opening;
    private bool _animate;
    /// <summary>
    /// Set when NativeCorners reports false. UpdateRegion then clips the window to a rounded shape.
    /// </summary>
    private bool _fallbackCorners;
    /// <summary>
    /// Prevents closing on a deactivation that comes before the form has ever been activated.
    /// </summary>
    private bool _activated;
    /// <summary>
    /// Set in OnShown and cleared in Dispose. It gates the timer, WndProc and QueueSettings.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// The action in flight. While set, the primary button is disabled and shows in-progress text.
    /// </summary>
    private TrayAction? _pending;
    /// <summary>
    /// Holds 0 or 1. The Interlocked exchange lets only one refresh be queued at a time, even if a
    /// notification arrives off the UI thread.
    /// </summary>
    private int _settingsPosted;

    /// <summary>
    /// The order below matters. _theme and _contentDpi must be set before ApplyTheme and
    /// UpdateFonts, because P and the colors depend on them. UpdateLabels must run before
    /// ResizeToContent, which measures the state text with its font.
    /// </summary>
    public TrayFlyout(
        TrayPanelContent content, Rectangle anchor, Func<Rectangle?> iconBounds, bool keyboard)
    {
        _brand = Label("Ethos");
        _state = Label();
        _account = Label("", false, true);
        _timeCaption = Label("Today’s counted time");
        _time = new CountedTimeLabel();
        _place = Label("", false, true);
        _primary = new FlyoutButton(false, false) { TabIndex = 0 };
        _uninstall = new FlyoutButton(false, true) { TabIndex = 1, AccessibleName = "Uninstall Ethos" };
        _toolTip = new WinForms.ToolTip();

        _openingAnchor = anchor;
        _iconBounds = iconBounds;
        _content = content;
        SetKeyboardCues(keyboard);
        _theme = FlyoutTheme.Current();
        // Motion is off when system animations are off or high contrast is on. In that case the
        // panel appears directly at its final position.
        _animate = WindowsFlyout.Animations() && !_theme.HighContrast;
        _opening = _animate;
        _dpi = WindowsFlyout.MonitorDpi(anchor);
        // The content DPI is fitted to the work area of the display that holds the anchor.
        _contentDpi = TrayPlacement.FitContentDpi(
            WinForms.Screen.FromRectangle(anchor).WorkingArea, _dpi);

        Text = "Ethos";
        AccessibleName = "Ethos";
        AccessibleRole = WinForms.AccessibleRole.Pane;
        // Scaling is turned off because every size comes from P rather than from form autoscaling.
        AutoScaleMode = WinForms.AutoScaleMode.None;
        FormBorderStyle = WinForms.FormBorderStyle.None;
        ShowInTaskbar = false;
        StartPosition = WinForms.FormStartPosition.Manual;
        TopMost = true;
        KeyPreview = true;
        DoubleBuffered = true;
        Padding = WinForms.Padding.Empty;
        // This only puts the window on the anchor's display. ResizeToContent then sets the exact
        // bounds.
        Location = WinForms.Screen.FromRectangle(anchor).WorkingArea.Location;

        Controls.AddRange([_brand, _state, _account, _timeCaption, _time, _place, _primary, _uninstall]);
        _toolTip.SetToolTip(_uninstall, "Uninstall Ethos");
        _uninstall.Click += (_, _) => UninstallRequested?.Invoke();
        _primary.Click += (_, _) => OnPrimary();
        _motion.Tick += (_, _) => Animate();

        ApplyTheme();
        UpdateFonts();
        UpdateLabels();
        ResizeToContent();
    }

    protected override WinForms.CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            // The class style adds the drop shadow. The tool-window style keeps the window out of
            // the taskbar and Alt+Tab.
            cp.ClassStyle |= NativeMethods.CsDropShadow;
            cp.ExStyle |= NativeMethods.WsExToolWindow;
            return cp;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Read once the native handle exists, since NativeCorners needs that handle.
        _fallbackCorners = !WindowsFlyout.NativeCorners(Handle);
        UpdateRegion();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Set before subscribing, so notifications that arrive during subscription can already
        // queue a refresh.
        _ready = true;
        WinForms.Application.AddMessageFilter(this);
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        SystemEvents.DisplaySettingsChanged += OnDisplayChanged;
        // If UISettings cannot be created, the failure is logged and color changes are still
        // picked up through WndProc and SystemEvents.
        try
        {
            _uiSettings = new Windows.UI.ViewManagement.UISettings();
            _uiSettings.ColorValuesChanged += OnColorsChanged;
        }
        catch (Exception exception)
            when (exception is System.Runtime.InteropServices.COMException
                  or UnauthorizedAccessException)
        {
            DiagnosticLog.Write("flyout-theme-watch", exception);
        }

        _motionClock.Start();
        // Lays out again now that the form is shown, reading the icon bounds afresh.
        ResizeToContent();
        FocusAction();
        SetMotion();
    }

    public void SetKeyboardCues(bool enabled)
    {
        _primary.SetKeyboardCues(enabled);
        _uninstall.SetKeyboardCues(enabled);
    }

    /// <summary>
    /// A key press turns keyboard cues on and a mouse press turns them off, but only for messages
    /// aimed at this form or its children. It always returns false, so no message is swallowed.
    /// </summary>
    public bool PreFilterMessage(ref Message message)
    {
        var key = message.Msg is NativeMethods.WmKeyDown or NativeMethods.WmSysKeyDown;
        var pointer = message.Msg is NativeMethods.WmLButtonDown or NativeMethods.WmRButtonDown or
            NativeMethods.WmMButtonDown or WmXButtonDown;

        if ((key || pointer) &&
            WinForms.Control.FromChildHandle(message.HWnd)?.FindForm() == this)
        {
            SetKeyboardCues(key);
        }

        return false;
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        _activated = true;
    }

    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        // Requires a prior activation, so a window shown without activation does not close right
        // away.
        if (_activated && Visible) Close();
    }

    protected override bool ProcessCmdKey(ref Message msg, WinForms.Keys keyData)
    {
        // ProcessCmdKey runs before dialog-key handling, so Enter on the focused uninstall button
        // clicks that button rather than the accept button.
        if (keyData == WinForms.Keys.Enter && _uninstall.Focused)
        {
            _uninstall.PerformClick();
            return true;
        }

        if (keyData == WinForms.Keys.Escape)
        {
            Close();
            EscapeClosed?.Invoke();
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Returns early when nothing shown has changed. Example: if only CountedSeconds moves from
    /// 3600 to 3601, layoutChanged is false, so only UpdateTime runs, with no relayout and no focus
    /// change.
    /// </summary>
    public void UpdateContent(TrayPanelContent content)
    {
        var layoutChanged = content.State != _content.State ||
                            content.Account != _content.Account ||
                            content.Place != _content.Place;
        var actionChanged = content.State.Action != _content.State.Action;
        var timeChanged = content.CountedSeconds != _content.CountedSeconds;
        if (!layoutChanged && !timeChanged) return;

        // A new state means the requested action has taken effect, so the in-progress mark is
        // dropped and the button becomes usable again.
        if (content.State != _content.State) _pending = null;
        _content = content;
        if (layoutChanged)
        {
            UpdateLabels();
            ResizeToContent();
            SetMotion();
            // Focus moves only when the action itself changed, so routine refreshes don't pull
            // focus.
            if (actionChanged) FocusAction();
        }
        else
        {
            UpdateTime();
        }
    }

    private void OnPrimary()
    {
        // Only these three actions show in-progress text and disable the button. SignIn and
        // OpenSettings raise the event right away without a pending mark.
        if (_content.State.Action is TrayAction.Pause or TrayAction.Resume
            or TrayAction.Update)
        {
            _pending = _content.State.Action;
            UpdateLabels();
            ResizeToContent();
            // Repaints at once, so the in-progress text is visible before the event handlers run
            // on this thread.
            Update();
        }

        ActionRequested?.Invoke(_content.State);
    }

    public void ActionFinished()
    {
        // Does nothing when no action is pending, so it is harmless to call after SignIn or
        // OpenSettings.
        if (_pending is null) return;
        _pending = null;
        UpdateLabels();
        ResizeToContent();
        FocusAction();
    }

    private void FocusAction()
    {
        // The visible primary button becomes the accept button. When it is hidden, focus goes to
        // uninstall. ActiveControl is set only while the form is visible.
        var action = _primary.Visible ? _primary : null;
        AcceptButton = action;
        if (Visible) ActiveControl = action ?? _uninstall;
    }

    private void UpdateLabels()
    {
        _state.Text = _content.State.Label;
        _account.Text = _content.Account ?? "";
        _account.Visible = _content.Account is not null;
        _place.Text = _content.Place ?? "";
        _place.AccessibleName = _content.Place is null ? null : $"Current place: {_content.Place}";
        _place.Visible = _content.Place is not null;
        _primary.Enabled = _pending is null;
        // Pending text takes priority. Otherwise the text follows the state's action, and an
        // unlisted action gets empty text.
        _primary.Text = _pending switch
        {
            TrayAction.Pause => "Pausing…",
            TrayAction.Resume => "Resuming…",
            TrayAction.Update => "Checking for the update…",
            _ => _content.State.Action switch
            {
                TrayAction.Pause => "Pause tracking",
                TrayAction.Resume => "Resume tracking",
                TrayAction.OpenSettings => "Open Windows settings",
                TrayAction.SignIn => "Sign in",
                TrayAction.Update => "Update now",
                _ => ""
            }
        };
        _primary.AccessibleName = _primary.Text;
        // Hidden for TrayAction.None. ResizeToContent then leaves out the footer band.
        _primary.Visible = _content.State.Action != TrayAction.None;
        UpdateTime();
        // Only the dot area is redrawn, because the state icon may have changed.
        Invalidate(_dot);
    }

    private void UpdateTime()
    {
        // Without an account, a dash is shown and the accessible name says the time is
        // unavailable. CountedTimeLabel draws the dash as ordinary text.
        _time.Text = _content.Account is null
            ? "—"
            : TrayState.CountedTime(_content.CountedSeconds);
        _time.AccessibleName = $"Today’s counted time: {(_content.Account is null ? "unavailable" : _time.Text)}";
        _time.Invalidate();
    }

    /// <summary>
    /// Stacks the rows from the top in content pixels, adding each row's height to top. The
    /// account, place and footer rows appear only when present. The final height becomes the window
    /// height. Example with P returning its argument, no account, no place, action None, and a 22
    /// px state line: 16+38+22+16+98+16 gives 206.
    /// </summary>
    private void ResizeToContent()
    {
        var iconBounds = _iconBounds() ?? _openingAnchor;
        var display = WinForms.Screen.FromRectangle(iconBounds);
        _edge = TrayPlacement.Edge(display.Bounds, display.WorkingArea, iconBounds);
        // Example at a monitor DPI where Scale(16) is 16: a 300 px wide work area gives
        // min(P(352), 284).
        var width = Math.Max(1, Math.Min(P(WidthDip), display.WorkingArea.Width - TrayPlacement.Scale(16, _dpi)));
        // The inset is at most a sixth of the width, so a narrow panel keeps most of its width for
        // content.
        var inset = Math.Min(P(16), width / 6);
        var contentWidth = Math.Max(1, width - inset * 2);
        var top = P(16);
        _mark = new Rectangle(inset, top + P(2), P(16), P(16));
        _brand.SetBounds(inset + P(26), top, Math.Max(1, contentWidth - P(64)), P(20));
        _uninstall.SetBounds(width - P(10) - P(34), top - P(7), P(34), P(34));
        top += P(38);
        var stateWidth = Math.Max(1, contentWidth - P(28));
        var stateHeight = TextRenderer.MeasureText(
            _state.Text, _state.Font, new Size(stateWidth, int.MaxValue),
            WinForms.TextFormatFlags.NoPadding | WinForms.TextFormatFlags.NoPrefix |
            WinForms.TextFormatFlags.WordBreak).Height + P(3);
        // The dot is centred on the state text. Max(0) keeps it level with the text top when the
        // text is shorter than the dot.
        _dot = new Rectangle(inset - P(4), top + Math.Max(0, (stateHeight - P(26)) / 2), P(26), P(26));
        _state.SetBounds(inset + P(28), top, stateWidth, stateHeight);
        top += stateHeight;
        if (_content.Account is not null)
        {
            top += P(2);
            _account.SetBounds(inset, top, contentWidth, P(18));
            top += P(18);
        }

        top += P(16);
        _card = new Rectangle(inset, top, contentWidth, P(98));
        var textWidth = Math.Max(1, contentWidth - P(32));
        _timeCaption.SetBounds(inset + P(16), top + P(14), textWidth, P(18));
        _time.SetBounds(inset + P(16), top + P(34), textWidth, P(52));
        top += _card.Height;
        if (_content.Place is not null)
        {
            top += P(12);
            _place.SetBounds(inset, top, contentWidth, P(18));
            top += P(18);
        }

        _footer = Rectangle.Empty;
        if (_content.State.Action != TrayAction.None)
        {
            top += P(16);
            var footerTop = top;
            top += P(13);
            var actionInset = P(3);
            _primary.SetBounds(inset - actionInset, top, contentWidth + actionInset * 2, P(42));
            top += P(42) + P(13);
            // The footer spans the full width, from its top divider down to the bottom edge.
            _footer = new Rectangle(0, footerTop, width, top - footerTop);
        }
        else
        {
            top += P(16);
        }

        // Pixel sizes are turned back into DIP at the monitor DPI before placement. Example: width
        // 440 at _dpi 120 gives ceil(440*96/120), which is 352.
        _target = TrayPlacement.Place(
            display.WorkingArea, iconBounds, _edge,
            new Size(
                (int)Math.Ceiling(width * 96d / _dpi),
                (int)Math.Ceiling(top * 96d / _dpi)),
            _dpi);
        ApplyPosition();
        Invalidate();
    }

    private void ApplyPosition()
    {
        var bounds = _target;
        if (_opening && _animate)
        {
            // Progress falls from 1 to 0 over 150 ms, and the offset shrinks with its square.
            // Example: at 75 ms, progress is 0.5, so an offset of P(6)=6 becomes round(1.5), which
            // is 2.
            var progress = 1 - Math.Clamp(_motionClock.Elapsed.TotalMilliseconds / 150, 0, 1);
            var inset = (int)Math.Round(P(6) * progress * progress);
            bounds.Offset(TrayPlacement.Approach(_edge, inset));
        }

        // Assigns only on change, so timer ticks after the slide-in don't move the window.
        if (Bounds != bounds) Bounds = bounds;
    }

    private void Animate()
    {
        if (_opening)
        {
            if (_motionClock.Elapsed.TotalMilliseconds >= 150)
            {
                _opening = false;
                SetMotion();
            }

            ApplyPosition();
        }

        // Only the default icon pulses, so only then does the dot need redrawing on each tick.
        if (_content.State.Icon == default)
            Invalidate(_dot);
    }

    private void SetMotion()
    {
        // The timer stops before the form is shown, when animations are off, and once the slide-in
        // is over unless the default icon still needs its pulse.
        if (!_ready || !_animate || (!_opening && _content.State.Icon != default))
        {
            _motion.Stop();
            return;
        }

        _motion.Interval = _opening ? 16 : 80;
        _motion.Start();
    }

    private void ApplyTheme()
    {
        BackColor = _theme.Surface;
        ForeColor = _theme.Text;
        _brand.ForeColor = _state.ForeColor = _time.ForeColor = _theme.Text;
        _account.ForeColor = _timeCaption.ForeColor = _place.ForeColor = _theme.Muted;
        _primary.Backdrop = _theme.Footer;
        _primary.SetTheme(_theme, _contentDpi);
        _uninstall.SetTheme(_theme, _contentDpi);
        Invalidate();
    }

    private void UpdateFonts()
    {
        // The old fonts are disposed only after every control has a new font, so no control ever
        // holds a disposed font.
        var old = _fonts.ToArray();
        _fonts.Clear();
        _brand.Font = SemiboldFont(14);
        _state.Font = SemiboldFont(14);
        _place.Font = _timeCaption.Font = _account.Font = PixelFont(12);
        _time.Font = SemiboldFont(40, true);
        _primary.Font = SemiboldFont(14);
        _primary.SetTheme(_theme, _contentDpi);
        _uninstall.SetTheme(_theme, _contentDpi);
        foreach (var font in old) font.Dispose();
    }

    protected override void OnDpiChanged(WinForms.DpiChangedEventArgs e)
    {
        _dpi = e.DeviceDpiNew;
        var iconBounds = _iconBounds() ?? _openingAnchor;
        _contentDpi = TrayPlacement.FitContentDpi(WinForms.Screen.FromRectangle(iconBounds).WorkingArea, _dpi);
        // Cancelling skips the suggested window rectangle. The new size comes from ResizeToContent
        // at the new DPI.
        e.Cancel = true;
        base.OnDpiChanged(e);
        UpdateFonts();
        ResizeToContent();
        UpdateRegion();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        UpdateRegion();
    }

    private void UpdateRegion()
    {
        // Clipping is used only when native rounded corners are unavailable and the client area is
        // non-empty.
        if (!_fallbackCorners || ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
        using var path = TrayDrawing.Rounded(
            new RectangleF(0, 0, ClientSize.Width, ClientSize.Height), P(18));
        var old = Region;
        Region = new Region(path);
        // The previous region is disposed after it has been replaced.
        old?.Dispose();
    }

    protected override void OnPaint(WinForms.PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        if (!_footer.IsEmpty)
        {
            using var footer = new SolidBrush(_theme.Footer);
            using var divider = new Pen(_theme.Divider);
            // The footer fill and divider are drawn without antialiasing, so their straight edges
            // stay crisp.
            e.Graphics.SmoothingMode = SmoothingMode.None;
            e.Graphics.FillRectangle(footer, _footer);
            e.Graphics.DrawLine(divider, 0, _footer.Top, Width, _footer.Top);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        }

        if (ClientSize.Width > 2 && ClientSize.Height > 2)
        {
            // The half-pixel offset puts the 1 px pen on whole pixels along the rounded border.
            using var border = TrayDrawing.Rounded(new RectangleF(.5f, .5f, Width - 1, Height - 1), P(18));
            using var pen = new Pen(_theme.Border);
            e.Graphics.DrawPath(pen, border);
        }

        if (!_mark.IsEmpty)
        {
            // The mark is drawn on a 16-unit grid scaled to the mark's width: three bars, the
            // middle one split into an ink part and an accent part.
            var unit = _mark.Width / 16f;
            using var ink = new SolidBrush(_theme.Text);
            using var mint = new SolidBrush(_theme.HighContrast ? _theme.Text : _theme.Primary);
            e.Graphics.SmoothingMode = SmoothingMode.None;
            e.Graphics.FillRectangle(ink, _mark.X, _mark.Y + unit * 2, _mark.Width, unit * 2);
            e.Graphics.FillRectangle(ink, _mark.X, _mark.Y + unit * 7, unit * 9.5f, unit * 2);
            e.Graphics.FillRectangle(mint, _mark.X + unit * 11.5f, _mark.Y + unit * 7, unit * 4.5f, unit * 2);
            e.Graphics.FillRectangle(ink, _mark.X, _mark.Y + unit * 12, _mark.Width, unit * 2);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        }

        if (!_card.IsEmpty)
        {
            using var path = TrayDrawing.Rounded(_card, P(8));
            using var surface = new SolidBrush(_theme.TimeSurface);
            using var border = new Pen(_theme.TimeBorder);
            e.Graphics.FillPath(surface, path);
            e.Graphics.DrawPath(border, path);
        }

        if (_dot.IsEmpty) return;

        // In high contrast, the dot uses the text color instead of the state color.
        var (glyph, color) = TrayState.Appearance(_content.State.Icon, _theme.Dark);
        var dotInk = _theme.HighContrast ? _theme.Text : color;
        if (_animate && _content.State.Icon == default)
        {
            // The pulse runs from 0 to 1 over a 2 s period. The halo diameter grows from P(20) to
            // P(24), and its alpha from 17 to 35.
            var pulse = (1 + Math.Sin(_motionClock.Elapsed.TotalMilliseconds * Math.PI / 1000)) / 2;
            var diameter = P(20) + (float)pulse * P(4);
            using var halo = new SolidBrush(Color.FromArgb(17 + (int)(pulse * 18), dotInk));
            e.Graphics.FillEllipse(
                halo, _dot.X + (_dot.Width - diameter) / 2, _dot.Y + (_dot.Height - diameter) / 2,
                diameter, diameter);
        }

        using var ring = new SolidBrush(dotInk);
        // A solid disc of P(17) is centred in the dot, with the glyph drawn inset P(3) in the
        // surface color.
        float size = P(17);
        var dotX = _dot.X + (_dot.Width - size) / 2;
        var dotY = _dot.Y + (_dot.Height - size) / 2;
        e.Graphics.FillEllipse(ring, dotX, dotY, size, size);
        var icon = new RectangleF(dotX + P(3), dotY + P(3), P(11), P(11));
        TrayDrawing.Glyph(e.Graphics, glyph, icon, _theme.Surface, Math.Max(1.2f, P(1)));
    }

    private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e) => QueueSettings();
    private void OnDisplayChanged(object? sender, EventArgs e) => QueueSettings();
    private void OnColorsChanged(Windows.UI.ViewManagement.UISettings sender, object args) => QueueSettings();
    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        // Base handling runs first. After that, theme and setting messages queue a refresh once
        // the form is shown.
        if (_ready && m.Msg is WmSettingChange or NativeMethods.WmThemeChanged
            or WmDwmColorizationColorChanged)
            QueueSettings();
    }

    private void QueueSettings()
    {
        // Merges bursts of notifications into one posted refresh. The flag is cleared at the start
        // of the callback, so a change that arrives during the refresh queues another.
        if (!_ready || Interlocked.Exchange(ref _settingsPosted, 1) != 0) return;

        try
        {
            BeginInvoke(() =>
            {
                Volatile.Write(ref _settingsPosted, 0);
                if (IsDisposed) return;
                _theme = FlyoutTheme.Current();
                _animate = WindowsFlyout.Animations() && !_theme.HighContrast;
                // Turning animations off in the middle of the slide-in ends it at once, at the
                // final position.
                if (!_animate) _opening = false;
                var iconBounds = _iconBounds() ?? _openingAnchor;
                var fitted = TrayPlacement.FitContentDpi(WinForms.Screen.FromRectangle(iconBounds).WorkingArea, _dpi);
                // Fonts are rebuilt only when the fitted DPI changes. Colors, layout and motion
                // are refreshed every time.
                if (fitted != _contentDpi)
                {
                    _contentDpi = fitted;
                    UpdateFonts();
                }
                ApplyTheme();
                ResizeToContent();
                SetMotion();
            });
        }
        catch (InvalidOperationException)
        {
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cleared first so that no refresh is queued while tearing down. The static
            // SystemEvents handlers are removed so they stop referencing this form.
            _ready = false;
            WinForms.Application.RemoveMessageFilter(this);
            SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
            SystemEvents.DisplaySettingsChanged -= OnDisplayChanged;
            if (_uiSettings is not null) _uiSettings.ColorValuesChanged -= OnColorsChanged;
            _uiSettings = null;
            _motion.Dispose();
            _toolTip.Dispose();
        }

        base.Dispose(disposing);
        if (disposing)
        {
            // The fonts are released after base.Dispose has disposed the controls that used them.
            foreach (var font in _fonts) font.Dispose();
            _fonts.Clear();
        }
    }

    /// <summary>
    /// Every pixel size inside the panel goes through the content DPI.
    /// </summary>
    private int P(int dip) => TrayPlacement.Scale(dip, _contentDpi);

    private static WinForms.Label Label(string value = "", bool center = false, bool singleLine = false) => new()
    {
        Text = value,
        TextAlign = center ? ContentAlignment.MiddleCenter : ContentAlignment.MiddleLeft,
        BackColor = Color.Transparent,
        AccessibleRole = WinForms.AccessibleRole.Text,
        AutoEllipsis = singleLine,
        UseMnemonic = false
    };

    /// <summary>
    /// Picks the first preferred family that is installed. A missing family resolves to a different
    /// name, so the name comparison detects it.
    /// </summary>
    private static readonly Lazy<string> FontName = new(() =>
    {
        foreach (var name in new[] { "Segoe UI Variable Text", "Segoe UI Variable", "Segoe UI" })
        {
            using var test = new Font(name, 12);
            if (string.Equals(test.FontFamily.Name, name, StringComparison.OrdinalIgnoreCase))
                return name;
        }

        return SystemFonts.MessageBoxFont?.FontFamily.Name ?? FontFamily.GenericSansSerif.Name;
    });

    private static readonly Lazy<string?> Semibold = new(() => Installed(
        "Segoe UI Variable Text Semibold", "Segoe UI Semibold"));

    private static readonly Lazy<string?> DisplaySemibold = new(() => Installed(
        "Segoe UI Variable Display Semibold", "Segoe UI Variable Display Semib", "Segoe UI Semibold"));

    /// <summary>
    /// Returns the first name that resolves to itself, or null when none of the names does.
    /// </summary>
    private static string? Installed(params string[] names)
    {
        foreach (var name in names)
        {
            using var test = new Font(name, 12);
            if (string.Equals(test.FontFamily.Name, name, StringComparison.OrdinalIgnoreCase))
                return name;
        }

        return null;
    }

    /// <summary>
    /// Sizes are given in pixels, so P alone decides how large the font is. Each font is tracked
    /// for disposal.
    /// </summary>
    private Font PixelFont(int dip, FontStyle style = FontStyle.Regular, string? family = null)
    {
        var font = new Font(family ?? FontName.Value, P(dip), style, GraphicsUnit.Pixel);
        _fonts.Add(font);
        return font;
    }

    private Font SemiboldFont(int dip, bool display = false)
    {
        var family = (display ? DisplaySemibold : Semibold).Value;
        // When no semibold family is installed, it uses bold in the regular family.
        return family is not null
            ? PixelFont(dip, FontStyle.Regular, family)
            : PixelFont(dip, FontStyle.Bold);
    }

    /// <summary>
    /// Draws each digit in a cell as wide as the widest digit, so the text doesn't shift as the
    /// time changes.
    /// </summary>
    private sealed class CountedTimeLabel : WinForms.Label
    {
        public CountedTimeLabel()
        {
            AccessibleRole = WinForms.AccessibleRole.Text;
            BackColor = Color.Transparent;
            UseMnemonic = false;
        }

        protected override void OnPaint(WinForms.PaintEventArgs e)
        {
            const WinForms.TextFormatFlags flags =
                WinForms.TextFormatFlags.NoPadding | WinForms.TextFormatFlags.NoPrefix |
                WinForms.TextFormatFlags.SingleLine | WinForms.TextFormatFlags.VerticalCenter;
            var digit = "0123456789".Max(c => TextRenderer.MeasureText(
                e.Graphics, c.ToString(), Font, new(int.MaxValue, int.MaxValue), flags).Width);
            var colon = TextRenderer.MeasureText(
                e.Graphics, ":", Font, new(int.MaxValue, int.MaxValue), flags).Width;
            // Falls back to plain drawing for the dash or when the cells would overflow. Example:
            // with 24 px digits and a 10 px colon, "12:34" needs 106 px.
            if (Text.Sum(c => c == ':' ? colon : digit) > Width || Text == "—")
            {
                TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, flags);
                return;
            }

            var x = 0;
            foreach (var ch in Text)
            {
                var width = ch == ':' ? colon : digit;
                TextRenderer.DrawText(e.Graphics, ch.ToString(), Font, new Rectangle(x, 0, width, Height), ForeColor,
                    flags | WinForms.TextFormatFlags.HorizontalCenter);
                x += width;
            }
        }
    }
}
