namespace WeldeRia.WPF.Services.UpdateProtection;

/// <summary>
/// Why a startup could not go on, and for a full disk how much space to free.
///
/// Kind and size travel together because the dialog needs both: pairing them
/// in one value stops the UI from pairing a full-disk outcome with a stale
/// availability read.
/// </summary>
public sealed record StartupProblem(StartContext Context, StartupProblemKind Kind, long MegabytesToFree = 0)
{
    /// <summary>Zero when the requirement was not known at the time.</summary>
    public bool DiskFull => MegabytesToFree > 0;
}
