/*
 * A verified release bundle: its major.minor.build version and the files it ships, each named by
 * a key of ProductFiles, which places that file under the install root.
 */
namespace QuameTro.Core.Updates;

public sealed record BundleManifest(string Version, BundleFile[] Files)
{
    /// <summary>
    /// Bundle file name to path relative to the install root: the agent sits in the root and the
    /// maintenance program in its maintenance folder. A bundle names exactly these keys.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ProductFiles { get; } = new Dictionary<string, string>
    {
        ["QuameTro.Agent.exe"] = "QuameTro.Agent.exe",
        ["QuameTro.Managed.exe"] = Path.Combine("maintenance", "QuameTro.Managed.exe"),
    };
}
