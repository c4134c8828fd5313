namespace WeldeRia.WPF.Services.UpdateProtection;

/// <summary>A step of the data's preparation at the start, told to the user while it runs.</summary>
public enum StartupStep
{
    /// <summary>A copy of the data is being taken before the migration.</summary>
    TakingInternalBackup,
}
