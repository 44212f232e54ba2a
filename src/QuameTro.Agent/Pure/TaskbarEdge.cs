/*
 * The display edge the taskbar sits on. The flyout opens against it and slides in from it.
 */
namespace QuameTro.Agent.Pure;

internal enum TaskbarEdge { Bottom, Top, Left, Right }
