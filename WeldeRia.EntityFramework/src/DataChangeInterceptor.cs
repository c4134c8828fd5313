using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace WeldeRia.EntityFramework;

/// <summary>
/// One global record of "has the data changed".
///
/// The tracker carries no UI logic at all: it exposes an event, and the UI subscribes.
///
/// The counter is 64-bit and is read with Interlocked.Read, so it holds on any platform.
/// </summary>
public sealed class DataChangeTracker
{
    /// <summary>
    /// _version counts writes; _copiedVersion is the count last reported as copied. They differ
    /// while a copy is stale.
    /// </summary>
    private long _version;
    private long _copiedVersion;

    /// <summary>
    /// Fires once per change streak — when the data goes from "every copy is current"
    /// to "at least one copy is stale".
    /// </summary>
    public event Action? BecameDirty;

    /// <summary>The current change number (0 if nothing has changed this run).</summary>
    public long Version => Interlocked.Read(ref _version);

    /// <summary>
    /// True while the copy is older than the current change number. That stays true
    /// until <see cref="MarkCopied"/> brings it back to false.
    /// </summary>
    public bool HasChanges => Version != Interlocked.Read(ref _copiedVersion);

    /// <summary>Called by <see cref="DataChangeInterceptor"/> whenever something writes data.</summary>
    public void MarkChanged()
    {
        // Read before the increment so BecameDirty fires only on the clean-to-dirty step; two
        // threads racing here can both see clean and both fire.
        var wasClean = !HasChanges;
        Interlocked.Increment(ref _version);
        if (wasClean) BecameDirty?.Invoke();
    }

    /// <summary>Called by the snapshot owner once the copy has been brought up to date.</summary>
    public void MarkCopied(long version) =>
        Interlocked.Exchange(ref _copiedVersion, version);
}

/// <summary>
/// Watches every command EF Core executes and decides whether it wrote data.
///
/// Reads are filtered out; only commands that insert, replace, update or delete rows count.
/// Writes to the held-ticket tables do not count either.
/// </summary>
public sealed class DataChangeInterceptor : DbCommandInterceptor
{
    private readonly DataChangeTracker _tracker;

    // A write keyword at the start of a statement, followed by the table name it targets
    // (with an optional leading double quote).
    private static readonly Regex Write = new(
        @"(^|;)\s*(INSERT\s+INTO|REPLACE\s+INTO|INSERT|REPLACE|UPDATE|DELETE\s+FROM|DELETE)\b\s*""?(?<table>\w*)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Held tickets are working state, not sales data, so writes to them are not counted.
    private static readonly HashSet<string> TicketTables = new(StringComparer.OrdinalIgnoreCase)
    {
        "HeldSale",
        "HeldSaleLine"
    };

    /// <summary>True when the command writes to any table other than the held-ticket tables.</summary>
    public static bool Writes(string? commandText) =>
        !string.IsNullOrEmpty(commandText) &&
        Write.Matches(commandText).Any(write => !TicketTables.Contains(write.Groups["table"].Value));

    public DataChangeInterceptor(DataChangeTracker tracker) => _tracker = tracker;

    public override int NonQueryExecuted(DbCommand command, CommandExecutedEventData eventData, int result)
    {
        Notice(command);
        return result;
    }

    public override ValueTask<int> NonQueryExecutedAsync(DbCommand command, CommandExecutedEventData eventData,
        int result, CancellationToken cancellationToken = default)
    {
        Notice(command);
        return ValueTask.FromResult(result);
    }

    /// <summary>
    /// Reader commands are checked too, because EF Core sends inserts that return generated keys as
    /// readers.
    /// </summary>
    public override DbDataReader ReaderExecuted(DbCommand command, CommandExecutedEventData eventData, DbDataReader result)
    {
        Notice(command);
        return result;
    }

    public override ValueTask<DbDataReader> ReaderExecutedAsync(DbCommand command,
        CommandExecutedEventData eventData, DbDataReader result, CancellationToken cancellationToken = default)
    {
        Notice(command);
        return ValueTask.FromResult(result);
    }

    private void Notice(DbCommand command)
    {
        // Only the command text is checked, never the row count, so a write that changes zero rows
        // still marks data changed.
        if (Writes(command.CommandText)) _tracker.MarkChanged();
    }
}
