using System.IO;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WeldeRia.EntityFramework;
using WeldeRia.WPF.Services.Storage;

namespace WeldeRia.WPF.Services;

/// <summary>
/// Restores happen in two phases: staging validates and extracts now, and applying swaps files on
/// the next start, before the database is open.
/// </summary>
public class RestoreService
{
    /// <summary>
    /// Per-machine settings keys whose local values survive a restore; adding a key here keeps that
    /// value from being overwritten by the backup's.
    /// </summary>
    private static readonly string[] ThisPcsOwn =
    {
        "TermsAcceptedVersion", "TermsAcceptedAtUtc", "WhatsNewSeen", "PromotionNoticeSeen", "ExchangeRateAnsweredOn"
    };

    private readonly IDbContextFactory<ZenravanDbContext> _contextFactory;
    private readonly ILogger<RestoreService> _logger;

    public RestoreService(IDbContextFactory<ZenravanDbContext> contextFactory, ILogger<RestoreService> logger)
    {
        _contextFactory = contextFactory;
        _logger = logger;
    }

    // The layout is read each time, never cached.
    private static DataLayout Layout => DataLayout.Current;
    private static string StagingDir(DataLayout layout) => Path.Combine(layout.RestoreFolder, "Staging");
    private static string RollbackDir(DataLayout layout) => Path.Combine(layout.RestoreFolder, "Rollback");
    private static string MarkerPath(DataLayout layout) => Path.Combine(layout.RestoreFolder, "restore.pending");

    /// <summary>
    /// Validates a backup archive and stages its contents so the next application start can
    /// apply them. <see cref="ApplyPendingRestore()"/> must run before any DbContext opens the
    /// database (see App.xaml.cs).
    /// </summary>
    public Task StageRestoreAsync(string sourceZipPath, CancellationToken cancellationToken = default)
    {
        // Extraction and the integrity check run off the calling thread so the UI stays
        // responsive; cancellation is checked between entries and before the marker is written.
        return Task.Run(() => StageRestoreCore(sourceZipPath, cancellationToken), cancellationToken);
    }

    private void StageRestoreCore(string sourceZipPath, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Staging restore from {Source}", sourceZipPath);

        // Any earlier staging and its marker are wiped first so files from a previous attempt can
        // never mix with this archive's entries.
        if (File.Exists(MarkerPath(Layout))) File.Delete(MarkerPath(Layout));
        TryDeleteDirectory(StagingDir(Layout));
        Directory.CreateDirectory(StagingDir(Layout));

        try
        {
            using (var archive = OpenBackupArchive(sourceZipPath))
            {
                ValidateManifest(archive);
                EnsureEntryExists(archive, "ZenravanData.db");
                ExtractArchive(archive, StagingDir(Layout), cancellationToken);
            }

            // The check runs after the archive is closed, on the extracted file, so a database
            // that unzips but is corrupt is rejected before the marker exists.
            VerifyDatabaseIntegrity(Path.Combine(StagingDir(Layout), "ZenravanData.db"));

            cancellationToken.ThrowIfCancellationRequested();

            // The marker is the commit point: its presence on the next start triggers the
            // swap. Written last so a half-completed extraction can never look restorable.
            File.WriteAllText(MarkerPath(Layout), DateTime.UtcNow.ToString("O"));
            _logger.LogInformation("Restore staged successfully; will be applied on next startup");
        }
        catch
        {
            // Never leave a partial archive lying around pretending to be a valid restore.
            TryDeleteDirectory(StagingDir(Layout));
            // The marker is removed too, in case an earlier staging had left one that would now
            // point at the deleted directory.
            TryDeleteFile(MarkerPath(Layout));
            throw;
        }
    }

    private static ZipArchive OpenBackupArchive(string sourceZipPath)
    {
        try
        {
            return ZipFile.OpenRead(sourceZipPath);
        }
        catch (InvalidDataException ex)
        {
            // Only an unreadable zip is translated into a user message; other failures, such as a
            // missing file, pass through as they are.
            throw new InvalidOperationException(
                "El archivo seleccionado no es una copia de seguridad válida (no es un .zip legible).", ex);
        }
    }

    private void ValidateManifest(ZipArchive archive)
    {
        // Every backup archive carries a manifest. Its absence means the file is not our
        // backup format, regardless of what its other entries look like.
        var manifestEntry = archive.GetEntry("manifest.json");
        if (manifestEntry is null)
        {
            throw new InvalidOperationException(
                "El archivo seleccionado no parece ser una copia de seguridad de WeldeRia.");
        }

        try
        {
            using var stream = manifestEntry.Open();
            using var document = JsonDocument.Parse(stream);
            var root = document.RootElement;

            // A missing or non-integer format version counts as 0 and is accepted; only versions
            // above 1 are refused.
            var formatVersion = root.TryGetProperty("backupFormatVersion", out var formatVersionElement)
                && formatVersionElement.TryGetInt32(out var parsedFormatVersion)
                    ? parsedFormatVersion
                    : 0;

            if (formatVersion > 1)
            {
                throw new InvalidOperationException(
                    "Esta copia de seguridad fue creada con una versión más reciente de WeldeRia. " +
                    "Actualiza la aplicación antes de restaurarla.");
            }

            var schemaVersion = root.TryGetProperty("schemaVersion", out var schemaVersionElement)
                ? schemaVersionElement.GetString()
                : null;

            EnsureSchemaIsKnown(schemaVersion);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException(
                "La copia de seguridad está dañada y no se puede leer.", ex);
        }
    }

    /// <summary>
    /// Rejects a backup whose schema is not among the migrations this build knows.
    /// </summary>
    private void EnsureSchemaIsKnown(string? schemaVersion)
    {
        // Backups that do not record their schema, or record it as "unknown", skip the check and
        // are accepted.
        if (string.IsNullOrWhiteSpace(schemaVersion) || schemaVersion == "unknown")
        {
            return;
        }

        using var context = _contextFactory.CreateDbContext();
        var knownMigrations = context.Database.GetMigrations();
        // The comparison is exact and case-sensitive against this build's migration names, so any
        // name it does not know is treated as coming from a newer version.
        if (!knownMigrations.Contains(schemaVersion, StringComparer.Ordinal))
        {
            _logger.LogWarning("Backup schema {SchemaVersion} is unknown to this build", schemaVersion);
            throw new InvalidOperationException(
                "Esta copia de seguridad fue creada con una versión más reciente de WeldeRia. " +
                "Actualiza la aplicación antes de restaurarla.");
        }
    }

    private static void EnsureEntryExists(ZipArchive archive, string entryName)
    {
        if (archive.GetEntry(entryName) is null)
        {
            throw new InvalidOperationException(
                "La copia de seguridad no contiene la base de datos; el archivo está incompleto o dañado.");
        }
    }

    private static void ExtractArchive(ZipArchive archive, string destinationDir, CancellationToken cancellationToken)
    {
        // The trailing separator makes the prefix test below reject sibling folders whose names
        // merely start with the staging folder's name.
        var fullDestinationRoot = Path.GetFullPath(destinationDir + Path.DirectorySeparatorChar);

        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Zip-slip guard: an entry whose resolved path escapes the staging directory is
            // rejected outright rather than written anywhere on disk.
            var resolvedPath = Path.GetFullPath(Path.Combine(destinationDir, entry.FullName));
            if (!resolvedPath.StartsWith(fullDestinationRoot, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "La copia de seguridad contiene rutas no válidas y no puede restaurarse.");
            }

            // Entries ending in "/" or with no file name are folders: they are created and nothing
            // is extracted for them.
            if (entry.FullName.EndsWith('/') || string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(resolvedPath);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(resolvedPath)!);
            entry.ExtractToFile(resolvedPath, overwrite: true);
        }
    }

    private void VerifyDatabaseIntegrity(string databasePath)
    {
        // Mode=ReadOnly prevents connecting to (and implicitly creating) anything other than an
        // already existing database file; Pooling=False guarantees the handle is released the
        // moment we're done.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        };

        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA integrity_check;";

        var result = command.ExecuteScalar() as string;
        // SQLite returns the single row "ok" when it finds no problems; anything else, including
        // no result at all, fails the restore.
        if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogError("Restore integrity check failed: {Result}", result);
            throw new InvalidOperationException(
                $"La base de datos de la copia de seguridad está dañada (resultado: {result ?? "desconocido"}).");
        }
    }

    /// <inheritdoc cref="ApplyPendingRestore(DataLayout)"/>
    public static RestoreOutcome ApplyPendingRestore() => ApplyPendingRestore(DataLayout.Current);

    /// <summary>
    /// Applies a previously staged restore. Must be called before any
    /// <see cref="WeldeRia.EntityFramework.ZenravanDbContext"/> instance opens the database,
    /// otherwise the current file may be locked and the swap will fail.
    /// </summary>
    internal static RestoreOutcome ApplyPendingRestore(DataLayout layout)
    {
        var markerPath = MarkerPath(layout);
        var stagingDir = StagingDir(layout);
        var rollbackDir = RollbackDir(layout);

        // With no marker there is nothing to do, which is the normal case on every start.
        if (!File.Exists(markerPath))
        {
            return RestoreOutcome.None;
        }

        Serilog.Log.Information("Applying pending database restore");

        var liveDbPath = layout.DatabasePath;
        var liveImagesDir = layout.ImagesFolder;
        var liveSettingsPath = layout.SettingsPath;
        var stagedDbPath = Path.Combine(stagingDir, "ZenravanData.db");
        var stagedImagesDir = Path.Combine(stagingDir, "Images");
        var stagedSettingsPath = Path.Combine(stagingDir, "usersettings.json");

        if (!File.Exists(stagedDbPath))
        {
            Serilog.Log.Warning("Restore marker present but staged database is missing; discarding restore");
            TryDeleteDirectoryStatic(stagingDir);
            TryDeleteFileStatic(markerPath);
            return RestoreOutcome.None;
        }

        // The rollback area is cleared so only this attempt's previous data can be put back.
        TryDeleteDirectoryStatic(rollbackDir);
        Directory.CreateDirectory(rollbackDir);
        var rollbackDbPath = Path.Combine(rollbackDir, "ZenravanData.db");
        var rollbackImagesDir = Path.Combine(rollbackDir, "Images");

        try
        {
            // Move each file independently: an absent source (e.g. no Images folder in the
            // backup, or no database in a very first install) is not an error - it simply
            // means there was nothing to preserve on that particular step.
            MoveDatabaseIfExists(liveDbPath, rollbackDbPath);
            // The journal and write-ahead log belong to the file being moved away: left
            // behind, the next open of the restored database could replay transactions that
            // never happened after restore.
            SqliteDatabaseFile.DeleteSidecars(liveDbPath);

            // Images are moved aside only after the database, so a failure here can still be
            // undone by the rollback.
            if (Directory.Exists(liveImagesDir))
            {
                Directory.Move(liveImagesDir, rollbackImagesDir);
            }

            // Images last on the way forward.
            File.Move(stagedDbPath, liveDbPath, overwrite: false);

            if (Directory.Exists(stagedImagesDir))
            {
                Directory.Move(stagedImagesDir, liveImagesDir);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Restore apply failed; attempting rollback to previous data");
            RollBack(liveDbPath, liveImagesDir, rollbackDbPath, rollbackImagesDir);
            TryDeleteFileStatic(markerPath);
            TryDeleteDirectoryStatic(stagingDir);
            throw new InvalidOperationException(
                "No se pudo aplicar la restauración. Se restauraron los datos anteriores. " +
                "Detalle: " + ex.Message, ex);
        }

        // Settings go in only after the data swap has succeeded; a failure here is reported in the
        // outcome but does not undo the restore.
        var settingsApplied = TryApplySettings(liveSettingsPath, stagedSettingsPath);

        TryDeleteFileStatic(markerPath);
        TryDeleteDirectoryStatic(stagingDir);
        Serilog.Log.Information("Database restore applied successfully");
        return settingsApplied ? RestoreOutcome.Applied : RestoreOutcome.AppliedWithoutSettings;
    }

    /// <summary>
    /// Installs the backup's <c>usersettings.json</c>, keeping this machine's own per-PC
    /// records. Returns false when the settings could not be carried over.
    /// </summary>
    /// <remarks>
    /// The data is already in place at this point; a settings file that cannot be carried
    /// leaves the previous one in place instead of failing the restore.
    /// </remarks>
    private static bool TryApplySettings(string liveSettingsPath, string stagedSettingsPath)
    {
        // A backup without a settings file leaves the current one in place and still counts as
        // success.
        if (!File.Exists(stagedSettingsPath))
        {
            return true;
        }

        try
        {
            System.Text.Json.Nodes.JsonObject restored;
            using (var stream = File.OpenRead(stagedSettingsPath))
            {
                restored = System.Text.Json.Nodes.JsonNode.Parse(stream) as System.Text.Json.Nodes.JsonObject
                           ?? throw new JsonException("The settings file holds no object.");
            }

            // The staged file is rewritten only when a local value was merged in; otherwise it is
            // moved in unchanged.
            if (KeepThisPcsOwn(restored, liveSettingsPath))
            {
                File.WriteAllText(stagedSettingsPath, restored.ToJsonString());
            }

            File.Move(stagedSettingsPath, liveSettingsPath, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Restored data is in place but {File} could not be applied", "usersettings.json");
            return false;
        }
    }

    /// <summary>
    /// Overwrites the backup's per-machine values (terms acceptance, seen notices, the exchange
    /// rate answer) with this machine's own. See <see cref="ThisPcsOwn"/>.
    /// </summary>
    /// <returns>
    /// True when any of this PC's values replaced the copy's; false when none did or when this
    /// PC's settings file could not be read, in which case the copy's settings stay untouched.
    /// </returns>
    private static bool KeepThisPcsOwn(System.Text.Json.Nodes.JsonObject restored, string liveSettingsPath)
    {
        // A missing local settings file leaves live as null, so no value is kept and the backup's
        // settings are applied whole.
        System.Text.Json.Nodes.JsonObject? live;
        try
        {
            live = File.Exists(liveSettingsPath)
                ? System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(liveSettingsPath))
                    as System.Text.Json.Nodes.JsonObject
                : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            Serilog.Log.Warning(ex,
                "This PC's {File} could not be read; the copy's is applied as it is", "usersettings.json");
            return false;
        }

        var keptAny = false;
        foreach (var propertyName in ThisPcsOwn)
        {
            // Absent or null: this PC has no opinion on the property, so the copy's stands.
            var value = live?[propertyName];
            if (value is null || value.GetValueKind() == JsonValueKind.Null)
            {
                continue;
            }

            // The value is cloned because a JsonNode can belong to only one parent.
            restored[propertyName] = value.DeepClone();
            keptAny = true;
        }

        return keptAny;
    }

    private static void RollBack(string liveDbPath, string liveImagesDir, string rollbackDbPath, string rollbackImagesDir)
    {
        try
        {
            // The restored file is deleted only when there is a previous database to put back, so
            // a first install is not left without any database.
            if (File.Exists(liveDbPath) && File.Exists(rollbackDbPath))
            {
                File.Delete(liveDbPath);
            }

            MoveDatabaseIfExists(rollbackDbPath, liveDbPath);

            if (Directory.Exists(rollbackImagesDir))
            {
                if (Directory.Exists(liveImagesDir))
                {
                    Directory.Delete(liveImagesDir, recursive: true);
                }

                Directory.Move(rollbackImagesDir, liveImagesDir);
            }
        }
        catch (Exception ex)
        {
            // A rollback failure is logged rather than thrown, so the original apply error is the
            // one the caller receives.
            Serilog.Log.Fatal(ex, "Rollback after a failed restore did not complete cleanly");
        }
    }

    private static void MoveDatabaseIfExists(string source, string destination)
    {
        if (!File.Exists(source))
        {
            return;
        }

        // The sidecars travel with it: the rollback copy must be a database rather than a
        // half-checkpointed fragment, and the target location must not keep the sidecars of
        // whatever used to live there.
        SqliteDatabaseFile.MoveWithSidecars(source, destination);
    }

    /// <summary>
    /// Instance wrappers over the static helpers so staging and applying share one deletion
    /// behaviour; deletion failures are logged and never thrown.
    /// </summary>
    private void TryDeleteDirectory(string path) => TryDeleteDirectoryStatic(path);
    private void TryDeleteFile(string path) => TryDeleteFileStatic(path);

    private static void TryDeleteDirectoryStatic(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Could not delete restore directory {Path}", path);
        }
    }

    private static void TryDeleteFileStatic(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Could not delete restore file {Path}", path);
        }
    }
}
