using System;
using CommunityToolkit.Mvvm.Input;
using WeldeRia.WPF.Stores;
using WeldeRia.WPF.ViewModels.Users;

namespace WeldeRia.WPF.ViewModels.Settings.Users;

/// <summary>
/// The owner's PIN, asked for before the wizard touches anything.
/// A user without owner rights is refused and cannot reach the wizard.
/// </summary>
public sealed class OwnerPinPage : UsersPage
{
    private readonly UserSessionStore _session;
    private readonly Action _accepted;

    public override String Title { get; }

    public String Message { get; } = "Ingresa el PIN del propietario.";

    public PinEntryViewModel Pin { get; }

    public IRelayCommand CancelCommand { get; }

    public OwnerPinPage(UserSessionStore session, String title, Action accepted, Action cancelled)
    {
        _session = session;
        _accepted = accepted;
        Title = title;

        Pin = new PinEntryViewModel(SubmitAsync);
        CancelCommand = new RelayCommand(cancelled);

        // Re-hydrate the countdown: backing out of a wizard and back in must
        // not reset a running wait.
        if (_session.WaitLeft > TimeSpan.Zero)
        {
            // The wait is read through a delegate rather than copied, so the shown time follows
            // the session's own clock.
            Pin.ShowWait(() => _session.WaitLeft);
        }
    }

    private async System.Threading.Tasks.Task SubmitAsync(String pin)
    {
        var (result, user) = await _session.IdentifyAsync(pin);
        // A right PIN alone is not enough: the identified user must exist and be the owner.
        if (result is PinCheck.Accepted && user is not null && user.IsOwner)
        {
            // Cleared before the callback so the PIN does not stay in the field once the wizard
            // moves on.
            Pin.Clear();
            _accepted();
            return;
        }

        // Anyone else is refused exactly as a wrong PIN, countdown included.
        Pin.Show(result is PinCheck.Accepted ? PinCheck.Wrong : result, () => _session.WaitLeft);
    }

    /// <summary>
    /// Stops the PIN entry's timers when the page is left.
    /// </summary>
    public override void Close() => Pin.Stop();
}
