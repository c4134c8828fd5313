namespace WeldeRia.WPF.Services;

/// <summary>What <see cref="RestoreService.ApplyPendingRestore()"/> did at the start.</summary>
public enum RestoreOutcome
{
    /// <summary>No restore was waiting.</summary>
    None,

    /// <summary>The backup's data and settings are in place.</summary>
    Applied,

    /// <summary>The backup's data is in place, but its settings could not be carried over.</summary>
    AppliedWithoutSettings,
}
