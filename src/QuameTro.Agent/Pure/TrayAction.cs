/*
 * What the flyout's primary button does in a given tray state. None hides the button and the
 * footer band.
 */
namespace QuameTro.Agent.Pure;

internal enum TrayAction { None, Pause, Resume, OpenSettings, SignIn, Update }
