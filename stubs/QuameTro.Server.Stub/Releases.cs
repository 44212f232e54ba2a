/*
 * Part of the development stand-in for the QuameTro server, not the real one: the two release
 * routes the maintenance program's ReleaseClient calls. Releases:Folder names a folder holding
 * QuameTro.Agent.exe and QuameTro.Managed.exe built for one runtime (Releases:Rid, win-x64 when
 * unset) at one version (Releases:Version, else the agent's file version, which only Windows reads
 * from a native executable). The offer's manifest lists each file's size and SHA-256 and is signed
 * with Releases:SigningKey, a base64 PKCS#8 ECDSA P-256 private key whose public half the machine
 * configuration carries as ReleasePublicKey. Without a folder or a key, or for another runtime or
 * version, the routes answer 404.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace QuameTro.Server.Stub;

internal static class Releases
{
    private static readonly string[] Files = ["QuameTro.Agent.exe", "QuameTro.Managed.exe"];

    /// <summary>Maps the routes on the group given, which requires a bearer this stand-in issued.</summary>
    public static void MapReleases(this IEndpointRouteBuilder agent, IConfiguration settings)
    {
        agent.MapGet("/releases/{rid}", (HttpContext context, string rid) =>
        {
            if (Find(settings, rid) is not { } release) return Missing(context, $"no release for {rid}");
            // Hashed on each request, so a file replaced in the folder is offered as it now is.
            var manifest = JsonSerializer.SerializeToUtf8Bytes(new
            {
                rid,
                version = release.Version,
                files = Files.Select(file =>
                {
                    using var stream = File.OpenRead(Path.Combine(release.Folder, file));
                    return new { file, size = stream.Length, sha256 = Convert.ToHexString(SHA256.HashData(stream)) };
                }).ToArray(),
            });
            using var key = ECDsa.Create();
            key.ImportPkcs8PrivateKey(Convert.FromBase64String(release.SigningKey), out _);
            context.Items["detail"] = $"{rid} {release.Version} offered";
            // SignData gives the IEEE P1363 form (r then s) that ReleaseClient verifies.
            return Results.Json(new
            {
                manifest = Convert.ToBase64String(manifest),
                signature = Convert.ToBase64String(key.SignData(manifest, HashAlgorithmName.SHA256)),
            });
        });

        agent.MapGet("/releases/{rid}/{version}/{file}", (HttpContext context, string rid, string version, string file) =>
        {
            if (Find(settings, rid) is not { } release || version != release.Version || !Files.Contains(file))
                return Missing(context, $"no {file} in {rid} {version}");
            context.Items["detail"] = $"{rid} {version} {file}";
            return Results.File(Path.Combine(release.Folder, file), "application/octet-stream");
        });
    }

    private static (string Folder, string Version, string SigningKey)? Find(IConfiguration settings, string rid)
    {
        if (settings["Releases:Folder"] is not { Length: > 0 } folder ||
            settings["Releases:SigningKey"] is not { Length: > 0 } signingKey ||
            rid != (settings["Releases:Rid"] ?? "win-x64"))
            return null;
        return (folder, settings["Releases:Version"] ?? FileVersion(Path.Combine(folder, Files[0])), signingKey);
    }

    private static string FileVersion(string path)
    {
        var info = FileVersionInfo.GetVersionInfo(path);
        return $"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}";
    }

    private static IResult Missing(HttpContext context, string detail)
    {
        context.Items["detail"] = detail;
        return Results.NotFound();
    }
}
