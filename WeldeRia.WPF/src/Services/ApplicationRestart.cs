using System;
using Microsoft.Extensions.Logging;
using Velopack;

namespace WeldeRia.WPF.Services;

public static class ApplicationRestart
{
    public static bool IsRestarting { get; private set; }

    public static void Restart(ILogger logger, string reason)
    {
        ArgumentNullException.ThrowIfNull(logger);

        // Set before anything else so code reacting to the shutdown can tell it apart from the
        // user closing the app, even if the relaunch fails.
        IsRestarting = true;

        try
        {
            var executablePath = Environment.ProcessPath;

            if (!string.IsNullOrEmpty(executablePath))
            {
                // Released before the new process starts, otherwise it would find the lock held
                // and refuse to run.
                App.ReleaseSingleInstanceLock();
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(executablePath)
                {
                    UseShellExecute = true
                });
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not relaunch the application automatically after {Reason}", reason);
        }
        finally
        {
            // In finally, so the app closes even when the relaunch could not be started.
            System.Windows.Application.Current.Shutdown();
        }
    }

    /// <summary>
    /// Hands the new version over to the installer and closes the app, so the installer can replace the
    /// files once it is gone. The new version then starts on its own.
    /// </summary>
    public static void InstallUpdate(UpdateManager manager, VelopackAsset update)
    {
        ArgumentNullException.ThrowIfNull(manager);

        // Velopack's updater waits for this process to exit before it applies the update and restarts
        manager.WaitExitThenApplyUpdates(update, silent: false, restart: true);

        // The app closes so the updater can go ahead
        IsRestarting = true;
        // Released so the new version, started by the updater, is not turned away by this
        // instance's lock.
        App.ReleaseSingleInstanceLock();
        System.Windows.Application.Current.Shutdown();
    }
}
