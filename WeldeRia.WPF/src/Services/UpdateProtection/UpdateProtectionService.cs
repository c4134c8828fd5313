using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.Logging;
using WeldeRia.EntityFramework;
using WeldeRia.WPF.Services.Storage;

namespace WeldeRia.WPF.Services.UpdateProtection;

/// <summary>
/// The schema migration between versions, on the startup thread and before the application opens.
/// </summary>
/// <remarks>
/// When the database has history, a copy is taken before the migration and a journal marks the work
/// as being done. A start that stops in the middle puts the copy back, and the data is put back as it
/// was whenever the migration fails or loses rows.
/// </remarks>
public class UpdateProtectionService
{
    /// <summary>Migration attempts on a machine before the update is left alone and stops being retried.</summary>
    private const int MaxAttempts = 2;

    private readonly IDbContextFactory<ZenravanDbContext> _contextFactory;
    private readonly BackupService _backupService;
    private readonly DataLayout _layout;
    private readonly ILogger<UpdateProtectionService> _logger;
    private readonly InternalBackupStore _store;

    public UpdateProtectionService(IDbContextFactory<ZenravanDbContext> contextFactory,
        BackupService backupService, DataLayout layout, ILogger<UpdateProtectionService> logger)
    {
        _contextFactory = contextFactory;
        _backupService = backupService;
        _layout = layout;
        _logger = logger;
        _store = new InternalBackupStore(layout);
    }

    /// <summary>How the migration is run; the test of the startup path replaces it with one that fails.</summary>
    internal Action<ZenravanDbContext> Migrate { get; init; } =
        static context => context.Database.Migrate();

    /// <summary>Free space of a folder, null when it cannot be read; the test of the warning path replaces it.</summary>
    internal Func<string, long?> AvailableBytes { get; init; } = DiskSpace.AvailableBytes;

    /// <summary>
    /// Runs the preparation of the database off the calling thread. Resolves a migration left
    /// unfinished by a start that stopped, then takes over the data for this version: takes a copy,
    /// migrates, checks the counts and records the result. Null when the data is ready for this version.
    /// </summary>
    /// <param name="installedVersion">The running version as Velopack reports it, null when it is not installed.</param>
    /// <param name="progress">Where the user is told what is happening; null in the tests.</param>
    public Task<StartupProblem?> PrepareDatabaseAsync(string? installedVersion,
        IProgress<StartupStep>? progress)
    {
        return Task.Run(() => PrepareDatabase(installedVersion, progress));
    }

    internal StartupProblem? PrepareDatabase(string? installedVersion, IProgress<StartupStep>? progress = null)
    {
        // Without a readable journal the data cannot be matched to what was done to it, so it stays: the
        // user is told and the data is opened as it is.
        var journal = _store.ReadJournal();
        // ReadJournal gives null only when the file cannot be read, so a missing journal has to
        // come back as an empty one for a first start to get this far.
        if (journal is null)
        {
            _logger.LogCritical("The journal {Path} cannot be read; the data is left alone",
                _store.JournalPath);
            return new StartupProblem(StartContext.Update, StartupProblemKind.DataNotPutBack);
        }

        var attempt = 1;
        if (journal.InProgress is { } unfinished)
        {
            // A start stopped while the migration ran: the copy has to be back before the data is
            // looked at, and after that the work is tried again here.
            if (!TryPutBack(unfinished.CopyFileName))
            {
                return new StartupProblem(unfinished.Context, StartupProblemKind.DataNotPutBack);
            }
            // The copy is back, so the mark is cleared here; the journal carrying it is saved on
            // either branch below.
            journal = journal with { InProgress = null };

            // A failure already detected before the stop is never retried, whatever the attempt
            // count; with MaxAttempts at 2, a first stop leads to attempt 2 and a second stop is
            // recorded as failed.
            if (!unfinished.FailureDetected && unfinished.Attempt < MaxAttempts)
            {
                // A power cut or a crash gets the same treatment as a migration that threw. The count of
                // attempts is what stops a start that stops again from looping.
                attempt = unfinished.Attempt + 1;
                _logger.LogWarning("The previous start stopped while migrating (attempt {Attempt}); " +
                    "the data is back and it is tried again", unfinished.Attempt);
                TrySave(journal);
            }
            else
            {
                // The data is as it was; the failure is recorded so this version is not tried again.
                journal = RecordFailure(journal, unfinished);
                TrySave(journal);
                // A restore with no version change has nothing else to try, so the failure is
                // reported at once; any other case goes on with the data as it is now.
                if (unfinished.Context == StartContext.Restore && unfinished.Version == installedVersion)
                {
                    return new StartupProblem(StartContext.Restore, StartupProblemKind.MigrationFailed);
                }
            }
        }

        if (journal.FailedVersion is { } failed)
        {
            var compared = CompareVersions(installedVersion, failed);
            // A null comparison, from a missing installed version or strings that cannot be
            // compared and differ, neither blocks nor clears the failure.
            if (compared == 0)
            {
                _logger.LogWarning("Version {Version} already failed to update on this machine; " +
                    "the data is left as it is", failed);
                return new StartupProblem(StartContext.Update, StartupProblemKind.MigrationFailed);
            }

            // A newer version gets its own attempt from the data as it is now.
            if (compared > 0)
            {
                _logger.LogInformation("Version {Failed} had failed here; {Version} is newer and gets its own attempt",
                    failed, installedVersion);
                journal = journal with { FailedVersion = null };
                TrySave(journal);
            }
        }

        var databaseState = ReadDatabaseState();
        if (!databaseState.HasHistory)
        {
            // No migration has been applied yet, so the database is migrated without a copy.
            RunMigrate();
            if (installedVersion is not null)
            {
                // With no history the migration runs before the ready version is set, so a throw
                // from it leaves ReadyVersion unset and the next start sees an update again.
                TrySave(journal with { ReadyVersion = installedVersion });
            }
            return null;
        }

        // Not an update and nothing pending: the migration runs as usual without a copy.
        var isUpdate = installedVersion is not null && installedVersion != journal.ReadyVersion;
        if (!isUpdate && databaseState.PendingMigrations.Count == 0)
        {
            RunMigrate();
            return null;
        }

        var context = isUpdate ? StartContext.Update : StartContext.Restore;
        _logger.LogInformation("Taking over the data for {Version} ({Context}, attempt {Attempt}): " +
            "last ready {ReadyVersion}, {Pending} pending migration(s)",
            installedVersion ?? "uninstalled", context, attempt,
            journal.ReadyVersion ?? "none", databaseState.PendingMigrations.Count);

        progress?.Report(StartupStep.TakingInternalBackup);
        string copyFileName;
        try
        {
            copyFileName = TakeInternalBackup();
        }
        catch (Exception exception)
        {
            return NotApplied(exception, context);
        }

        // FailureDetected starts false, so a stop during the migration counts as an interruption
        // and is retried rather than recorded as failed.
        var step = new MigrationInProgress(installedVersion, copyFileName, context, attempt, false);
        // The mark has to be on disk before the data changes, or a start that stops mid-migration
        // would not know to put the copy back.
        journal = journal.WithCopy(copyFileName) with { InProgress = step };
        try
        {
            _store.SaveJournal(journal);
        }
        catch (Exception exception)
        {
            // The copy is unused and is removed.
            _store.DeleteCopies(new[] { copyFileName });
            return NotApplied(exception, context);
        }

        // From here the data is being changed; a throw is handled, and a start that stops leaves the
        // copy and the mark in the journal.
        IReadOnlyList<RowLoss> losses;
        try
        {
            losses = MigrateAndCountLosses(databaseState);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Migrating for {Version} failed", installedVersion ?? "uninstalled");
            return Undo(journal, step);
        }

        if (losses.Count > 0)
        {
            _logger.LogError("Migrating for {Version} lost rows ({Losses}) with {Migrations}",
                installedVersion ?? "uninstalled",
                string.Join(", ", losses.Select(loss => $"{loss.Table}: {loss.Before} -> {loss.After}")),
                string.Join(", ", databaseState.PendingMigrations));
            return Undo(journal, step);
        }

        var done = journal with
        {
            InProgress = null,
            ReadyVersion = installedVersion ?? journal.ReadyVersion
        };
        // Keeps the three newest copies; the ones trimmed away are deleted only after the journal
        // no longer names them.
        var trimmed = done.TrimCopies(3, out var removed);
        try
        {
            _store.SaveJournal(trimmed);
        }
        catch (Exception exception)
        {
            // Without the record the mark could outlive this start as an unfinished step that puts the
            // migrated data back later; the data is put back now instead.
            _logger.LogError(exception, "The migration could not be recorded as done; " +
                "putting the data back instead of opening");
            return TryPutBack(copyFileName)
                ? new StartupProblem(context, StartupProblemKind.NotApplied)
                : new StartupProblem(context, StartupProblemKind.DataNotPutBack);
        }
        // The delete follows the save so the journal never names a copy that is gone.
        _store.DeleteCopies(removed);

        _logger.LogInformation("Data ready for {Version}: {Pending} migration(s) applied with no rows lost; copy {Copy}",
            installedVersion ?? "uninstalled", databaseState.PendingMigrations.Count, copyFileName);
        return null;
    }

    /// <summary>
    /// Puts the data back from the copy and records the migration as failed so it is not tried again
    /// on its own.
    /// </summary>
    private StartupProblem Undo(UpdateJournal journal, MigrationInProgress step)
    {
        // The failure is marked before the data is put back, so a start that stops while the copy goes
        // back does not try this version again.
        journal = journal with { InProgress = step with { FailureDetected = true } };
        TrySave(journal);

        if (!TryPutBack(step.CopyFileName))
        {
            // The mark remains, and the next start tries to put the copy back again.
            return new StartupProblem(step.Context, StartupProblemKind.DataNotPutBack);
        }

        var recorded = RecordFailure(journal with { InProgress = null }, step);
        var kept = recorded.TrimCopies(3, out var removed);
        // Copies are deleted only when the journal that drops them was written, so a journal that
        // still names them never points at missing files.
        if (TrySave(kept))
        {
            _store.DeleteCopies(removed);
        }
        return new StartupProblem(step.Context, StartupProblemKind.MigrationFailed);
    }

    /// <summary>Records the version as failed when the migration came with an update.</summary>
    private UpdateJournal RecordFailure(UpdateJournal journal, MigrationInProgress step)
    {
        if (step.Context != StartContext.Update || step.Version is null)
        {
            return journal;
        }
        _logger.LogError("Version {Version} is recorded as failed on this machine", step.Version);
        return journal with { FailedVersion = step.Version };
    }

    /// <summary>The copy replaces the data; false, and the data left as it is, only when the copy is gone or unreadable.</summary>
    private bool TryPutBack(string copyFileName)
    {
        var path = _store.CopyPath(copyFileName);
        if (!File.Exists(path))
        {
            _logger.LogCritical("The copy {Copy} needed to put the data back is missing; " +
                "the data has to be restored by hand", path);
            return false;
        }
        try
        {
            _store.PutDatabaseBack(copyFileName, _layout.DatabasePath);
            _logger.LogInformation("Data put back from {Copy}", path);
            return true;
        }
        catch (Exception exception)
        {
            _logger.LogCritical(exception, "The data could not be put back from {Copy}; the next start tries again",
                path);
            return false;
        }
    }

    /// <summary>A named copy made by the regular backup.</summary>
    private string TakeInternalBackup()
    {
        EnsureRoomForBackup();
        var fileName = _store.NewCopyFileName(DateTime.Now);
        _backupService.CreateBackup(_store.CopyPath(fileName));
        return fileName;
    }

    /// <summary>
    /// Fails before anything is touched when a copy of the database and the images will not fit both in
    /// the folder it is written to and in the temporary folder; the message can then say how much to free.
    /// </summary>
    private void EnsureRoomForBackup()
    {
        var required = DiskSpace.EstimateRequiredBytes(_layout.DatabasePath, _layout.ImagesFolder);
        // Both folders are checked because the backup is staged in the temporary folder before it
        // lands in the store; a folder whose free space cannot be read is passed over.
        foreach (var folder in new[] { Path.GetTempPath(), _store.Folder })
        {
            var available = AvailableBytes(folder);
            if (available is { } freeBytes && freeBytes < required)
            {
                throw new InsufficientDiskSpaceException(required, freeBytes);
            }
        }
    }

    private StartupProblem NotApplied(Exception exception, StartContext context)
    {
        // Stays zero when the failure was not a full disk, so the message asks for no space to be
        // freed.
        var megabytesShort = 0L;
        if (DiskSpace.IsDiskFull(exception))
        {
            var (required, freeBytes) = exception is InsufficientDiskSpaceException reported
                ? (reported.RequiredBytes, reported.AvailableBytes)
                : (DiskSpace.EstimateRequiredBytes(_layout.DatabasePath, _layout.ImagesFolder),
                    AvailableBytes(Path.GetTempPath()) ?? 0L);
            megabytesShort = DiskSpace.MegabytesToFree(required, freeBytes);
        }
        _logger.LogError(exception, "The update could not be protected, so nothing was migrated ({Context}; MB to free: {Megabytes})",
            context, megabytesShort);
        return new StartupProblem(context, StartupProblemKind.NotApplied, megabytesShort);
    }

    /// <summary>
    /// The rows before the migrations are counted against the file, the migrations run over a context
    /// of their own, and the counts are checked by what each migration declares it may take away; with
    /// nothing pending there is nothing to lose and the count is skipped.
    /// </summary>
    private IReadOnlyList<RowLoss> MigrateAndCountLosses(DatabaseState state)
    {
        // The counts before have to be read before RunMigrate touches the file, or there is
        // nothing to compare the counts after against.
        IReadOnlyDictionary<string, long>? before = state.PendingMigrations.Count > 0
            ? TableRowCounts.Read(_layout.DatabasePath) : null;
        RunMigrate();
        if (before is null)
        {
            return Array.Empty<RowLoss>();
        }
        return TableRowCounts.FindLosses(before, TableRowCounts.Read(_layout.DatabasePath),
            state.TablesAllowedToShrink);
    }

    private void RunMigrate()
    {
        using var context = _contextFactory.CreateDbContext();
        Migrate(context);
    }

    private bool TrySave(UpdateJournal journal)
    {
        try
        {
            _store.SaveJournal(journal);
            return true;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Could not write {Path}", _store.JournalPath);
            return false;
        }
    }

    private DatabaseState ReadDatabaseState()
    {
        using var context = _contextFactory.CreateDbContext();
        var pending = context.Database.GetPendingMigrations().ToList();

        var migrations = context.GetService<IMigrationsAssembly>().Migrations;
        return new DatabaseState(
            context.Database.GetAppliedMigrations().Any(),
            pending,
            TablesDeclaredAsShrinking(pending, migrations));
    }

    /// <summary>The tables the named migrations say in their attributes that they may take rows from.</summary>
    internal static IReadOnlySet<string> TablesDeclaredAsShrinking(IEnumerable<string> migrationIds,
        IReadOnlyDictionary<string, System.Reflection.TypeInfo> migrations) =>
        migrationIds.Select(id => migrations.TryGetValue(id, out var type)
                ? type.GetCustomAttribute<DeletesRowsFromAttribute>()
                : null)
            .SelectMany(declared => declared?.Tables ?? Array.Empty<string>())
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>Less than zero, zero or more than zero for installed before, the same as, or after recorded, by precedence; null when installed is missing or the two cannot be compared.</summary>
    internal static int? CompareVersions(string? installed, string recorded)
    {
        if (installed is null)
        {
            return null;
        }
        // Precedence, as Velopack orders releases: a prerelease sits below its own release ("1.2.3-rc.1" precedes "1.2.3").
        if (Velopack.SemanticVersion.TryParse(installed, out var installedVersion) &&
            Velopack.SemanticVersion.TryParse(recorded, out var recordedVersion))
        {
            return installedVersion.CompareTo(recordedVersion);
        }
        // Strings that are not semantic versions only match when identical, for example "build-7"
        // against "build-7" gives 0 and "a" against "b" gives null.
        return installed == recorded ? 0 : null;
    }

    private sealed record DatabaseState(bool HasHistory, IReadOnlyList<string> PendingMigrations,
        IReadOnlySet<string> TablesAllowedToShrink);
}
