/*
 * Covers the update path from download to install. That path runs through signed release offers
 * fetched over HTTP, size and hash checks while staging files, version parsing, recovery decisions
 * and the BundleTransaction journal. The journal swaps staged files into the install folder. Each
 * test works in its own temporary root. Arrange writes old product files there, stages new ones
 * under maintenance-state\bundle-product\stage and returns a manifest of them. The transaction
 * tests call Prepare, Swap, then Commit or RollBack, each on a fresh BundleTransaction, so the
 * journal file and the folders, not any object, carry the state between steps.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuameTro.Core.Updates;

namespace QuameTro.Core.Tests;

public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// Created for each test instance and removed with its contents in Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("quametro-update-").FullName;

    private string Work => Path.Combine(_root, "maintenance-state", "bundle-product");

    /// <summary>
    /// A new instance on every call, so nothing survives between steps except the journal file and
    /// the folders.
    /// </summary>
    private BundleTransaction Store() => new(_root, Work, Path.Combine(_root, "maintenance-state", "bundle-update.json"));

    /// <summary>
    /// ProductFiles maps each bundle file name to its path under the install root.
    /// </summary>
    private string Target(string file) => Path.Combine(_root, BundleManifest.ProductFiles[file]);

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Size is the byte count and the hash is lower-case hex SHA-256.
    /// </summary>
    private static BundleFile Entry(string file, byte[] bytes) =>
        new(file, bytes.Length, Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant());

    /// <summary>Installs "old" product files (the maintenance one only when asked) and stages new ones.</summary>
    private BundleManifest Arrange(bool maintenanceInstalled)
    {
        // Creates the maintenance folder before any product file is written.
        Directory.CreateDirectory(Path.Combine(_root, "maintenance"));
        File.WriteAllText(Target("QuameTro.Agent.exe"), "old agent");
        if (maintenanceInstalled) File.WriteAllText(Target("QuameTro.Managed.exe"), "old maintenance");
        Directory.CreateDirectory(Path.Combine(Work, "stage"));
        var files = BundleManifest.ProductFiles.Keys.Select(file =>
        {
            // Each staged file holds "new " followed by its name, so a test can tell old from new
            // by reading it back.
            var bytes = Encoding.UTF8.GetBytes("new " + file);
            File.WriteAllBytes(Path.Combine(Work, "stage", file), bytes);
            return Entry(file, bytes);
        }).ToArray();
        // The manifest declares version 2.4.1.
        return new BundleManifest("2.4.1", files);
    }

    [Fact]
    public void BundleInstallPreparesSwapsVerifiesAndCommits()
    {
        var bundle = Arrange(maintenanceInstalled: true);
        var secured = new List<string>();

        // Prepare records a journal moving from 2.4.0 to the bundle's version.
        Store().Prepare("2.4.0", bundle);
        // Swap hands each replaced target to the first delegate; the second, null here, is the
        // hook the interrupted-swap test uses to throw between files.
        Store().Swap(secured.Add, null);
        // After the swap and before commit, the journal tells a restart to roll back.
        Assert.Equal(BundleRecovery.RollBack, Store().Read()!.Recovery);
        foreach (var file in bundle.Files)
            BundleTransaction.Verify(Target(file.File), file.Size, file.Sha256);
        Store().Commit(true, true);

        var journal = Store().Read()!;
        Assert.Equal(("2.4.0", "2.4.1", BundlePhase.Committed, BundleRecovery.None),
            (journal.From, journal.To, journal.Phase, journal.Recovery));
        // Every target is secured, in manifest order.
        Assert.Equal(bundle.Files.Select(file => Target(file.File)), secured);
        Assert.Equal("new QuameTro.Managed.exe", File.ReadAllText(Target("QuameTro.Managed.exe")));
    }

    [Fact]
    public void FailureAfterTheSwapRollsBackToThePreviousFiles()
    {
        // The maintenance program was not installed before, so rollback has to remove it rather
        // than restore it.
        var bundle = Arrange(maintenanceInstalled: false);
        Store().Prepare("2.4.0", bundle);
        // A no-op delegate, so only the paths the rollback secures are collected.
        Store().Swap(_ => { }, null);
        var secured = new List<string>();

        Store().RollBack(secured.Add, null);

        Assert.Equal("old agent", File.ReadAllText(Target("QuameTro.Agent.exe")));
        Assert.False(File.Exists(Target("QuameTro.Managed.exe")));
        // Only the restored agent is secured; the removed file is not.
        Assert.Equal([Target("QuameTro.Agent.exe")], secured);
        // Rollback leaves the journal Finalized with nothing left to recover.
        Assert.Equal((BundlePhase.Finalized, BundleRecovery.None), (Store().Read()!.Phase, Store().Read()!.Recovery));
    }

    [Fact]
    public void SwapInterruptedBetweenFilesRollsBackFromTheJournal()
    {
        var bundle = Arrange(maintenanceInstalled: true);
        Store().Prepare("2.4.0", bundle);

        // The hook throws partway through the swap.
        Assert.Throws<IOException>(() => Store().Swap(_ => { }, _ => throw new IOException("crash")));
        var journal = Store().Read()!;
        // The journal already asked for rollback before the crash.
        Assert.Equal(BundleRecovery.RollBack, journal.Recovery);
        Store().RollBack(_ => { }, null);

        Assert.Equal("old agent", File.ReadAllText(Target("QuameTro.Agent.exe")));
        // Both old files come back, whatever point the swap had reached.
        Assert.Equal("old maintenance", File.ReadAllText(Target("QuameTro.Managed.exe")));
        Assert.Equal(BundlePhase.Finalized, Store().Read()!.Phase);
    }

    [Fact]
    public void PrepareRefusesWhileAJournalIsLeftOver()
    {
        var bundle = Arrange(maintenanceInstalled: true);
        Store().Prepare("2.4.0", bundle);
        var leftover = Store().Read()!.Id;

        // A second Prepare with a journal still present throws and leaves that journal's id
        // untouched.
        Assert.Throws<InvalidOperationException>(() => Store().Prepare("2.4.0", bundle));
        Assert.Equal(leftover, Store().Read()!.Id);
    }

    [Fact]
    public void RecoverPicksTheCaseFromPhaseInstalledVersionAndBackup()
    {
        // A transaction caught in the Swapping phase, from 2.4.0 to 2.4.1.
        var swapping = new UpdateTransaction("2.4.0", "2.4.1", UpdatePhase.Swapping);

        // The installed version decides. Still the old one keeps the current files, already the
        // new one keeps what is installed, and no known version with a backup restores it.
        Assert.Equal(UpdateRecovery.KeepCurrent, swapping.Recover("2.4.0", false));
        Assert.Equal(UpdateRecovery.KeepInstalled, swapping.Recover("2.4.1", false));
        Assert.Equal(UpdateRecovery.RestoreBackup, swapping.Recover(null, true));
        // Once marked Swapped, the old version on disk calls for reconciling.
        Assert.Equal(UpdateRecovery.Reconcile, swapping.Swapped().Recover("2.4.0", false));
        // A rejected update only needs finishing, even with a backup present.
        Assert.Equal(UpdateRecovery.Finish, swapping.Rejected().Recover("2.4.0", true));
        // Complete reports Finalized as a rollback and RolledBack as a rejected update.
        Assert.Equal(UpdatePhase.Finalized, swapping.RolledBack().Phase);
        Assert.Equal(UpdatePhase.RolledBack, swapping.Rejected().Phase);
    }

    [Fact]
    public async Task StagingRejectsAWrongSizeOrHash()
    {
        var bytes = "agent"u8.ToArray();
        var file = Entry("QuameTro.Agent.exe", bytes);

        var longer = new MemoryStream();
        // One extra byte fails the size check, and the output stream stays empty.
        await Assert.ThrowsAsync<InvalidDataException>(() => file.StageAsync(new MemoryStream([.. bytes, 0]), longer, default));
        Assert.Equal(0, longer.Length);
        // A stream one byte shorter than the declared size fails too.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            (file with { Size = bytes.Length + 1 }).StageAsync(new MemoryStream(bytes), Stream.Null, default));
        // Right size but the hash of other bytes is rejected.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            (file with { Sha256 = Entry("", "other"u8.ToArray()).Sha256 }).StageAsync(new MemoryStream(bytes), Stream.Null, default));
        var staged = new MemoryStream();
        // Hash comparison ignores case, so upper-case hex passes.
        await (file with { Sha256 = file.Sha256.ToUpperInvariant() }).StageAsync(new MemoryStream(bytes), staged, default);
        Assert.Equal(bytes, staged.ToArray());
    }

    [Fact]
    public void ParseVersionAcceptsOnlyMajorMinorBuild()
    {
        Assert.Equal(new Version(2, 4, 1), ReleaseManifest.ParseVersion("2.4.1"));
        // Two parts and four parts both throw; exactly three are required.
        Assert.Throws<ArgumentException>(() => ReleaseManifest.ParseVersion("2.4"));
        Assert.Throws<ArgumentException>(() => ReleaseManifest.ParseVersion("2.4.1.0"));
    }

    [Fact]
    public async Task ReleaseClientTakesOnlyOffersSignedWithTheConfiguredKey()
    {
        // The client trusts key; stranger signs the first offer.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var agent = "new agent"u8.ToArray();
        var files = new[] { Entry("QuameTro.Agent.exe", agent), Entry("QuameTro.Managed.exe", "new maintenance"u8.ToArray()) };
        // Only the agent file is served for download, which is all the staging call below needs.
        var server = new ReleaseServer { ["/api/v1/agent/releases/win-x64/2.4.1/QuameTro.Agent.exe"] = agent };
        // The configured key is the SubjectPublicKeyInfo of key in Base64, and the bearer token
        // matches what ReleaseServer accepts.
        var client = new ReleaseClient(new HttpClient(server) { BaseAddress = new Uri("http://release.test") },
            "bearer-1", "win-x64", Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));

        server.Offer(stranger, files);
        // A manifest signed by another key is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => client.GetBundleAsync(default));
        server.Offer(key, files[..1]);
        // Signed with the right key but listing only the agent, the bundle is still refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => client.GetBundleAsync(default));
        server.Offer(key, files);
        var bundle = await client.GetBundleAsync(default);

        Assert.Equal("2.4.1", bundle.Version);
        // The files come back unchanged through the signed manifest.
        Assert.Equal(files, bundle.Files);
        var staged = Path.Combine(_root, "QuameTro.Agent.exe");
        // Downloads the agent from its versioned release path and writes it to the given file.
        await client.StageBundleFileAsync(bundle, bundle.Files[0], staged, default);
        Assert.Equal(agent, File.ReadAllBytes(staged));
    }

    /// <summary>Serves fixed bodies by path to requests carrying bearer-1, and 404 otherwise.</summary>
    private sealed class ReleaseServer : HttpMessageHandler
    {
        private readonly Dictionary<string, byte[]> _bodies = [];

        /// <summary>
        /// Write-only indexer that maps a request path to its body.
        /// </summary>
        public byte[] this[string path] { set => _bodies[path] = value; }

        public void Offer(ECDsa signer, BundleFile[] files)
        {
            // Web options give camelCase property names.
            var manifest = JsonSerializer.SerializeToUtf8Bytes(new { rid = "win-x64", version = "2.4.1", files }, JsonSerializerOptions.Web);
            this["/api/v1/agent/releases/win-x64"] = JsonSerializer.SerializeToUtf8Bytes(new
            {
                manifest = Convert.ToBase64String(manifest),
                signature = Convert.ToBase64String(signer.SignData(manifest, HashAlgorithmName.SHA256)),
            });
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(request.Headers.Authorization?.ToString() == "Bearer bearer-1" && _bodies.TryGetValue(request.RequestUri!.AbsolutePath, out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}
