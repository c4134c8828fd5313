using CommunityToolkit.Mvvm.Input;
using WeldeRia.Domain.Users;

namespace WeldeRia.WPF.ViewModels.Settings.Users;

/// <summary>
/// A centered confirm dialog. <c>countdown</c> sizes its read window from its own text, so this page stays
/// generic and every caller's warning gets enough time to be read.
/// </summary>
public sealed class ConfirmPage : UsersPage
{
    public override string Title { get; }
    public string Message { get; }
    public string Danger { get; }
    public bool HasMessage => this.Message.Length > 0;
    public bool HasDanger => this.Danger.Length > 0;
    public ButtonCountdown Confirm { get; }
    public IRelayCommand CancelCommand { get; }
    public IAsyncRelayCommand ConfirmCommand { get; }

    public ConfirmPage(
        string title,
        string message,
        string danger,
        string confirmLabel,
        bool countdown,
        Action cancelled,
        Func<Task> confirmed)
    {
        this.Title = title;
        this.Message = message;
        this.Danger = danger;
        // Without a countdown the wait is zero, so confirming is possible as soon as IsDone
        // allows.
        this.Confirm = new ButtonCountdown(confirmLabel, countdown ? ReadingCountdown.Seconds(message, danger) : 0);
        this.CancelCommand = new RelayCommand(cancelled);
        this.ConfirmCommand = new AsyncRelayCommand(confirmed, () => this.Confirm.IsDone);
        // ConfirmCommand's CanExecute reads IsDone, so it must be re-queried whenever the
        // countdown finishes or the button stays disabled.
        this.Confirm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ButtonCountdown.IsDone))
            {
                this.ConfirmCommand.NotifyCanExecuteChanged();
            }
        };
        // The read window runs from the moment the page is shown; without a countdown it is done.
        this.Confirm.Start();
    }

    /// <summary>
    /// Stops the timer so it doesn't keep ticking after the dialog is gone.
    /// </summary>
    public override void Close() => this.Confirm.Stop();
}
