/*
 * Decides when to offer an automatic backup, and runs one either on request or while the main
 * window closes. Evaluate reads the service state and the cart to decide whether the notice shows,
 * and it runs every 20 seconds and on each cart change once Start is called. BackupNowAsync and
 * CopyThenCloseAsync share the IsRunning flag, so neither starts while the other runs.
 * Postponements from the user or from a failed or cancelled run go through _postponedUntilUtc into
 * the due time. OnWindowClosing cancels the first close, copies, then closes again through
 * _closeApproved.
 */
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using WeldeRia.Domain.Backups;
using WeldeRia.WPF.Services;
using WeldeRia.WPF.Stores;
using WeldeRia.WPF.Views;

namespace WeldeRia.WPF.ViewModels;

public partial class AutoBackupViewModel : ObservableObject
{
    private const string RootDialogIdentifier = "RootDialog";

    private readonly AutoBackupService _service;
    private readonly SaleCartStore _cart;
    private readonly SnackbarMessageQueue _notifications;
    private readonly AlertNotifications _alerts;
    /// <summary>
    /// Drives the periodic re-check that runs alongside cart change events.
    /// </summary>
    private readonly DispatcherTimer _timer;
    private DateTime _sessionStartUtc;
    private DateTime? _postponedUntilUtc;
    /// <summary>
    /// Set only after the closing copy ends, so the repeated Close call passes straight through
    /// OnWindowClosing.
    /// </summary>
    private bool _closeApproved;
    /// <summary>
    /// Never reset, so each overdue or failure alert appears at most once per instance.
    /// </summary>
    private bool _overdueSaid;
    private bool _started;

    [ObservableProperty]
    private bool isNoticeVisible;

    [ObservableProperty]
    private string noticeText = string.Empty;

    public AutoBackupViewModel(
        AutoBackupService service,
        SaleCartStore cart,
        SnackbarMessageQueue notifications,
        AlertNotifications alerts)
    {
        _service = service;
        _cart = cart;
        _notifications = notifications;
        _alerts = alerts;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        _timer.Tick += (_, _) => Evaluate();
    }

    public bool IsRunning { get; private set; }

    public void Start()
    {
        // A second call would subscribe Evaluate to the cart twice and restart the timer.
        if (_started)
        {
            return;
        }

        _started = true;
        // Used as the due-time baseline, and as the overdue baseline when the state has no
        // tracking start.
        _sessionStartUtc = DateTime.UtcNow;
        _cart.Changed += Evaluate;
        _timer.Start();
    }

    private void Evaluate()
    {
        // A running copy hides the notice instead of offering another one.
        if (IsRunning)
        {
            IsNoticeVisible = false;
            return;
        }

        var now = DateTime.UtcNow;
        var dueUtc = AutoBackupRules.DueUtc(_service.State.LastSuccessUtc, _sessionStartUtc, Interval, _postponedUntilUtc);
        var due = AutoBackupRules.IsDue(_service.IsEnabled, _service.IntervalHours, _service.HasChanges, now, dueUtc);
        // The notice waits until there is no sale in progress, no open root dialog and nothing
        // covering the window.
        var idle = _cart.IsEmpty && !DialogHost.IsDialogOpen(RootDialogIdentifier) && !_alerts.IsWindowCovered;

        if (due && idle)
        {
            // The text is rebuilt only when it will be shown, so a hidden notice keeps its last
            // text.
            NoticeText = AutoBackupRules.NoticeText(dueUtc.ToLocalTime(), DateTimeDisplayService.Current);
        }

        IsNoticeVisible = due && idle;
        SayIfOverdue(now, idle);
    }

    private void SayIfOverdue(DateTime nowUtc, bool idle)
    {
        // Alerts are also held back while not idle, so they can still appear on a later idle
        // check.
        if (_overdueSaid || !idle)
        {
            return;
        }

        var state = _service.State;
        // A failed last attempt is reported instead of the overdue message, even if both apply.
        if (state.LastAttemptFailed && _service.IsEnabled)
        {
            _overdueSaid = true;
            _alerts.Show("La última copia de seguridad automática no se pudo hacer: " + _service.DescribeLastFailure()
                         + " Puedes elegir otra carpeta en Ajustes → Copia de seguridad.");
            return;
        }

        if (AutoBackupRules.IsOverdue(_service.IsEnabled, _service.HasChanges, state.LastSuccessUtc, state.TrackingSinceUtc ?? _sessionStartUtc, nowUtc))
        {
            _overdueSaid = true;
            _alerts.Show("Hace más de un día que no se hace una copia de seguridad automática. "
                         + "Puedes hacerla al cerrar WeldeRia, o revisar la carpeta en Ajustes → Copia de seguridad.");
        }
    }

    private TimeSpan Interval => TimeSpan.FromHours(_service.IntervalHours);

    [RelayCommand]
    private async Task BackupNowAsync()
    {
        IsNoticeVisible = false;
        // The same conditions as the idle check, re-tested because the command can run after the
        // notice went stale.
        if (IsRunning || DialogHost.IsDialogOpen(RootDialogIdentifier) || !_cart.IsEmpty)
        {
            return;
        }

        IsRunning = true;
        try
        {
            var progress = new AutoBackupProgressViewModel(_service, false);
            var dialog = new AutoBackupProgressDialog { DataContext = progress };
            var outcome = AutoBackupOutcome.Failed;

            // The backup runs inside the dialog's opened handler. If that handler never assigns a
            // result, outcome stays Failed and Report shows the failure alert.
            await DialogHost.Show(dialog, RootDialogIdentifier, async (_, args) =>
            {
                var result = await progress.RunAsync(default);
                outcome = result;
                // The handler closes the session only if it is still open, so it never closes it
                // twice.
                if (!args.Session.IsEnded)
                {
                    args.Session.Close();
                }
            });

            Report(outcome, progress);
        }
        finally
        {
            IsRunning = false;
            // Refreshes the notice straight away with the new state and postponement.
            Evaluate();
        }
    }

    [RelayCommand]
    private void Postpone()
    {
        // Feeds into the next DueUtc calculation, which keeps the notice hidden until then.
        _postponedUntilUtc = DateTime.UtcNow + AutoBackupRules.Postponement;
        IsNoticeVisible = false;
    }

    private void Report(AutoBackupOutcome outcome, AutoBackupProgressViewModel progress)
    {
        switch (outcome)
        {
            case AutoBackupOutcome.Saved:
                // A success drops any postponement so the next due time follows the normal
                // interval.
                _postponedUntilUtc = null;
                _notifications.Enqueue("Copia de seguridad guardada en " + Path.GetDirectoryName(progress.SavedTo));
                break;
            case AutoBackupOutcome.Cancelled:
                _postponedUntilUtc = DateTime.UtcNow + AutoBackupRules.Postponement;
                _notifications.Enqueue("Se canceló la copia de seguridad. Se volverá a ofrecer en 30 minutos.");
                break;
            default:
                _postponedUntilUtc = DateTime.UtcNow + AutoBackupRules.Postponement;
                _alerts.Show("No se pudo hacer la copia de seguridad: " + _service.DescribeLastFailure()
                             + " Se volverá a ofrecer en 30 minutos. "
                             + "Puedes elegir otra carpeta en Ajustes → Copia de seguridad.");
                break;
        }
    }

    public void OnWindowClosing(Window window, System.ComponentModel.CancelEventArgs e)
    {
        // This is the re-entrant close from CopyThenCloseAsync.
        if (_closeApproved)
        {
            return;
        }

        if (IsRunning)
        {
            // Closing while a copy runs is refused until that copy ends.
            e.Cancel = true;
            return;
        }

        // Shutdown sessions cannot show a dialog to a user who already chose leaving Windows, and a restart is not a person closing the window.
        if (App.IsSessionEnding || ApplicationRestart.IsRestarting || !AutoBackupRules.CopiesOnClosing(_service.IsEnabled, _service.HasChanges))
        {
            return;
        }

        // The close is cancelled now and issued again by CopyThenCloseAsync once the copy ends.
        e.Cancel = true;
        _ = CopyThenCloseAsync(window);
    }

    private async Task CopyThenCloseAsync(Window window)
    {
        IsRunning = true;
        IsNoticeVisible = false;

        var progress = new AutoBackupProgressViewModel(_service, onClosing: true);
        var closingWindow = new ClosingBackupWindow { DataContext = progress, Owner = window };
        try
        {
            window.IsEnabled = false;
            closingWindow.Show();
            // Unlike BackupNowAsync, the run gets ClosingGrace instead of a default value.
            await progress.RunAsync(AutoBackupRules.ClosingGrace);
        }
        catch (Exception ex)
        {
            // Errors are only logged so the window still closes in finally.
            Serilog.Log.Error(ex, "The copy on closing failed unexpectedly");
        }
        finally
        {
            IsRunning = false;
            // Must be set before window.Close so OnWindowClosing lets this close through rather
            // than starting another copy.
            _closeApproved = true;
            closingWindow.Close();
            window.IsEnabled = true;
            window.Close();
        }
    }
}
