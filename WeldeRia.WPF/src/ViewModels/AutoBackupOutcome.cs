namespace WeldeRia.WPF.ViewModels;

/// <summary>
/// How an automatic backup run ended.
/// </summary>
public enum AutoBackupOutcome
{
    /// <summary>The backup file was saved.</summary>
    Saved,

    /// <summary>The cashier cancelled before the backup was saved.</summary>
    Cancelled,

    /// <summary>The backup could not be saved.</summary>
    Failed,
}
