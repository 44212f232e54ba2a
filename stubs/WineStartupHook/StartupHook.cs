/*
 * A development aid for running QuameTro's Windows programs under Wine, not part of the product.
 * Two things the programs do safely on Windows fail under Wine and take the process with them:
 * a method emitted at run time (as System.Text.Json and reflection emit for speed) being freed
 * again, and unwinding an exception that a reflection call carries, which Microsoft.Data.Sqlite's
 * type initializer does when it asks WinRT for Windows.Storage.ApplicationData, a class Wine cannot
 * activate. Loaded through DOTNET_STARTUP_HOOKS, this turns run-time code generation off, so the
 * libraries take their interpreted paths, and runs that initializer once, before Main, on a thread
 * of its own, so no thread of the program ever runs it.
 */
using System.Runtime.CompilerServices;

internal static class StartupHook
{
    public static void Initialize()
    {
        AppContext.SetSwitch("System.Runtime.CompilerServices.RuntimeFeature.IsDynamicCodeSupported", false);
        if (Type.GetType("Microsoft.Data.Sqlite.SqliteConnection, Microsoft.Data.Sqlite") is not { } sqlite) return;
        var thread = new Thread(() => RuntimeHelpers.RunClassConstructor(sqlite.TypeHandle));
        thread.Start();
        thread.Join();
    }
}
