/*
 * The tray icon and the flyout's status dot. Tracking is the zero member on purpose: the flyout
 * pulses the dot only for the default value. TrayGlyph is the mark drawn inside the dot.
 */
namespace QuameTro.Agent.Pure;

internal enum TrayIconState { Tracking, Paused, SignedOut, Blocked, Error }

/// <summary>Trash is only drawn on the flyout's uninstall button, never for a state.</summary>
internal enum TrayGlyph { Check, Pause, Dash, Exclamation, Cross, Trash }
