/*
 * Keeps a per-user update bearer token in a volatile registry key, encrypted with
 * CurrentUser-scope DPAPI and fixed entropy, next to a start id. Write stores it in the current
 * user's hive, and Read opens the same path under HKEY_USERS by SID. Both run the same token
 * check, so a failing token is silently not stored or comes back as null.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace QuameTro.Managed;

internal static class UpdateBearer
{
    private const string Path = @"Software\QuameTro\ManagedBearer";
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("QuameTro update HTTP bearer v1");
    /// <summary>
    /// Only ASCII letters, digits and -_+/=.~ are allowed, so the ASCII encoding used by Write and
    /// Read loses nothing; length is 1 to 16000.
    /// </summary>
    private static bool Valid(string token) => token.Length is > 0 and <= 16000 && token.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '+' or '/' or '=' or '.' or '~');
    public static void Write(string token, string startId)
    {
        if (!Valid(token)) return;
        // A volatile key is kept only in memory and is discarded when the hive unloads, for
        // example at logoff.
        using var key = Registry.CurrentUser.CreateSubKey(Path, writable: true, RegistryOptions.Volatile);
        var bytes = Encoding.ASCII.GetBytes(token);
        try { key.SetValue("Bearer", ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser), RegistryValueKind.Binary); key.SetValue("Check", startId, RegistryValueKind.String); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
    public static (string Token, string StartId)? Read(string userSid)
    {
        using var key = Registry.Users.OpenSubKey($"{userSid}\\{Path}");
        // Returns null for missing values, ciphertext outside 1 to 17000 bytes, or a Check value
        // that isn't 32 hex digits in Guid "N" format.
        if (key?.GetValue("Bearer") is not byte[] data || data.Length is < 1 or > 17000 || key.GetValue("Check") is not string start || !Guid.TryParseExact(start, "N", out _)) return null;
        var raw = ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);
        // The decrypted bytes are checked again and zeroed whichever way Valid decides.
        try { var token = Encoding.ASCII.GetString(raw); return Valid(token) ? (token, start) : null; }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }
}
