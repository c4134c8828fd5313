using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using WeldeRia.Domain;
using WeldeRia.Domain.Backups;
using WeldeRia.EntityFramework;
using WeldeRia.WPF.Services.Storage;
using WeldeRia.WPF.Stores;
using WeldeRia.WPF.Services.UpdateProtection;

namespace WeldeRia.WPF.Services;

/// <summary>
/// What the automatic backup has done, persisted next to the data so it survives restarts.
/// </summary>
public sealed class AutoBackupState
{
    /// <summary>When the last copy was made, UTC — null means none yet.</summary>
    public DateTime? LastSuccessUtc { get; set; }

    /// <summary>Where the last copy went, so the screen can say it and the UI can offer to open it.</summary>
    public string? LastCopyPath { get; set; }

    /// <summary>When the last attempt failed, UTC — null means it never has.</summary>
    public DateTime? LastFailureUtc { get; set; }

    /// <summary>
    /// The exception message as raised, also used to guess a reason for failures recorded before
    /// reasons were kept.
    /// </summary>
    public string? LastError { get; set; }

    /// <summary>
    /// Which of the reasons the last attempt failed for, kept so the explanation survives a restart.
    /// </summary>
    public AutoBackupFailure? LastFailureReason { get; set; }

    /// <summary>The folder the last attempt was trying to write to, kept for the same reason.</summary>
    public string? LastFailureFolder { get; set; }

    /// <summary>
    /// Whether anything changed after the last copy — kept on disk too, because a shop that closes the
    /// program ten minutes after a sale must still get a copy of it.
    /// </summary>
    public bool PendingChanges { get; set; }

    /// <summary>When keeping copies was first tracked, UTC.</summary>
    public DateTime? TrackingSinceUtc { get; set; }

    /// <summary>Whether the last attempt failed after its last success — which a later success clears.</summary>
    [JsonIgnore]
    public bool LastAttemptFailed => LastFailureUtc is { } failed && (LastSuccessUtc is not { } succeeded || failed > succeeded);
}

/// <summary>
/// Copies the database to a folder of the shop's choosing when it has changed.
/// </summary>
public sealed class AutoBackupService
{
    /// <summary>
    /// The HRESULT form of ERROR_WRITE_PROTECT, as carried by IOException.HResult.
    /// </summary>
    const int ErrorWriteProtect = unchecked((int)0x80070013);

    /// <summary>
    /// The errors that mean the FOLDER is unusable, rather than that the copying broke partway.
    /// </summary>
    static readonly int[] FolderUnavailableErrors =
    {
        unchecked((int)0x80070015),  // ERROR_NOT_READY
        unchecked((int)0x80070035),  // ERROR_BAD_NETPATH
        unchecked((int)0x80070037),  // ERROR_DEV_NOT_EXIST
        unchecked((int)0x80070040),  // ERROR_NETNAME_DELETED
        unchecked((int)0x80070043),  // ERROR_BAD_NET_NAME
        unchecked((int)0x8007007B),  // ERROR_INVALID_NAME
        unchecked((int)0x800700B7),  // ERROR_ALREADY_EXISTS
        unchecked((int)0x8007016A),  // ERROR_CLOUD_FILE_PROVIDER_NOT_RUNNING
    };

    readonly BackupService _backupService;

    // One of the things the shop gets to change without a restart — re-read before every copy rather than
    // capturing the chosen place up front.
    readonly Func<string?> _chosenFolder;
    readonly Func<bool> _enabled;
    readonly Func<int> _intervalHours;
    readonly DataLayout _layout;
    readonly DataChangeTracker _tracker;
    readonly ILogger<AutoBackupService> _logger;
    /// <summary>
    /// Guards State, which a copy, a failure and the tracker's dirty event can touch from different
    /// threads.
    /// </summary>
    readonly object _stateLock = new();

    public AutoBackupService(BackupService backupService, SettingsStore settingsStore, DataLayout layout, DataChangeTracker tracker, ILogger<AutoBackupService> logger)
        : this(backupService,
               () => settingsStore.AutoBackupFolder,
               () => settingsStore.AutoBackupEnabled,
               () => settingsStore.AutoBackupIntervalHours,
               layout, tracker, logger)
    {
    }

    // The seam the tests use: they feed the settings in without writing any.
    internal AutoBackupService(BackupService backupService, Func<string?> chosenFolder, Func<bool> enabled,
                               Func<int> intervalHours, DataLayout layout,
                               DataChangeTracker tracker, ILogger<AutoBackupService> logger)
    {
        _backupService = backupService;
        _chosenFolder = chosenFolder;
        _enabled = enabled;
        _intervalHours = intervalHours;
        _layout = layout;
        _tracker = tracker;
        _logger = logger;

        // A missing or unreadable state file starts a fresh state rather than failing.
        State = LoadState();

        // Set once, on the first run
        if (State.TrackingSinceUtc == null)
        {
            State.TrackingSinceUtc = DateTime.UtcNow;
            SaveState();
        }

        // Changes left uncopied when the app last closed are marked again, so the next run still
        // copies them.
        if (State.PendingChanges)
            _tracker.MarkChanged();

        // Subscribed after the state is loaded, so the first dirty event saves onto the loaded
        // state, not an empty one.
        _tracker.BecameDirty += OnBecameDirty;
    }

    /// <summary>Where backups go when the shop has not chosen one — the same Documents\WeldeRia as the data.</summary>
    public static string DefaultFolder =>
        Path.Combine(AppIdentity.DocumentsRoot, "WeldeRia", "Copias automáticas");

    /// <summary>The folder in effect right now.</summary>
    public string Folder => _chosenFolder() ?? DefaultFolder;

    public bool IsEnabled => _enabled();

    public int IntervalHours => _intervalHours();

    public bool HasChanges => _tracker.HasChanges;

    public AutoBackupState State { get; }

    /// <summary>
    /// Makes the copy, removes the old ones and records the success — returns where the copy went.
    /// </summary>
    public async Task<string?> RunAsync(CancellationToken cancellationToken)
    {
        // Read before anything is copied: a change that lands while the copy is being made is then still
        // marked dirty afterwards, and gets the next copy — the other order would lose it.
        var version = _tracker.Version;

        var folder = Folder;
        var now = DateTime.Now;
        // Local time goes into the file name; the state records times in UTC.
        var destination = Path.Combine(folder, AutoBackupRules.FileName(now, DateTimeDisplayService.Current));

        // Written to a partial name and renamed once complete, so an interruption never leaves a name that
        // reads as a copy.
        var partial = destination + ".partial";

        try
        {
            Directory.CreateDirectory(folder);

            await _backupService.CreateBackupAsync(partial, cancellationToken);

            // A cancellation arriving after the copy completes still leaves only the partial,
            // which the catch removes.
            cancellationToken.ThrowIfCancellationRequested();

            // A copy with the same name is replaced
            File.Move(partial, destination, true);
        }
        catch
        {
            // The unfinished copy is removed; the failure goes on to the caller
            TryDelete(partial);
            throw;
        }

        // Old copies are removed only after the new one is in place, so a failed run never leaves
        // fewer copies than before.
        RemoveOldCopies(folder, now);

        // Clears dirtiness only up to the version read at the start; later changes keep HasChanges
        // true.
        _tracker.MarkCopied(version);

        lock (_stateLock)
        {
            State.LastSuccessUtc = DateTime.UtcNow;
            State.LastCopyPath = destination;
            State.LastFailureUtc = null;
            State.LastError = null;
            State.LastFailureReason = null;
            State.LastFailureFolder = null;
            // Taken from the tracker instead of set to false, so a change made during the copy
            // stays pending.
            State.PendingChanges = _tracker.HasChanges;
            SaveState();
        }

        _logger.LogInformation("Automatic backup saved to {Destination}", destination);

        return destination;
    }

    /// <summary>
    /// Records the lost copy — a backup nobody notices until the day it is needed is the failure this
    /// mechanism exists to prevent.
    /// </summary>
    public void RecordFailure(Exception exception)
    {
        var folder = Folder;

        _logger.LogError(exception, "The automatic backup to {Folder} failed", folder);

        var reason = Classify(exception);

        // A full disk somewhere other than the folder's — the work area's, say — is not the folder's fault
        if (reason == AutoBackupFailure.DiskFull && !IsFolderDiskFull(folder))
        {
            _logger.LogWarning("The disk that filled up is not {Folder}'s", folder);
            reason = AutoBackupFailure.Unexpected;
        }

        lock (_stateLock)
        {
            State.LastFailureUtc = DateTime.UtcNow;
            State.LastError = exception.Message;
            State.LastFailureReason = reason;
            State.LastFailureFolder = folder;
            SaveState();
        }
    }

    /// <summary>The explanation of the last failure, for the screen.</summary>
    public string DescribeLastFailure()
    {
        lock (_stateLock)
        {
            // The folder recorded with the failure is preferred, as the chosen folder may have
            // changed since.
            return AutoBackupRules.DescribeFailure(State.LastFailureReason ?? ReasonFromEarlierMessage(State.LastError), State.LastFailureFolder ?? Folder);
        }
    }

    /// <summary>
    /// Which of the failure messages the failure should get.
    /// </summary>
    internal static AutoBackupFailure Classify(Exception exception)
    {
        // Checked first because a full disk also comes as an IOException that would otherwise
        // match below.
        if (DiskSpace.IsDiskFull(exception)) return AutoBackupFailure.DiskFull;

        return exception switch
        {
            DirectoryNotFoundException or FileNotFoundException or DriveNotFoundException
                => AutoBackupFailure.FolderUnavailable,

            // Refused permission, or a write-protected medium
            UnauthorizedAccessException => AutoBackupFailure.NoPermission,
            IOException { HResult: ErrorWriteProtect } => AutoBackupFailure.NoPermission,

            IOException io when FolderUnavailableErrors.Contains(io.HResult) => AutoBackupFailure.FolderUnavailable,

            _ => AutoBackupFailure.Unexpected
        };
    }

    /// <summary>
    /// The reason for a failure recorded before reasons were kept, found from its message.
    /// </summary>
    private static AutoBackupFailure ReasonFromEarlierMessage(string? message) => message switch
    {
        { } m when m.StartsWith("Could not find", StringComparison.Ordinal)
                  || m.StartsWith("The device is not ready", StringComparison.Ordinal)
                  || m.StartsWith("Cannot create", StringComparison.Ordinal)
            => AutoBackupFailure.FolderUnavailable,

        { } m when m.StartsWith("There is not enough space", StringComparison.Ordinal) => AutoBackupFailure.DiskFull,

        { } m when m.StartsWith("Access to the path", StringComparison.Ordinal) => AutoBackupFailure.NoPermission,

        _ => AutoBackupFailure.Unexpected
    };

    /// <summary>
    /// Whether the disk <paramref name="folder"/> writes to may be the one that filled up: it shares the
    /// work area's root, has less room than the copy needs, or its free space cannot be told.
    /// </summary>
    bool IsFolderDiskFull(string folder)
    {
        // Roots are compared without regard to case, as Windows drive letters are.
        if (string.Equals(Path.GetPathRoot(folder), Path.GetPathRoot(_backupService.WorkRoot), StringComparison.OrdinalIgnoreCase))
            return true;

        if (DiskSpace.AvailableBytes(folder) is { } available)
            return available < DiskSpace.EstimateRequiredBytes(_layout.DatabasePath, _layout.ImagesFolder);

        // If free space cannot be read, the folder's disk is assumed to be the full one.
        return true;
    }

    /// <summary>Saves whether there are changes not yet copied.</summary>
    public void RememberPendingChanges()
    {
        lock (_stateLock)
        {
            State.PendingChanges = _tracker.HasChanges;
            SaveState();
        }
    }

    void OnBecameDirty()
    {
        // Runs from the tracker's event, so it must not throw into whatever code made the change.
        try { RememberPendingChanges(); }
        catch (Exception ex) { _logger.LogWarning(ex, "Could not record that there are changes to copy"); }
    }

    void RemoveOldCopies(string folder, DateTime todayLocal)
    {
        try
        {
            // Only files named as automatic copies are considered, so other files in the shop's
            // folder are never deleted.
            var candidates = Directory.EnumerateFiles(folder)
                .Where(path => AutoBackupRules.IsAutomaticCopy(Path.GetFileName(path)))
                .Select(path => (path, File.GetLastWriteTime(path)))
                .ToList();

            foreach (var path in AutoBackupRules.ToDelete(candidates, todayLocal))
                TryDelete(path);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not remove old automatic backups from {Folder}", folder);
        }
    }

    void TryDelete(string path)
    {
        // Failures to delete are logged and skipped, so one locked file does not stop the rest.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) { _logger.LogWarning(ex, "Could not delete {Path}", path); }
    }

    AutoBackupState LoadState()
    {
        try
        {
            if (File.Exists(_layout.AutoBackupStatePath))
                return JsonSerializer.Deserialize<AutoBackupState>(File.ReadAllText(_layout.AutoBackupStatePath),
                    JsonOptions) ?? new AutoBackupState();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read {File}; starting a new one", _layout.AutoBackupStatePath);
        }

        return new AutoBackupState();
    }

    void SaveState()
    {
        try
        {
            AtomicFile.WriteAllText(_layout.AutoBackupStatePath, JsonSerializer.Serialize(State, JsonOptions));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not write {File}", _layout.AutoBackupStatePath);
        }
    }

    /// <summary>
    /// Enums are written by name, so a saved reason still reads back correctly if the enum's
    /// numbers change.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };
}
