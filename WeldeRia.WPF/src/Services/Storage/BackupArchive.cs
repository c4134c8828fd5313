using System.Globalization;
using System.IO.Compression;

namespace WeldeRia.WPF.Services.Storage;

/// <summary>
/// The archive the full backup and the restore-from-file path share: the database under its fixed
/// name, the settings file, the images folder and a manifest.
/// </summary>
internal static class BackupArchive
{
    /// <summary>The database inside every backup archive.</summary>
    public const string DatabaseEntry = "ZenravanData.db";

    /// <summary>The settings file inside every backup archive.</summary>
    public const string SettingsEntry = "usersettings.json";

    /// <summary>The manifest inside every backup archive.</summary>
    public const string ManifestEntry = "manifest.json";

    /// <summary>The images folder inside every backup archive.</summary>
    public const string ImagesFolder = "Images";

    /// <summary>The version of the archive format.</summary>
    public const int FormatVersion = 1;

    /// <summary>
    /// Extracts the database out of a backup and writes it to the destination path, overwriting
    /// whatever file was there.
    /// </summary>
    public static void ExtractDatabase(string zipPath, string destinationPath)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        var entry = archive.GetEntry(DatabaseEntry)
            ?? throw new InvalidDataException($"The backup {zipPath} has no {DatabaseEntry}.");
        // Only the database entry is taken out, so images and settings in the archive are left
        // untouched.
        entry.ExtractToFile(destinationPath, overwrite: true);
    }

    /// <summary>
    /// Reads the manifest's creation date (universal time) and nothing else, null when the archive has no
    /// readable one.
    /// </summary>
    public static DateTime? ReadCreatedAtUtc(string zipPath)
    {
        try
        {
            using var archive = ZipFile.OpenRead(zipPath);
            var manifestEntry = archive.GetEntry(ManifestEntry);
            if (manifestEntry is null)
            {
                return null;
            }

            using var manifestStream = manifestEntry.Open();
            using var document = System.Text.Json.JsonDocument.Parse(manifestStream);
            // Anything other than a string that parses as a round-trip date counts as no date, not
            // as an error.
            if (!document.RootElement.TryGetProperty("createdAtUtc", out var createdAtElement) ||
                createdAtElement.ValueKind != System.Text.Json.JsonValueKind.String ||
                !DateTime.TryParse(createdAtElement.GetString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var createdAt))
            {
                return null;
            }

            // A date with no zone marker parses as unspecified and is then taken as local time by
            // ToUniversalTime.
            return createdAt.ToUniversalTime();
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or
            System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
