using Velopack;

namespace WeldeRia.WPF.Services.UpdateProtection;

/// <summary>
/// Finds, downloads and installs the version before the running one, for the screen shown when
/// an update could not take the data over.
/// </summary>
public interface IPreviousVersionInstaller
{
    /// <summary>Whether the app runs from a Velopack installation (false when started from a build).</summary>
    bool IsInstalled { get; }

    /// <summary>The full release just before the running version, or null when there is none.</summary>
    Task<UpdateInfo?> FindPreviousVersionAsync();

    /// <summary>Downloads the release, reporting the percentage done.</summary>
    Task DownloadAsync(UpdateInfo version, Action<int>? progress);

    /// <summary>Installs the downloaded release and restarts the app.</summary>
    void InstallAndRestart(UpdateInfo version);
}
