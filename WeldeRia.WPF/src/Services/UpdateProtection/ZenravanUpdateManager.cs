using Velopack;

namespace WeldeRia.WPF.Services.UpdateProtection;

/// <summary>
/// Velopack's update manager with the two operations the installed-version screen needs and the library
/// does not offer: finding the version before this one, and installing one that is already downloaded.
/// </summary>
/// <remarks>
/// The release feed is read through the manager's own source and locator.
/// </remarks>
public class ZenravanUpdateManager : UpdateManager, IPreviousVersionInstaller
{
    public ZenravanUpdateManager(string urlOrPath) : base(urlOrPath)
    {
    }

    /// <summary>The full release just before the running version, or null when there is none.</summary>
    public async Task<UpdateInfo?> FindPreviousVersionAsync()
    {
        EnsureInstalled();

        var releaseFeed = await Source.GetReleaseFeed(Log, AppId, Channel, Locator.GetOrCreateStagedUserId(),
                Locator.GetLatestLocalFullPackage())
            .ConfigureAwait(false);

        // Null when the running version is the oldest full release in the feed.
        var previous = SelectPreviousFullRelease(releaseFeed.Assets, CurrentVersion);
        // Turns the chosen release into an UpdateInfo so DownloadAsync and InstallAndRestart can
        // take it like one from the automatic check.
        return previous is null ? null : new UpdateInfo(previous, true, null, null);
    }

    /// <summary>The release's package is fetched, verified and patched the way the automatic check does.</summary>
    public Task DownloadAsync(UpdateInfo version, Action<int>? progress) =>
        DownloadUpdatesAsync(version, progress);

    /// <summary>Installs the downloaded release and restarts the application.</summary>
    public void InstallAndRestart(UpdateInfo version) =>
        ApplicationRestart.InstallUpdate(this, version.TargetFullRelease);

    /// <summary>
    /// The full release right before the running version, by version ordering; the feed mixes full
    /// packages and deltas.
    /// </summary>
    internal static VelopackAsset? SelectPreviousFullRelease(IEnumerable<VelopackAsset> assets,
        SemanticVersion current)
    {
        return assets
            .Where(asset => asset.Type == VelopackAssetType.Full && asset.Version < current)
            .OrderByDescending(asset => asset.Version)
            .FirstOrDefault();
    }
}
