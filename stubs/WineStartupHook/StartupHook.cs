/*
 * A development aid for running QuameTro's Windows programs under Wine, not part of the product.
 * Microsoft.Data.Sqlite's type initializer asks WinRT for Windows.Storage.ApplicationData. Wine
 * cannot activate that class; the library catches the failure as it does on Windows, but under
 * Wine the thread that unwound it cannot go on afterwards. Loaded through DOTNET_STARTUP_HOOKS,
 * this runs that initializer once, before Main, on a thread of its own, so no thread of the
 * program ever runs it.
 */
using System.Runtime.CompilerServices;

internal static class StartupHook
{
    public static void Initialize()
    {
        if (Type.GetType("Microsoft.Data.Sqlite.SqliteConnection, Microsoft.Data.Sqlite") is not { } sqlite) return;
        var thread = new Thread(() => RuntimeHelpers.RunClassConstructor(sqlite.TypeHandle));
        thread.Start();
        thread.Join();
    }
}
