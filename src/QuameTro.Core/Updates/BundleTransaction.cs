/*
 * Swaps the product files of a bundle through a journal, keeping all state on disk so every new
 * object over the same paths continues where an earlier one stopped. Prepare verifies the files
 * staged in work\stage and writes the journal. Swap records that recovery must roll back, then
 * moves each current target into work\backup and the staged file into its place. Commit ends the
 * transaction as applied; RollBack restores the backups, deletes targets that did not exist before,
 * and ends it as Finalized.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace QuameTro.Core.Updates;

/// <summary>Written as integers, so the member order is part of the journal file.</summary>
public enum BundlePhase
{
    Prepared,
    Swapping,
    Committed,
    Finalized,
}

public enum BundleRecovery
{
    None,
    RollBack,
}

/// <summary>One bundle file, the target it replaces relative to the root, and whether that target existed before.</summary>
public sealed record BundleEntry(string File, string Target, bool Existed);

public sealed record BundleJournal(Guid Id, string From, string To, BundlePhase Phase, BundleRecovery Recovery, BundleEntry[] Files);

public sealed class BundleTransaction(string root, string work, string journalPath)
{
    private string Stage => Path.Combine(work, "stage");
    private string Backup => Path.Combine(work, "backup");

    /// <summary>
    /// Refuses while a journal exists, since that transaction still awaits recovery. An old backup
    /// folder is cleared here, while no journal points at it, so a rollback can only restore
    /// backups this transaction made.
    /// </summary>
    public void Prepare(string installed, BundleManifest bundle)
    {
        if (File.Exists(journalPath)) throw new InvalidOperationException("An earlier bundle transaction awaits recovery.");
        var entries = new List<BundleEntry>();
        foreach (var file in bundle.Files)
        {
            Verify(Path.Combine(Stage, file.File), file.Size, file.Sha256);
            var target = BundleManifest.ProductFiles[file.File];
            entries.Add(new BundleEntry(file.File, target, File.Exists(Path.Combine(root, target))));
        }
        if (Directory.Exists(Backup)) Directory.Delete(Backup, true);
        Write(new BundleJournal(Guid.NewGuid(), installed, bundle.Version, BundlePhase.Prepared, BundleRecovery.None, [.. entries]));
    }

    /// <summary>
    /// Recovery = RollBack is persisted before the first move, so an interruption anywhere in the
    /// swap is undone. secure runs on each target once it holds the new file; afterMove follows it
    /// and is there to interrupt a swap between files.
    /// </summary>
    public void Swap(Action<string> secure, Action<string>? afterMove)
    {
        var journal = Read() ?? throw new InvalidOperationException("No bundle transaction is prepared.");
        Write(journal with { Phase = BundlePhase.Swapping, Recovery = BundleRecovery.RollBack });
        Directory.CreateDirectory(Backup);
        foreach (var entry in journal.Files)
        {
            var target = Path.Combine(root, entry.Target);
            if (entry.Existed) DurableFile.Replace(target, Path.Combine(Backup, entry.File));
            DurableFile.Replace(Path.Combine(Stage, entry.File), target);
            secure(target);
            afterMove?.Invoke(target);
        }
    }

    /// <summary>Only both confirmations, the agents' and the new maintenance program's, commit.</summary>
    public void Commit(bool agentsReady, bool maintenanceReady)
    {
        if (!agentsReady || !maintenanceReady) throw new InvalidOperationException("A bundle commits only once agents and maintenance are ready.");
        var journal = Read() ?? throw new InvalidOperationException("No bundle transaction to commit.");
        Write(journal with { Phase = BundlePhase.Committed, Recovery = BundleRecovery.None });
    }

    /// <summary>
    /// Safe to repeat after an interruption: a backup is moved back only while it exists, and a
    /// target the swap had not reached still holds the previous file.
    /// </summary>
    public void RollBack(Action<string> secure, Action<string>? afterMove)
    {
        var journal = Read() ?? throw new InvalidOperationException("No bundle transaction to roll back.");
        foreach (var entry in journal.Files)
        {
            var target = Path.Combine(root, entry.Target);
            var backup = Path.Combine(Backup, entry.File);
            if (!entry.Existed) File.Delete(target);
            else if (File.Exists(backup)) DurableFile.Replace(backup, target);
            if (File.Exists(target)) secure(target);
            afterMove?.Invoke(target);
        }
        Write(journal with { Phase = BundlePhase.Finalized, Recovery = BundleRecovery.None });
    }

    /// <summary>Null when no journal exists; malformed JSON throws.</summary>
    public BundleJournal? Read() =>
        File.Exists(journalPath) ? JsonSerializer.Deserialize<BundleJournal>(File.ReadAllText(journalPath)) : null;

    /// <summary>Throws InvalidDataException when the file's length or SHA-256 differs.</summary>
    public static void Verify(string path, long size, string sha256)
    {
        using var stream = File.OpenRead(path);
        ReleaseManifest.Check(path, stream.Length, SHA256.HashData(stream), size, sha256);
    }

    private void Write(BundleJournal journal)
    {
        var temporary = journalPath + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, journal);
            stream.Flush(true);
        }
        DurableFile.Replace(temporary, journalPath);
    }
}
