/*
 * Stages one bundle entry by delegating to ReleaseManifest.StageAsync with this file's name, size
 * and SHA-256.
 */
namespace QuameTro.Core.Updates;

public sealed record BundleFile(string File, long Size, string Sha256)
{
    public Task StageAsync(Stream source, Stream destination, CancellationToken token) =>
        new ReleaseManifest("", "", File, Size, Sha256, "").StageAsync(source, destination, token);
}
