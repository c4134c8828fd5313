using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WeldeRia.WPF.Services.UpdateProtection;

/// <summary>
/// The outcome of the previous startup, stored where the archive lives.
///
/// Without this record a failed update is invisible: the version that runs
/// next cannot otherwise tell that an update was attempted.
/// </summary>
internal sealed record UpdateJournal
{
    public static UpdateJournal Empty { get; } = new();

    /// <summary>
    /// Version reported ready for this startup.
    /// </summary>
    public string? ReadyVersion { get; init; }

    public MigrationInProgress? InProgress { get; init; }

    /// <summary>
    /// Version whose update was found to have failed.
    /// </summary>
    public string? FailedVersion { get; init; }

    public IReadOnlyList<string> Copies { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Appends at the end, so Copies stays ordered oldest first, which TrimCopies relies on.
    /// </summary>
    public UpdateJournal WithCopy(string copyFileName) => this with
    {
        Copies = Copies.Append(copyFileName).ToList()
    };

    /// <param name="keep">Newest copies to retain.</param>
    /// <param name="dropped">Oldest copies that no longer fit; safe to delete.</param>
    public UpdateJournal TrimCopies(int keep, out IReadOnlyList<string> dropped)
    {
        // Zero when there are no more than keep copies, so nothing is dropped; a negative keep
        // drops nothing extra beyond the count.
        var surplus = Math.Max(Copies.Count - keep, 0);

        // Takes from the front: the oldest names, since WithCopy appends.
        dropped = Copies.Take(surplus).ToList();

        // Returns a new record; the original journal is left unchanged.
        return this with { Copies = Copies.Skip(surplus).ToList() };
    }
}

/// <param name="Version">Version being migrated to.</param>
/// <param name="Context">Carried across so a later startup still knows it is the migration.</param>
/// <param name="Attempt">
/// How many launches have tried this version since it was armed.
/// </param>
internal sealed record MigrationInProgress(
    string Version,
    string CopyFileName,
    StartContext Context,
    int Attempt,
    bool FailureDetected);

/// <summary>
/// Counts the rows of every table so an update can be checked for lost data.
/// </summary>
internal static class TableRowCounts
{
    /// <summary>
    /// Ignores the migration-history table: it only grows, and including it
    /// would make any migration that removes a table look like data loss.
    /// </summary>
    public static IReadOnlyDictionary<string, long> Read(string databasePath)
    {
        // Read-only and unpooled so counting never writes to the file or leaves a handle that
        // blocks a later restore.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        };

        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();

        var names = new List<string>();

        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
                SELECT name FROM sqlite_master
                WHERE type = 'table'
                  AND name NOT LIKE 'sqlite_%'
                  AND name NOT LIKE '__EFMigrations%';
                """;

            using var reader = command.ExecuteReader();

            while (reader.Read())
            {
                names.Add(reader.GetString(0));
            }
        }

        var counts = new Dictionary<string, long>(StringComparer.Ordinal);

        foreach (var name in names)
        {
            using var command = connection.CreateCommand();

            // Identifier cannot be a parameter; the name came from the database itself.
            command.CommandText = $"SELECT COUNT(*) FROM \"{name.Replace("\"", "\"\"")}\";";
            // SQLite COUNT returns a 64-bit integer, so the cast to long holds.
            counts[name] = (long)command.ExecuteScalar()!;
        }

        return counts;
    }

    public static IReadOnlyList<RowLoss> FindLosses(
        IReadOnlyDictionary<string, long> before,
        IReadOnlyDictionary<string, long> after,
        IReadOnlySet<string> tablesAllowedToShrink)
    {
        var losses = new List<RowLoss>();

        // Only tables present before are compared; new tables after the update are ignored.
        foreach (var (table, countBefore) in before)
        {
            if (tablesAllowedToShrink.Contains(table))
            {
                continue;
            }

            // A table missing afterwards counts as zero rows, so a dropped non-empty table reports
            // as a loss.
            var countAfter = after.TryGetValue(table, out var value) ? value : 0;

            // Growth and equal counts are fine; only a drop is reported.
            if (countAfter < countBefore)
            {
                losses.Add(new RowLoss(table, countBefore, countAfter));
            }
        }

        return losses;
    }
}

public readonly record struct RowLoss(string Table, long Before, long After);
