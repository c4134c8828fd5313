/*
 * Asks for the PIN of someone who may perform one action. The submitted PIN is identified through
 * the session store, then checked against the required permission. On success the matching user is
 * kept in AuthorizedBy before the dialog closes. Cancel and success both end in Finish, which
 * stops the PIN entry and runs the close callback, so AuthorizedBy left null after closing means
 * the action was not authorized.
 */
using CommunityToolkit.Mvvm.Input;
using WeldeRia.Domain.Users;
using WeldeRia.WPF.Stores;

namespace WeldeRia.WPF.ViewModels.Users;

public sealed class AuthorizationDialogViewModel
{
    private readonly UserSessionStore _session;
    private readonly UserPermissions _permission;
    private readonly string _action;
    private readonly Action _close;

    public AuthorizationDialogViewModel(
        UserSessionStore session, UserPermissions permission,
        string action, string? section, Action close)
    {
        _session = session;
        _permission = permission;
        _action = action;
        _close = close;

        Title = $"{action} necesita autorización";
        Message = section is null
            ? "Ingresa el PIN de alguien con este permiso. Vale solo para esta vez."
            : $"Ingresa el PIN de alguien con este permiso. Vale hasta que salgas de {section}.";
        Pin = new(SubmitAsync);
        CancelCommand = new RelayCommand(Finish);

        // If the session is already in a wait period after failed tries, the entry starts with the
        // countdown instead of accepting input.
        if (_session.WaitLeft > TimeSpan.Zero)
            Pin.ShowWait(() => _session.WaitLeft);
    }

    public string Title { get; }

    public string Message { get; }

    public PinEntryViewModel Pin { get; }

    public IRelayCommand CancelCommand { get; }

    public SignedInUser? AuthorizedBy { get; private set; }

    private async Task SubmitAsync(string pin)
    {
        var (check, candidate) = await _session.IdentifyAsync(pin);

        if (check is not PinCheck.Accepted)
        {
            Pin.Show(check, () => _session.WaitLeft);
            return;
        }

        if (!UserAccessRules.Allows(candidate!.Role, candidate.Permissions, _permission))
        {
            Pin.Clear();
            // Lower-cases only the first letter of the action, so "Borrar venta" becomes "borrar
            // venta" inside the sentence.
            Pin.Error = $"Ese PIN no tiene permiso para {char.ToLowerInvariant(_action[0])}{_action[1..]}.";
            return;
        }

        AuthorizedBy = candidate;
        Finish();
    }

    private void Finish()
    {
        Pin.Stop();
        _close();
    }
}
