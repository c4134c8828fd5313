using System;
using System.IO;
using System.Linq;

namespace WeldeRia.WPF.Services.UpdateProtection;

/// <summary>
/// Disk space checks for the archive written before an update.
///
/// If that archive cannot be written, the cashier is told to free space and
/// start again. Nothing destructive happens before the archive exists.
/// </summary>
internal static class DiskSpace
{
    private const long Megabyte = 1024L * 1024L;

    /// <summary>Extra room on top of the estimated archive size.</summary>
    private const long Headroom = 50L * Megabyte;

    /// <summary>
    /// How much space the warning asks to free at least. Fifty megabytes because
    /// the question is not "exactly what is missing" on an almost-full disk; it
    /// is "give me room to work in".
    /// </summary>
    private const long MinimumToFree = 50L * Megabyte;

    private const int ErrorHandleDiskFull = unchecked((int)0x80070027);
    private const int ErrorDiskFull = unchecked((int)0x80070070);
    /// <summary>
    /// The primary SQLite result code for a full database or disk.
    /// </summary>
    private const int SqliteFull = 13;

    /// <summary>
    /// Upper bound on what the archive adds to the disk: twice the database,
    /// all images, plus the headroom.
    /// </summary>
    public static long EstimateRequiredBytes(string databasePath, string imagesFolder)
    {
        // A missing database or images folder counts as zero, so a fresh install still gets the
        // headroom.
        var databaseBytes = File.Exists(databasePath) ? new FileInfo(databasePath).Length : 0L;
        var imagesBytes = Directory.Exists(imagesFolder)
            ? new DirectoryInfo(imagesFolder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length)
            : 0L;

        // Twice the database covers the live file and the copy made while compressing. Example: a
        // 200 MB database and 300 MB of images need 400 + 300 + 50 = 750 MB.
        return 2 * databaseBytes + imagesBytes + Headroom;
    }

    public static long? AvailableBytes(string path)
    {
        try
        {
            var pathRoot = Path.GetPathRoot(Path.GetFullPath(path));

            // Null means unknown, for a relative path with no root or an unreadable drive; callers
            // must not treat it as zero free space.
            return !string.IsNullOrEmpty(pathRoot)
                ? new DriveInfo(pathRoot).AvailableFreeSpace
                : null;
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Walks the whole inner-exception chain. The failing write is often
    /// wrapped by the code that finally caught it, so a check on the outer
    /// exception alone misses the real cause.
    /// </summary>
    public static bool IsDiskFull(Exception exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is InsufficientDiskSpaceException)
            {
                return true;
            }

            if (current is Microsoft.Data.Sqlite.SqliteException { SqliteErrorCode: SqliteFull })
            {
                return true;
            }

            // Both HResults are Win32 disk-full errors wrapped as HRESULTs; other IOExceptions do
            // not count.
            if (current is IOException { HResult: ErrorHandleDiskFull or ErrorDiskFull })
            {
                return true;
            }
        }

        return false;
    }

    /// <returns>Whole megabytes, a multiple of ten, never less than <see cref="MinimumToFree"/>.</returns>
    public static long MegabytesToFree(long requiredBytes, long availableBytes)
    {
        // Floors the request at 50 MB even when the shortfall is smaller or negative.
        var shortfall = Math.Max(requiredBytes - availableBytes, MinimumToFree);

        // Rounds up to a multiple of ten. Example: a 123 MB shortfall becomes ceil(12.3) × 10 =
        // 130 MB.
        return (long)Math.Ceiling(shortfall / (double)Megabyte / 10) * 10;
    }
}

/// <summary>
/// Thrown when there is not enough room to back up before an update.
/// Distinct from a raw <see cref="IOException"/> so the cashier can be told
/// what to do instead of the generic message.
/// </summary>
internal sealed class InsufficientDiskSpaceException : IOException
{
    public InsufficientDiskSpaceException(long requiredBytes, long availableBytes)
        : base($"Backup needs {requiredBytes:N0} bytes free but only {availableBytes:N0} are available.")
    {
        RequiredBytes = requiredBytes;
        AvailableBytes = availableBytes;
    }

    public long RequiredBytes { get; }

    public long AvailableBytes { get; }
}
