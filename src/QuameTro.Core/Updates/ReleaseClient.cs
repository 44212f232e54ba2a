/*
 * Fetches the signed release offer for one runtime and the files it names, with the user's update
 * bearer. The offer is {"manifest": base64, "signature": base64}: the signature is ECDSA P-256 with
 * SHA-256 in IEEE P1363 form (r then s, 64 bytes) over the exact manifest bytes, checked with the
 * public key from the machine configuration. The manifest is UTF-8 JSON
 * {"rid", "version", "files": [{"file", "size", "sha256"}]}. Each file is served at
 * releases/{rid}/{version}/{file} and staged against its size and SHA-256 on the way in.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using QuameTro.Core.Sync;

namespace QuameTro.Core.Updates;

/// <summary>
/// http must carry the server's BaseAddress; publicKey is a base64 SubjectPublicKeyInfo.
/// </summary>
public sealed class ReleaseClient(HttpClient http, string bearer, string rid, string publicKey)
{
    private const string Releases = "/api/v1/agent/releases";

    private sealed record Offer(string Manifest, string Signature);
    private sealed record Release(string Rid, string Version, BundleFile[] Files);

    /// <summary>
    /// Refuses with InvalidDataException an offer whose signature does not verify, that is made for
    /// another runtime, or whose files are not exactly the keys of ProductFiles. A version outside
    /// major.minor.build throws from ParseVersion.
    /// </summary>
    public async Task<BundleManifest> GetBundleAsync(CancellationToken token)
    {
        using var response = await GetAsync($"{Releases}/{rid}", token).ConfigureAwait(false);
        var offer = JsonSerializer.Deserialize<Offer>(await response.Content.ReadAsStringAsync(token).ConfigureAwait(false), JsonSerializerOptions.Web)
            ?? throw new InvalidDataException("Empty release offer.");
        var manifest = Convert.FromBase64String(offer.Manifest);
        using (var key = ECDsa.Create())
        {
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            if (!key.VerifyData(manifest, Convert.FromBase64String(offer.Signature), HashAlgorithmName.SHA256))
                throw new InvalidDataException("The release offer is not signed with the configured key.");
        }
        var release = JsonSerializer.Deserialize<Release>(manifest, JsonSerializerOptions.Web);
        if (release?.Rid != rid || release.Files is not { } files || files.Length != BundleManifest.ProductFiles.Count
            || files.Select(file => file.File).Distinct().Count(BundleManifest.ProductFiles.ContainsKey) != files.Length)
            throw new InvalidDataException("The release offer does not name exactly the product files for this machine.");
        ReleaseManifest.ParseVersion(release.Version);
        return new BundleManifest(release.Version, files);
    }

    /// <summary>Creates destinationPath, which must not exist yet, and flushes it once staged.</summary>
    public async Task StageBundleFileAsync(BundleManifest bundle, BundleFile file, string destinationPath, CancellationToken token)
    {
        using var response = await GetAsync($"{Releases}/{rid}/{bundle.Version}/{file.File}", token).ConfigureAwait(false);
        await using var source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        await using var destination = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        await file.StageAsync(source, destination, token).ConfigureAwait(false);
        destination.Flush(true);
    }

    private async Task<HttpResponseMessage> GetAsync(string route, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, route);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        if (response.IsSuccessStatusCode) return response;
        response.Dispose();
        throw new AgentApiException(response.StatusCode, route);
    }
}
