/*
 * One snapshot of what the flyout shows. Value equality lets the flyout skip a relayout when a
 * refresh brings nothing new.
 */
namespace QuameTro.Agent.Pure;

/// <summary>Account is null while no account is linked; the flyout then shows a dash for the time.</summary>
internal sealed record TrayPanelContent(TrayState State, string? Account, long CountedSeconds, string? Place);
