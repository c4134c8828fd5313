using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Velopack;

namespace WeldeRia.WPF.Services;

/// <summary>
/// Checks for application updates once the UI is running.
///
/// This service runs <b>after</b> the UI is up and <b>never downloads</b>.
/// It only notices that something newer exists and leaves it to the main
/// window to ask the user.
///
/// The timer runs on the application's dispatcher, so every check resumes on
/// the UI thread and <see cref="UpdateFound"/> is raised there. Handlers can
/// touch UI state directly, without <c>Dispatcher.Invoke</c> boilerplate.
/// </summary>
public sealed class UpdateCheckService : IDisposable
{
    /// <summary>
    /// First check happens shortly after the UI is up, so a fresh install is
    /// offered an update without the cashier having to wait or restart.
    /// </summary>
    private static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(30);

    /// <summary>
    /// A POS session is typically hours long, so checking more often would
    /// mostly just re-offer a version the cashier already declined.
    /// </summary>
    private static readonly TimeSpan PeriodicInterval = TimeSpan.FromHours(6);

    private readonly UpdateManager _updateManager;
    private readonly ILogger<UpdateCheckService> _logger;

    private DispatcherTimer? _timer;
    private bool _isChecking;
    private bool _disposed;

    /// <summary>
    /// Update that <see cref="UpdateFound"/> last reported.
    /// Null until a check has found an update.
    /// </summary>
    public UpdateInfo? AvailableUpdate { get; private set; }

    /// <summary>
    /// Raised on the UI thread when a newer version is available.
    /// </summary>
    public event Action? UpdateFound;

    public UpdateCheckService(
        UpdateManager updateManager,
        ILogger<UpdateCheckService> logger)
    {
        _updateManager = updateManager;
        _logger = logger;
    }

    /// <summary>
    /// Starts the periodic background check. Safe to call more than once.
    /// </summary>
    public void Start()
    {
        if (_disposed || _timer is not null)
        {
            return;
        }

        // Background priority keeps ticks from competing with input and rendering; binding to the
        // application dispatcher is what puts every tick, and UpdateFound, on the UI thread.
        _timer = new DispatcherTimer(DispatcherPriority.Background, Application.Current.Dispatcher)
        {
            Interval = InitialDelay
        };
        _timer.Tick += OnTimerTick;
        _timer.Start();
    }

    private async void OnTimerTick(object? sender, EventArgs e)
    {
        // A slow connection can outlast the interval; never stack checks.
        if (_isChecking)
        {
            return;
        }

        _isChecking = true;
        try
        {
            await CheckAsync();
        }
        catch (Exception ex)
        {
            // async void: nothing can await this method, so an escaping
            // exception would crash the app. The next tick retries.
            _logger.LogError(ex, "Checking for updates in the background failed");
        }
        finally
        {
            _isChecking = false;

            // First check has happened (or failed); settle into the normal cadence.
            if (_timer is not null)
            {
                // Setting the interval after each tick is harmless once settled: it only changes
                // the first 30-second wait into the six-hour cadence.
                _timer.Interval = PeriodicInterval;
            }
        }
    }

    private async Task CheckAsync()
    {
        // Not installed (running from source or a portable folder), so there is
        // nothing to update: stop for good instead of re-checking every tick.
        if (!_updateManager.IsInstalled)
        {
            _logger.LogInformation("Update checks are off: this copy is not an installed build");
            // Stopping does not null the timer, so Start stays a no-op and checks never resume in
            // this session.
            _timer?.Stop();
            return;
        }

        // The check runs on the thread pool so any synchronous part of it cannot freeze the till;
        // the await still resumes on the UI thread.
        var update = await Task.Run(() => _updateManager.CheckForUpdatesAsync());

        // Dispose can run while a check is in flight; without this test a disposed service would
        // still raise UpdateFound.
        if (_disposed || update is null)
        {
            return;
        }

        // Compare versions rather than update objects so a later check that
        // finds the same pending update doesn't re-prompt.
        if (AvailableUpdate?.TargetFullRelease.Version == update.TargetFullRelease.Version)
        {
            return;
        }

        // AvailableUpdate is replaced before raising the event so handlers read the update that
        // triggered it.
        AvailableUpdate = update;
        _logger.LogInformation(
            "Update available: version {Version}",
            update.TargetFullRelease.Version);

        UpdateFound?.Invoke();
    }

    public void Dispose()
    {
        // Set first so a check awaiting the network sees it when it resumes.
        _disposed = true;

        if (_timer is not null)
        {
            // Unhooking the handler releases this service from the dispatcher's timer list.
            _timer.Tick -= OnTimerTick;
            _timer.Stop();
            _timer = null;
        }
    }
}
