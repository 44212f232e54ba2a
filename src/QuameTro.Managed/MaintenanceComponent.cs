/*
 * Reports the installed maintenance executable's file version as a major.minor.build string, or
 * null when the file can't be read or the version text is rejected.
 */
using System;
using System.Diagnostics;
using System.IO;
using QuameTro.Core.Updates;

namespace QuameTro.Managed;

internal static class MaintenanceComponent
{
    public static string? Version
    {
        get
        {
            try
            {
                var info = FileVersionInfo.GetVersionInfo(Path.Combine(ManagedFiles.InstallRoot, "maintenance", "QuameTro.Managed.exe"));
                var version = $"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}";
                // The parsed result is discarded; this call only stops the return by throwing.
                ReleaseManifest.ParseVersion(version);
                return version;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                return null;
            }
        }
    }
}
