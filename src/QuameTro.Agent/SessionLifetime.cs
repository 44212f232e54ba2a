/*
 * What the agent records about its own run in this user's hive. A Running value is set at start
 * and removed by MarkNormal, so finding it at start means the previous run ended some other way;
 * that is kept as UnexpectedExit until a runtime has reported it (MarkReported). MarkReady tells
 * the maintenance program, which reads ReadyPid after launching the agent, that it came up.
 */
using System.Diagnostics;
using System.Security.Claims;
using System.Security.Principal;
using Microsoft.Win32;
using QuameTro.Core.Removal;
using QuameTro.Managed;

namespace QuameTro.Agent;

internal sealed class SessionLifetime
{
    public SessionLifetime()
    {
        using var key = Registry.CurrentUser.CreateSubKey(UninstallPlan.ProductKey);
        if (key.GetValue("Running") is not null) key.SetValue("UnexpectedExit", 1, RegistryValueKind.DWord);
        Unexpected = key.GetValue("UnexpectedExit") is not null;
        key.SetValue("Running", Environment.ProcessId, RegistryValueKind.DWord);
    }

    /// <summary>The previous run ended without MarkNormal and no runtime has reported it yet.</summary>
    public bool Unexpected { get; private set; }

    /// <summary>
    /// An administrator whose token UAC filtered still counts: Administrators is then a deny-only
    /// group, which IsInRole does not see.
    /// </summary>
    public bool IsUserAdministrator
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator) ||
                identity.Claims.Any(claim => claim.Type == ClaimTypes.DenyOnlySid && claim.Value == "S-1-5-32-544");
        }
    }

    /// <summary>A DWORD, the form the maintenance program accepts.</summary>
    public void MarkReady()
    {
        using var process = Process.GetCurrentProcess();
        using var key = Registry.CurrentUser.CreateSubKey(ManagedFiles.ReadyKey(process.SessionId));
        key.SetValue("ReadyPid", Environment.ProcessId, RegistryValueKind.DWord);
    }

    public void MarkReported()
    {
        Unexpected = false;
        using var key = Registry.CurrentUser.CreateSubKey(UninstallPlan.ProductKey);
        key.DeleteValue("UnexpectedExit", false);
    }

    public void MarkNormal()
    {
        using var key = Registry.CurrentUser.CreateSubKey(UninstallPlan.ProductKey);
        key.DeleteValue("Running", false);
    }
}
