using System.Security.Cryptography;
using System.Text;

namespace WeldeRia.Domain;

/// <summary>
/// Every machine-specific place the application names — where its data lives, where its license is
/// remembered, what it is that stops a second copy from starting. Held together so that it is
/// impossible to end up mixing two of them.
/// </summary>
public sealed record StorageIdentity(
    string AppDataRoot,
    string MachineDataRoot,
    string LicenseRegistryKeyPath,
    string SingleInstanceMutexName,
    string DocumentsRoot)
{
    /// <summary>
    /// The production set: where the signed-in user's data goes, where shared data goes, and where the
    /// license is remembered.
    /// </summary>
    public static StorageIdentity Installed { get; } = new(
        AppDataRoot: Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppIdentity.PackId),
        MachineDataRoot: Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DaldaniaSoftware", "WeldeRia"),
        LicenseRegistryKeyPath: @"Software\DaldaniaSoftware\WeldeRia",
        SingleInstanceMutexName: @"Local\DaldaniaSoftware.WeldeRia",
        DocumentsRoot: Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));

    /// <summary>
    /// A test's set: one caller-chosen folder containing the data folders, and a license registry key
    /// and mutex that carry a hash of that folder so that two concurrent test runs cannot find each
    /// other.
    /// </summary>
    public static StorageIdentity Isolated(string root)
    {
        // Null, empty or whitespace throws here rather than producing a set rooted at the current
        // directory.
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        // The tag comes from the full, trimmed, upper-cased path, so "C:\Temp\run1\" and
        // "c:\temp\run1" share one registry key and mutex.
        var tag = RootTag(root);

        return new(
            AppDataRoot: Path.Combine(root, "AppData"),
            MachineDataRoot: Path.Combine(root, "ProgramData"),
            LicenseRegistryKeyPath: @"Software\DaldaniaSoftware\WeldeRia.E2E\" + tag,
            SingleInstanceMutexName: @"Local\DaldaniaSoftware.WeldeRia.E2E." + tag,
            DocumentsRoot: Path.Combine(root, "Documents"));
    }

    /// <summary>
    /// Must stay the prefix of the key built in Isolated, so every test run's key sits beneath it.
    /// </summary>
    public const string IsolatedRegistryKeyParent = @"Software\DaldaniaSoftware\WeldeRia.E2E";

    public static string? ParseIsolatedRoot(string? value)
    {
        // Blank means "no isolation", not an error.
        if (string.IsNullOrWhiteSpace(value)) return null;

        // Expanded before the check, so "%TEMP%\run1" is accepted once it resolves to a full path.
        var root = Environment.ExpandEnvironmentVariables(value.Trim());
        // A relative path is rejected instead of being resolved against whatever the current
        // directory happens to be.
        if (!Path.IsPathFullyQualified(root))
            throw new ArgumentException(
                $"The isolated data folder must be a full path, such as C:\\Temp\\WeldeRia.E2E\\run1, not '{root}'.",
                nameof(value));

        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
    }

    private static string RootTag(string root)
    {
        // Only to tell concurrent runs apart, never as a secret.
        return Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)).ToUpperInvariant())),
            0, 8);
    }
}
