using Serilog;

namespace WeldeRia.WPF.Services.Storage;

/// <summary>Handling of a SQLite database that nothing else is connected to.</summary>
/// <remarks>
/// A file that is briefly locked, for example by a connection that is still closing, is given a few retries.
/// </remarks>
internal static class SqliteDatabaseFile
{
    private const int MoveAttempts = 20;
    private const int MoveRetryDelayMs = 250;

    /// <summary>
    /// Removes the WAL, shared-memory and journal sidecars that belong to a database file.
    /// </summary>
    public static void DeleteSidecars(string databasePath)
    {
        // The "-journal" sidecar of rollback mode is removed too, though MoveWithSidecars never
        // carries it, so a stale one cannot be replayed over a moved-in database.
        foreach (var suffix in new[] { "-wal", "-shm", "-journal" })
        {
            var sidecar = databasePath + suffix;
            if (File.Exists(sidecar))
            {
                File.Delete(sidecar);
            }
        }
    }

    /// <summary>
    /// Moves a database file to a new location and takes the WAL and shared-memory sidecars along
    /// when the source has them.
    /// </summary>
    public static void MoveWithSidecars(string sourceDatabasePath, string destinationDatabasePath)
    {
        // The main file moves first; a sidecar that fails to move after it leaves the destination
        // database without its WAL.
        MoveReplacing(sourceDatabasePath, destinationDatabasePath);
        foreach (var suffix in new[] { "-wal", "-shm" })
        {
            if (File.Exists(sourceDatabasePath + suffix))
            {
                MoveReplacing(sourceDatabasePath + suffix, destinationDatabasePath + suffix);
            }
        }
    }

    /// <summary>Moves a database file or sidecar over whatever is at the destination, retrying while it is briefly locked.</summary>
    public static void MoveReplacing(string source, string destination)
    {
        // After 20 attempts 250 ms apart, about 5 seconds in all, the last IOException is let
        // through to the caller.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                File.Move(source, destination, overwrite: true);
                return;
            }
            catch (IOException) when (attempt < MoveAttempts)
            {
                Log.Information("{Source} or {Destination} is still locked, retrying ({Attempt}/{Max})",
                    source, destination, attempt, MoveAttempts);
                Thread.Sleep(MoveRetryDelayMs);
            }
        }
    }
}
