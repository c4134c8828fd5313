namespace WeldeRia.WPF.Services.UpdateProtection;

/// <summary>
/// Why the data is being prepared at this start. The names are written to
/// <c>startup-journal.json</c>, so they must not change.
/// </summary>
public enum StartContext
{
    /// <summary>A new version of the app takes the data over.</summary>
    Update,

    /// <summary>A restored backup is taken over by the same version.</summary>
    Restore,
}
