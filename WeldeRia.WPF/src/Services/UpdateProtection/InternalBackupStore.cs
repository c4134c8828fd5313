using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using WeldeRia.WPF.Services.Storage;

namespace WeldeRia.WPF.Services.UpdateProtection;

/// <summary>
/// Keeps the most recent pre-update archives and the startup journal in a
/// folder of their own.
/// </summary>
internal sealed class InternalBackupStore
{
    internal const int CopiesToKeep = 3;

    /// <summary>
    /// Start of every archive name; the date and time of the copy follow.
    /// </summary>
    private const string CopyPrefix = "WeldeRia_PreActualizacion_";

    /// <summary>
    /// Written and replaced atomically.
    /// </summary>
    private const string JournalFileName = "startup-journal.json";

    /// <summary>
    /// Indented, with enum values as strings: readable when someone is asked
    /// to copy this folder.
    /// </summary>
    private static readonly JsonSerializerOptions JournalJson = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public InternalBackupStore(DataLayout layout)
    {
        Folder = layout.InternalBackupsFolder;
    }

    public string Folder { get; }

    public string JournalPath => Path.Combine(Folder, JournalFileName);

    public string CopyPath(string copyFileName) => Path.Combine(Folder, copyFileName);

    /// <returns>
    /// The journal, or <see cref="UpdateJournal.Empty"/> when there is none,
    /// or null when it exists but cannot be read.
    /// </returns>
    public UpdateJournal? ReadJournal()
    {
        if (!File.Exists(JournalPath))
        {
            return UpdateJournal.Empty;
        }

        try
        {
            // A file containing just "null" also yields null, treated the same as unreadable.
            return JsonSerializer.Deserialize<UpdateJournal>(File.ReadAllText(JournalPath), JournalJson);
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            // Null tells the caller the journal exists but is unusable, distinct from Empty, so it
            // must not be overwritten as if no update had happened.
            Serilog.Log.Error(exception, "Could not read {Path}", JournalPath);
            return null;
        }
    }

    public void SaveJournal(UpdateJournal journal)
    {
        Directory.CreateDirectory(Folder);
        // An atomic replace means a crash mid-write leaves the old journal, never a half-written
        // one.
        AtomicFile.WriteAllText(JournalPath, JsonSerializer.Serialize(journal, JournalJson));
    }

    public string NewCopyFileName(DateTime localNow)
    {
        Directory.CreateDirectory(Folder);

        // Date and time: more than one update can be applied on the same
        // calendar day, and every attempt needs its own preserved archive.
        var stem = CopyPrefix + localNow.ToString("dd-MM-yyyy_HHmm", CultureInfo.InvariantCulture);
        var fileName = stem + ".zip";
        var attempt = 2;

        // Example: if WeldeRia_PreActualizacion_05-03-2024_1410.zip exists the next name is
        // ..._1410_2.zip, then _3.
        while (File.Exists(CopyPath(fileName)))
        {
            fileName = $"{stem}_{attempt}.zip";
            attempt++;
        }

        return fileName;
    }

    public void DeleteCopies(IEnumerable<string> copyFileNames)
    {
        foreach (var copyFileName in copyFileNames)
        {
            var path = CopyPath(copyFileName);

            try
            {
                // Failures are only logged so one locked file does not stop deleting the rest.
                File.Delete(path);
                Serilog.Log.Information("Deleted old internal backup {Path}", path);
            }
            catch (Exception exception)
            {
                Serilog.Log.Warning(exception, "Could not delete old internal backup {Path}", path);
            }
        }
    }

    /// <summary>
    /// Replaces the live database with the copy taken before the failed update.
    /// </summary>
    public void PutDatabaseBack(string copyFileName, string liveDatabasePath)
    {
        // Pooled connections would keep the live file open and block replacing it.
        SqliteConnection.ClearAllPools();

        var replacementPath = liveDatabasePath + ".revert";

        // Extracting to a side file first leaves the live database untouched if the archive is
        // unreadable.
        BackupArchive.ExtractDatabase(CopyPath(copyFileName), replacementPath);
        // Old WAL and shared-memory files belong to the database being replaced and would be
        // applied to the restored copy.
        SqliteDatabaseFile.DeleteSidecars(liveDatabasePath);
        SqliteDatabaseFile.MoveReplacing(replacementPath, liveDatabasePath);
    }
}
