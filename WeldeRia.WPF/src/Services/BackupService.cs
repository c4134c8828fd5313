/*
 * Backs up the application's SQLite database and related files into one zip. SQLite's VACUUM INTO
 * writes a snapshot of the database into a fresh temp work directory. The snapshot is opened
 * read-only for an integrity check. It is then zipped with the images folder, the settings file
 * and a JSON manifest. The finished zip is moved to the destination only after every step
 * succeeds, so an unreadable settings file or a failed check throws before anything reaches the
 * destination. The work directory is always removed afterwards, whether the backup succeeded or
 * threw.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WeldeRia.EntityFramework;
using WeldeRia.WPF.Services.Storage;
using WeldeRia.WPF.Stores;

namespace WeldeRia.WPF.Services;

/// <summary>
/// Builds WeldeRia_Backup_*.zip (zip with ZenravanData.db, Images/, usersettings.json, manifest.json).
/// </summary>
public class BackupService
{
    /// <summary>
    /// Used twice per backup, once for the snapshot and once for the manifest's migration lookup,
    /// each time with its own short-lived context.
    /// </summary>
    private readonly IDbContextFactory<ZenravanDbContext> _contextFactory;
    private readonly DataLayout _layout;
    private readonly ILogger<BackupService> _logger;

    /// <summary>Root for temp working dirs (overridable in tests).</summary>
    internal string WorkRoot { get; init; } = Path.GetTempPath();

    public BackupService(
        IDbContextFactory<ZenravanDbContext> contextFactory,
        DataLayout layout,
        ILogger<BackupService> logger)
    {
        _contextFactory = contextFactory;
        _layout = layout;
        _logger = logger;
    }

    /// <summary>
    /// Has minute precision, so two backups within the same minute get the same suggested name.
    /// </summary>
    public static string SuggestedFileName()
    {
        var now = DateTime.Now;
        return $"WeldeRia_Backup_{DateTimeDisplayService.Current.FileDate(now)}_{now.ToString("HHmm", CultureInfo.InvariantCulture)}.zip";
    }

    /// <summary>
    /// Uses seconds rather than minutes, so names collide only within the same second.
    /// </summary>
    public static string BeforeRestoreFileName(DateTime now) =>
        $"WeldeRia_Antes_de_restaurar_{DateTimeDisplayService.Current.FileDate(now)}_{now.ToString("HHmmss", CultureInfo.InvariantCulture)}.zip";

    /// <summary>
    /// The token only stops the task from starting if it is already cancelled; a later cancellation
    /// is seen only at the explicit checks inside the backup.
    /// </summary>
    public Task CreateBackupAsync(string destinationZipPath, CancellationToken cancellationToken = default) =>
        Task.Run(() => CreateBackup(destinationZipPath, cancellationToken), cancellationToken);

    internal void CreateBackup(string destinationZipPath, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Starting database backup to {Destination}", destinationZipPath);

        // The GUID in "N" format is 32 hex digits with no hyphens, giving each backup its own
        // directory, so the snapshot file name inside it is new.
        var workDir = Path.Combine(WorkRoot, "WeldeRia_Backup_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workDir);
        try
        {
            var snapshotDb = Path.Combine(workDir, "ZenravanData.db");
            CreateDatabaseSnapshot(snapshotDb, cancellationToken);
            // The check runs before zipping, so a damaged snapshot throws here and nothing is
            // moved to the destination.
            VerifySnapshotIntegrity(snapshotDb);

            var tempZip = Path.Combine(workDir, "backup.zip");
            BuildZip(tempZip, snapshotDb, cancellationToken);

            // For a bare file name such as "copia.zip" this is empty, so no directory is created
            // and the move resolves against the current directory.
            var dir = Path.GetDirectoryName(destinationZipPath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // BuildZip has already disposed the archive and stream, so the file moved here is
            // complete; an existing file at the destination is replaced.
            File.Move(tempZip, destinationZipPath, overwrite: true);
            _logger.LogInformation("Database backup completed: {Destination}", destinationZipPath);
        }
        finally
        {
            // Cleanup failures are only logged, so they never replace an exception thrown by the
            // backup itself.
            TryDeleteDirectory(workDir);
        }
    }

    private void CreateDatabaseSnapshot(string snapshotDbPath, CancellationToken cancellationToken)
    {
        using var context = _contextFactory.CreateDbContext();

        // Escape single quotes for SQLite string literal.
        var escaped = snapshotDbPath.Replace("'", "''");
        // Doubling quotes keeps the path a single literal, e.g. a folder named O'Neil becomes
        // O''Neil; cancellation is checked only after the whole statement has run.
        var sql = $"VACUUM INTO '{escaped}'";
        context.Database.ExecuteSqlRaw(sql);
        cancellationToken.ThrowIfCancellationRequested();
    }

    private void VerifySnapshotIntegrity(string snapshotDbPath)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = snapshotDbPath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        };

        // With pooling off, disposing the connection closes the file, so the work directory can
        // then be deleted.
        using var connection = new SqliteConnection(builder.ToString());

        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA integrity_check;";
        // A healthy database returns a single row "ok"; otherwise ExecuteScalar yields only the
        // first error message row.
        var result = command.ExecuteScalar() as string;
        if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogError("Backup integrity check failed: {Result}", result);
            throw new InvalidOperationException($"La verificación de integridad de la copia falló (resultado: {result ?? "desconocido"}).");
        }
    }

    private void BuildZip(string tempZipPath, string snapshotDbPath, CancellationToken cancellationToken)
    {
        using var stream = new FileStream(tempZipPath, FileMode.Create, FileAccess.Write, FileShare.None);
        // Disposal runs in reverse order: the archive writes its central directory first, then the
        // stream is closed.
        using var archive = new ZipArchive(stream, ZipArchiveMode.Create);

        // The snapshot is stored under the fixed name ZenravanData.db, independent of the live
        // database's file name.
        archive.CreateEntryFromFile(snapshotDbPath, "ZenravanData.db", CompressionLevel.Optimal);

        // Images are added before the settings, so an unreadable settings file aborts the backup
        // only after the whole images folder has been copied in.
        AddImagesFolder(archive, cancellationToken);
        AddUserSettings(archive);
        AddManifest(archive);
    }

    private void AddUserSettings(ZipArchive archive)
    {
        var settingsPath = _layout.SettingsPath;

        string json;
        try
        {
            json = File.ReadAllText(settingsPath);
            // The parse only validates the JSON; the original text, not a re-serialized form, is
            // what gets written to the entry.
            using var _ = JsonDocument.Parse(json);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Report it instead of silently omitting usersettings.json from the zip
            // (an incomplete "successful" backup).
            _logger.LogError(ex, "Could not read {File}; the backup cannot be completed without it", settingsPath);
            throw new SettingsUnreadableException(ex);
        }

        var entry = archive.CreateEntry("usersettings.json", CompressionLevel.Optimal);
        // The encoding is constructed with false, so the entry is written without a byte-order
        // mark.
        using var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false));
        writer.Write(json);
    }

    private void AddImagesFolder(ZipArchive archive, CancellationToken cancellationToken)
    {
        var imagesDir = _layout.ImagesFolder;
        // A missing images folder is not an error; the zip simply has no Images/ entries.
        if (!Directory.Exists(imagesDir))
        {
            return;
        }

        foreach (var file in Directory.EnumerateFiles(imagesDir, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Subfolders are kept, e.g. "sub\a.png" under the images folder becomes the entry
            // "Images/sub/a.png"; each is stored without compression.
            var relative = Path.GetRelativePath(imagesDir, file).Replace('\\', '/');
            var entryName = "Images/" + relative;
            archive.CreateEntryFromFile(file, entryName, CompressionLevel.NoCompression);
        }
    }

    private void AddManifest(ZipArchive archive)
    {
        string? lastMigration;
        using (var context = _contextFactory.CreateDbContext())
        {
            // This reads the live database, not the snapshot; with no applied migrations it is
            // null and the manifest says "unknown".
            lastMigration = context.Database.GetAppliedMigrations().LastOrDefault();
        }

        var utcNow = DateTime.UtcNow;
        // The names are those RestoreService and BackupArchive read back.
        var manifest = new
        {
            backupFormatVersion = 1,
            appVersion = CurrentAppVersion.Version ?? "unknown",
            schemaVersion = lastMigration ?? "unknown",
            createdAtUtc = utcNow.ToString("O", CultureInfo.InvariantCulture),
            createdAtLocal = utcNow.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)
        };

        var entry = archive.CreateEntry("manifest.json", CompressionLevel.Optimal);
        using var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false));
        writer.Write(JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Any exception is swallowed after logging, so the caller never fails on cleanup.
    /// </summary>
    private void TryDeleteDirectory(string path)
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
            _logger.LogWarning(ex, "Could not delete backup temp directory {Path}", path);
        }
    }
}

/// <summary>
/// Keeps the original read or parse failure as InnerException, behind a fixed Spanish message meant
/// for the user.
/// </summary>
public sealed class SettingsUnreadableException : Exception
{
    public SettingsUnreadableException(Exception innerException)
        : base("No se pudo crear la copia de seguridad. Inténtalo de nuevo; si vuelve a pasar, contacta al soporte.", innerException)
    {
    }
}
