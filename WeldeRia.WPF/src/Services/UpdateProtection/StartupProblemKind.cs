namespace WeldeRia.WPF.Services.UpdateProtection;

/// <summary>
/// What went wrong while the data was prepared at the start. The names are written to
/// <c>startup-journal.json</c>, so they must not change.
/// </summary>
public enum StartupProblemKind
{
    /// <summary>The update was not applied; the data is as it was.</summary>
    NotApplied,

    /// <summary>The migration failed and the data was put back as it was.</summary>
    MigrationFailed,

    /// <summary>The data could not be put back from the copy taken before the migration.</summary>
    DataNotPutBack,
}
