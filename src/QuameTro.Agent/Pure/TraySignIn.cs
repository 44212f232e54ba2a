/*
 * Why the tray has no running session. The tray starts at Automatic (a silent or prompted sign-in
 * is under way) and returns to it once tracking runs; the other members name the reason sign-in
 * stopped.
 */
namespace QuameTro.Agent.Pure;

internal enum TraySignIn { Automatic, SetupNeeded, Offline, NeedsInteraction, HttpsRequired }
