/*
 * Deletes files, directories and registry key trees through Win32 and native calls without passing
 * through links. For files, Remove first pins every ancestor folder by holding a handle on it and
 * rejects any ancestor that is a reparse point. RemovePinned then opens the target itself, empties
 * directories depth-first and marks each entry for deletion through its own handle. For the
 * registry, OpenKey opens one component at a time and rejects any key that carries a link value,
 * and RemoveSubtree deletes children before their parents. Failures surface as Win32Exception with
 * the native error code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace QuameTro.Removal;

/// <summary>File and registry deletion that refuses to follow links.</summary>
public static class WindowsCleanup
{
    /// <summary>
    /// Open uses these access rights and flags, and OpenKey also adds Delete to the registry access
    /// of a leaf it will delete.
    /// </summary>
    const uint ReadAttributes = 0x0080;
    const uint Delete = 0x00010000;
    const uint OpenReparsePoint = 0x00200000;
    const uint BackupSemantics = 0x02000000;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeFileHandle CreateFile(
        string path,
        uint access,
        uint share,
        IntPtr security,
        uint disposition,
        uint flags,
        IntPtr template);

    /// <summary>
    /// Matches the two-uint record that Attributes requests with a size of 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct FileAttributeTag
    {
        public uint Attributes;
        public uint ReparseTag;
    }

    [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandleEx", SetLastError = true)]
    static extern bool GetFileInformation(
        SafeFileHandle file,
        int type,
        out FileAttributeTag info,
        uint size);

    [DllImport("kernel32.dll", EntryPoint = "SetFileInformationByHandle", SetLastError = true)]
    static extern bool SetDispositionEx(
        SafeFileHandle file,
        int type,
        ref uint info,
        uint size);

    [DllImport("kernel32.dll", EntryPoint = "SetFileInformationByHandle", SetLastError = true)]
    static extern bool SetDisposition(
        SafeFileHandle file,
        int type,
        ref byte info,
        uint size);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool MoveFileEx(string path, string? target, uint flags);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    static extern int RegOpenKeyEx(
        SafeRegistryHandle key,
        string child,
        uint options,
        uint desired,
        out SafeRegistryHandle opened);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    static extern int RegQueryValueEx(
        SafeRegistryHandle key,
        string value,
        IntPtr reserved,
        out uint type,
        IntPtr data,
        ref uint size);

    [DllImport("ntdll.dll")]
    static extern int NtDeleteKey(SafeRegistryHandle key);

    [DllImport("ntdll.dll")]
    static extern int RtlNtStatusToDosError(int status);

    /// <summary>Deletes a file or directory at its existing path.</summary>
    public static bool Remove(string path)
    {
        // Disposing pins releases the ancestor handles only after the deletion has finished.
        using var pins = new Pins();
        // The path must contain a backslash, because otherwise LastIndexOf returns -1 and the
        // range throws.
        var parent = path[..path.LastIndexOf('\\')];
        return pins.Pin(parent) && RemovePinned(path);
    }

    /// <summary>Keeps the handles of the path and its ancestors open until disposed.</summary>
    public static IDisposable? PinHive(string path)
    {
        var pins = new Pins();
        try
        {
            // On success the caller owns the handles and must dispose the result to release them.
            if (pins.Pin(path)) return pins;
            pins.Dispose();
            return null;
        }
        catch
        {
            pins.Dispose();
            throw;
        }
    }

    static bool RemovePinned(string path)
    {
        // The open does not follow a final link, so a symlink or junction here is deleted as
        // itself and its target is left alone.
        using var file = Open(path, ReadAttributes | Delete, true);
        if (file is null) return false;
        var attributes = Attributes(file, path);
        // Only real directories are recursed into. A directory that is also a reparse point falls
        // through and is removed as a single entry.
        if ((attributes & ((uint)FileAttributes.Directory | (uint)FileAttributes.ReparsePoint)) ==
            (uint)FileAttributes.Directory)
        {
            // Lock errors 32 and 33 from children are held so the remaining siblings are still
            // tried. The most recent one is rethrown afterwards, and any other error stops the
            // loop at once.
            Exception? last = null;
            foreach (var child in Directory.GetFileSystemEntries(path))
                try { RemovePinned(child); }
                catch (Win32Exception exception) when (exception.NativeErrorCode is 32 or 33)
                { last = exception; }
            if (last is not null) throw last;
        }

        // POSIX disposition removes files and directories.
        var posix = 0x13u; // DELETE | POSIX_SEMANTICS | IGNORE_READONLY_ATTRIBUTE
        // Children are removed before this point because a directory must be empty before it can
        // be deleted.
        if (SetDispositionEx(file, 21, ref posix, 4)) return true;
        var error = Marshal.GetLastWin32Error();
        // For these three errors the code retries with the older one-byte disposition. Any other
        // error skips the retry.
        if (error is 1 or 50 or 87)
        {
            byte disposition = 1;
            if (SetDisposition(file, 4, ref disposition, 1)) return true;
            error = Marshal.GetLastWin32Error();
        }
        // Access denied on an executable is reported as a sharing violation.
        if (error == 5 &&
            (attributes & ((uint)FileAttributes.Directory | (uint)FileAttributes.ReparsePoint)) == 0 &&
            path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new Win32Exception(32,
                "Windows could not unmap " + path + " for deletion.");
        }

        throw new Win32Exception(error,
            "Cannot delete " + path + " (Win32 " + error + ").");
    }

    static SafeFileHandle? Open(string path, uint access, bool denyOthersDelete)
    {
        // BackupSemantics allows directories to be opened, and OpenReparsePoint opens a link
        // instead of its target.
        var file = CreateFile(
            path,
            access,
            denyOthersDelete ? 3u : 7u,
            IntPtr.Zero,
            3,
            OpenReparsePoint | BackupSemantics,
            IntPtr.Zero);
        // An invalid handle is disposed before returning. Errors 2 and 3 give null, and every
        // other error throws.
        if (!file.IsInvalid) return file;
        var error = Marshal.GetLastWin32Error();
        file.Dispose();
        if (error is 2 or 3) return null;
        throw new Win32Exception(error,
            "Cannot open " + path + " (Win32 " + error + ").");
    }

    static uint Attributes(SafeFileHandle file, string path)
    {
        const int FileAttributeTagInfo = 9;
        // Error reads the last Win32 error, so it must run straight after the failing call.
        if (!GetFileInformation(file, FileAttributeTagInfo, out var info, 8)) throw Error("Cannot check attributes of " + path);
        return info.Attributes;
    }

    /// <summary>Opens under <paramref name="root"/> without following final-name links.</summary>
    public static RegistryKey? OpenKey(RegistryKey root, string path, bool writable)
    {
        // Opens without delete access. The final component gets write rights only if writable is
        // true.
        return OpenKey(root, path, writable, false);
    }

    static RegistryKey? OpenKey(RegistryKey root, string path, bool writable, bool delete)
    {
        var current = root;
        try
        {
            // Each component is opened on its own, so a link at any level is caught, not only one
            // at the final name. For example, "a\b" opens "a" with read rights and then "b" with
            // the leaf rights.
            var parts = path.Split('\\');
            for (var i = 0; i < parts.Length; i++)
            {
                var leaf = i == parts.Length - 1;
                var desired = (uint)((leaf && writable ? 0x2001F : 0x20019) | 0x0100);
                if (leaf && delete) desired |= Delete;
                var status = RegOpenKeyEx(
                    current.Handle,
                    parts[i],
                    0x8 /* REG_OPTION_OPEN_LINK */,
                    desired,
                    out var opened);
                if (status != 0)
                {
                    opened?.Dispose();
                    if (status is 2 or 3) return null;
                    throw new Win32Exception(status,
                        "Cannot open registry key " + path + " (Win32 " + status + ").");
                }

                uint size = 0;
                // The query uses a null buffer and a size of 0, so it only reports whether the
                // value exists and what type it has.
                var linkStatus = RegQueryValueEx(
                    opened,
                    "SymbolicLinkValue",
                    IntPtr.Zero,
                    out var type,
                    IntPtr.Zero,
                    ref size);
                // A status of 0 or 234 together with type 6 marks the key as a link. Status 2
                // means the value is absent and is accepted as a plain key.
                if ((linkStatus == 0 || linkStatus == 234) && type == 6)
                {
                    opened.Dispose();
                    throw new IOException("Refusing to follow a registry link at " + path);
                }
                if (linkStatus is not (0 or 2 or 234))
                {
                    opened.Dispose();
                    throw new Win32Exception(linkStatus,
                        "Cannot check registry key " + path + ".");
                }

                // The root belongs to the caller and is never disposed here. Intermediate keys are
                // disposed once they are replaced.
                if (!ReferenceEquals(current, root)) current.Dispose();
                // FromHandle takes over ownership of the native handle.
                current = RegistryKey.FromHandle(opened);
            }

            var result = current;
            // Resetting current to root stops the finally block from disposing the returned key.
            // On an exception, it disposes the key that was open at the time.
            current = root;
            return result;
        }
        finally
        {
            if (!ReferenceEquals(current, root)) current.Dispose();
        }
    }

    /// <summary>Removes a key tree without following registry links.</summary>
    public static void RemoveRegistryTree(RegistryKey root, string path)
    {
        // For "Software\Vendor", the parent is "Software" and the subtree removed is "Vendor". If
        // the parent is missing, nothing happens.
        var split = path.LastIndexOf('\\');
        if (split < 0) throw new ArgumentException("Expected a parent key.");
        using var parent = OpenKey(root, path[..split], true);
        if (parent is not null) RemoveSubtree(parent, path[(split + 1)..]);
    }

    static void RemoveSubtree(RegistryKey parent, string name)
    {
        using var key = OpenKey(parent, name, false, true);
        if (key is null) return;
        // Children are deleted first, because a key cannot be deleted while it still has subkeys.
        foreach (var child in key.GetSubKeyNames()) RemoveSubtree(key, child);
        // Deleting through the open handle acts on the exact key that was opened and checked, not
        // on a name that is looked up again.
        var status = NtDeleteKey(key.Handle);
        if (status != 0) throw new Win32Exception(
            RtlNtStatusToDosError(status),
            "Cannot delete registry key " + name + ".");
    }

    public static void DeleteAtBoot(string path)
    {
        // A null target together with this flag schedules deletion of the path at the next reboot.
        if (!MoveFileEx(path, null, 0x00000004))
            throw Error("Cannot schedule deletion at reboot for " + path);
    }

    static Win32Exception Error(string message)
    {
        var error = Marshal.GetLastWin32Error();
        return new Win32Exception(error,
            message + " (Win32 " + error + ").");
    }

    sealed class Pins : IDisposable
    {
        readonly List<SafeFileHandle> handles = [];

        public bool Pin(string path)
        {
            // A two-character path such as "C:" has nothing to pin.
            if (path.Length == 2) return true;
            // For "C:\a\b", the loop pins "C:\a" and then the whole path. The drive root itself is
            // never opened.
            for (var i = 3; i < path.Length; i++)
            {
                i = path.IndexOf('\\', i);
                if (i < 0) i = path.Length;
                var prefix = path[..i];
                var handle = WindowsCleanup.Open(prefix, ReadAttributes, true);
                if (handle is null) return false;
                // The handle is stored before the reparse check, so Dispose still frees it if the
                // check throws.
                handles.Add(handle);
                if ((Attributes(handle, prefix) & (uint)FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Refusing to traverse a reparse point at " + prefix);
            }
            return true;
        }

        public void Dispose()
        {
            // Handles are released in reverse order, deepest first.
            for (var i = handles.Count - 1; i >= 0; i--) handles[i].Dispose();
        }
    }
}
