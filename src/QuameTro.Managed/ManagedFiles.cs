/*
 * Holds the control-file names, install and config paths, task name and registry key names that
 * the agent and the maintenance service share. WriteAtomic writes the full content to a sibling
 * .tmp file, flushes it to disk, and only then passes it to DurableFile.Replace to take the
 * target's place.
 */
using System;
using System.IO;
using System.Text;
using QuameTro.Core.Updates;

namespace QuameTro.Managed;

/// <summary>Shared Program Files control files.</summary>
internal static class ManagedFiles
{
    public const string StopName = "maintenance.stop";
    public const string UninstallRequestName = "uninstall.request";
    public const string EventDirectory = "maintenance-events";
    public const string TaskName = "QuameTro Managed Maintenance";
    /// <summary>
    /// Gives one key path per session id, so session 2 gives Software\QuameTro\Ready-2; the caller
    /// chooses the hive.
    /// </summary>
    public static string ReadyKey(int session) => $"Software\\QuameTro\\Ready-{session}";
    public static string InstallRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "QuameTro");
    public static string MachineConfig => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuameTro", "config.json");
    public static void WriteAtomic(string path, string value)
    {
        var tmp = path + ".tmp";
        // FileMode.Create truncates any leftover .tmp file. Flush(true) pushes the bytes past OS
        // buffers before the replace step.
        using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(System.Text.Encoding.UTF8.GetBytes(value)); stream.Flush(true); }
        DurableFile.Replace(tmp, path);
    }
}
