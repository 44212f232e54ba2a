/*
 * The journal of a single-executable update as earlier versions wrote it to update.json, and the
 * version pair a rolled-back update leaves in the schedule. Recover decides what an interrupted
 * transaction needs; the transitions return copies in the phase the maintenance program's Complete
 * maps to its event: Rejected to UpdateFailed, RolledBack to RolledBack.
 */
namespace QuameTro.Core.Updates;

/// <summary>Written as integers by default JSON, so the member order is part of update.json.</summary>
public enum UpdatePhase
{
    Swapping,
    Swapped,
    Committed,
    RolledBack,
    Finalized,
}

public enum UpdateRecovery
{
    /// <summary>The swap never began: From is still installed and no backup exists.</summary>
    KeepCurrent,
    /// <summary>No backup remains to restore, so whatever is installed stays.</summary>
    KeepInstalled,
    /// <summary>The backup of From is restored over the executable.</summary>
    RestoreBackup,
    /// <summary>A restore already consumed the backup before the journal recorded it.</summary>
    Reconcile,
    /// <summary>The phase is already terminal; the journal only needs completing.</summary>
    Finish,
}

public sealed record UpdateTransaction(string From, string To, UpdatePhase Phase)
{
    /// <summary>
    /// installedVersion is null when the executable is missing. Past Swapping, From installed with
    /// no backup can only mean a restore ran, because the restore persists Swapped before it
    /// replaces the executable.
    /// </summary>
    public UpdateRecovery Recover(string? installedVersion, bool backupExists) =>
        Phase is UpdatePhase.Committed or UpdatePhase.RolledBack or UpdatePhase.Finalized ? UpdateRecovery.Finish
        : backupExists ? UpdateRecovery.RestoreBackup
        : installedVersion != From ? UpdateRecovery.KeepInstalled
        : Phase == UpdatePhase.Swapping ? UpdateRecovery.KeepCurrent
        : UpdateRecovery.Reconcile;

    /// <summary>The update never took effect: Complete reports it as failed.</summary>
    public UpdateTransaction Rejected() => this with { Phase = UpdatePhase.RolledBack };

    public UpdateTransaction Swapped() => this with { Phase = UpdatePhase.Swapped };

    /// <summary>From was restored: Complete reports the rollback.</summary>
    public UpdateTransaction RolledBack() => this with { Phase = UpdatePhase.Finalized };
}

/// <summary>
/// The From → To pair of an update that rolled back, and the maintenance version that ran it, as
/// the schedule keeps them.
/// </summary>
public sealed record FailedUpdate(string From, string To, string MaintenanceVersion);
