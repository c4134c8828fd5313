namespace WeldeRia.Domain;

/// <summary>
/// Where a build looks for its data and how it identifies itself to the operating system. The shipped
/// application uses the places it is installed to, and those never change. A test switches the
/// whole set over to one disposable folder instead — see <see cref="StorageIdentity.Isolated"/>.
///
/// This is a plain static accessor rather than an interface that would have to be threaded through
/// every storage type; the production set is computed in exactly one place.
/// </summary>
public static class AppIdentity
{
    /// <summary>The package id. Fixed forever: renaming it orphans every install.</summary>
    public const string PackId = "DaldaniaSoftware.WeldeRia";

    /// <summary>The update channel. Fixed; a build never points at another channel.</summary>
    public const string UpdateFeedUrl =
        "https://pos-updates.example";

    /// <summary>
    /// The activation service. Fixed here rather than discovered, like <see cref="UpdateFeedUrl"/>: a
    /// build never chooses where its trust comes from.
    /// </summary>
    public const string ActivationApiUrl = "https://licencias.vendor.example/v1/activate";

    /// <summary>
    /// The page that shows the release notes. Fixed because every version of the app must link to the
    /// same page.
    /// </summary>
    public const string ReleaseNotesUrl =
        "https://vendor.example/pos/notas-de-version";

    /// <summary>
    /// Each of these goes through Storage, so all five switch between the installed and isolated
    /// sets together.
    /// </summary>
    public static string AppDataRoot => Storage.AppDataRoot;
    public static string MachineDataRoot => Storage.MachineDataRoot;
    public static string LicenseRegistryKeyPath => Storage.LicenseRegistryKeyPath;
    public static string SingleInstanceMutexName => Storage.SingleInstanceMutexName;
    public static string DocumentsRoot => Storage.DocumentsRoot;

    /// <summary>
    /// The folder a test asked for, or null. Read once, when first needed, so it does not move
    /// partway through a run.
    /// </summary>
    public static string? IsolatedRoot => _isolatedRoot.Value;

    /// <summary>
    /// Lazy's default mode runs ReadIsolatedRoot at most once even when threads race, so every
    /// caller sees the same root for the whole run.
    /// </summary>
    private static readonly Lazy<string?> _isolatedRoot = new(ReadIsolatedRoot);

    /// <summary>
    /// Evaluated on every property read. Isolated builds a new record and hash each time, but from
    /// the one cached root, so all five places always come from the same set.
    /// </summary>
    private static StorageIdentity Storage => IsolatedRoot is { } root
        ? StorageIdentity.Isolated(root)
        : StorageIdentity.Installed;

    private static string? ReadIsolatedRoot() => null;

    public static bool IsolationAvailable { get; } = false;

    public static bool DrivenByEndToEndTests { get; } = false;
}
