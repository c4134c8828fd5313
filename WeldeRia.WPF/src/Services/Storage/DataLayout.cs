using WeldeRia.Domain;

namespace WeldeRia.WPF.Services.Storage;

/// <summary>The files the application writes, by name, under one root folder.</summary>
/// <remarks>
/// Carrying the root instead of reading <see cref="AppIdentity.AppDataRoot"/> at each call keeps the
/// code below it away from the real folder in the tests.
/// </remarks>
public sealed class DataLayout
{
    /// <summary>The one database file; WAL and SHM sidecars sit next to it.</summary>
    public const string DatabaseFileName = "ZenravanData.db";

    /// <summary>The product photos.</summary>
    public const string ImagesFolderName = "Images";

    /// <summary>Settings that live outside the database, next to it.</summary>
    public const string SettingsFileName = "usersettings.json";

    /// <summary>
    /// The root is not checked or created here; the paths below are only combined from it.
    /// </summary>
    public DataLayout(string root) => Root = root;

    /// <summary>Shared by the software, so the shipping places read the conventional folder and the tests pass another.</summary>
    public static DataLayout Current { get; } = new(AppIdentity.AppDataRoot);

    public string Root { get; }

    public string DatabasePath => Path.Combine(Root, DatabaseFileName);

    public string ImagesFolder => Path.Combine(Root, ImagesFolderName);

    public string SettingsPath => Path.Combine(Root, SettingsFileName);

    /// <summary>
    /// The folder of the copies taken before a migration.
    /// </summary>
    public string InternalBackupsFolder => Path.Combine(Root, "InternalBackups");

    public string RestoreFolder => Path.Combine(Root, "Restore");

    /// <summary>The state of the automatic backup.</summary>
    public string AutoBackupStatePath => Path.Combine(Root, "auto-backup.json");
}
