using System;
using System.Threading.Tasks;
using WeldeRia.Domain.Users;
using WeldeRia.WPF.Stores;
using WeldeRia.WPF.ViewModels.Users;
using WeldeRia.WPF.Views.Users;
using MaterialDesignThemes.Wpf;

namespace WeldeRia.WPF.Services
{
    /// <summary>
    /// One approval of a sensitive action, as issued by <see cref="AuthorizationService.RequestAsync"/>.
    /// </summary>
    /// <param name="AuthorizedBy">
    /// Who confirmed it, <see langword="null"/> when the signed-in account carries the permission itself —
    /// and always <see langword="null"/> on a terminal that does not use accounts at all.
    /// </param>
    public sealed record Authorization(SignedInUser? AuthorizedBy);

    /// <summary>
    /// Asks somebody to approve a sensitive action, without every screen having to know how the People
    /// feature builds that conversation.
    /// </summary>
    public class AuthorizationService
    {
        /// <summary>
        /// Must match the identifier of the dialog host in the main window.
        /// </summary>
        private const string HostIdentifier = "RootDialog";

        private readonly UserSessionStore _session;

        /// <summary>
        /// Whoever has approved entering the section whose actions are being done.
        /// </summary>
        /// <remarks>
        /// Deliberately one value rather than an entry per screen: entering a section frees every action in
        /// it at once.
        /// </remarks>
        public SignedInUser? SectionAuthorizedBy { get; private set; }

        public AuthorizationService(UserSessionStore session)
        {
            _session = session;

            // Any change of who is signed in ends the section's approval
            _session.Changed += () => SectionAuthorizedBy = null;
        }

        /// <summary>
        /// Records who approved entering a section, from the authorization that approval gave.
        /// </summary>
        public void EnterSection(Authorization? authorization) =>
            SectionAuthorizedBy = authorization?.AuthorizedBy;

        /// <summary>
        /// Resolves straight away when the signed-in user already carries the permission — on a terminal with
        /// no accounts at all that means always, since nobody is signed in and nothing applies.
        /// </summary>
        /// <returns>
        /// <see langword="null"/> when the action should not proceed. Otherwise an <see cref="Authorization"/>
        /// recording who confirmed it.
        /// </returns>
        public async Task<Authorization?> RequestAsync(UserPermissions permission, string action, string? section = null)
        {
            // Acting with your own account's permission is not a reason to ask
            if (_session.Allows(permission))
                return new Authorization(null);

            // Only one dialog can be open on a host at once, so an open one must be reused rather
            // than a second shown.
            var open = DialogHost.GetDialogSession(HostIdentifier);

            // A dialog is already showing: the request takes its place until it is answered, then gives it back
            if (open is { IsEnded: false })
            {
                var previous = open.Content;
                var done = new TaskCompletionSource();

                var swapped = new AuthorizationDialogViewModel(_session, permission, action, section, () =>
                {
                    done.TrySetResult();
                });

                // The previous content is kept so it can be put back when the approval is
                // answered.
                var view = new AuthorizationDialog { DataContext = swapped };

                // Closing the dialog by any other means unloads the view and ends the wait.
                view.Unloaded += (_, _) => done.TrySetResult();

                open.UpdateContent(view);

                // Awaited without closing the dialog, so the caller's dialog session stays alive
                // throughout.
                await done.Task;

                // If the dialog was closed meanwhile there is nothing to put the old content back
                // into.
                if (!open.IsEnded)
                    open.UpdateContent(previous);

                // No approving user means the approval was cancelled or refused.
                return swapped.AuthorizedBy == null
                    ? null
                    : new Authorization(swapped.AuthorizedBy);
            }

            // On close the whole dialog goes, since it was opened only for this request.
            var viewModel = new AuthorizationDialogViewModel(_session, permission, action, section, () =>
            {
                DialogHost.Close(HostIdentifier);
            });

            await DialogHost.Show(new AuthorizationDialog { DataContext = viewModel }, HostIdentifier);

            return viewModel.AuthorizedBy == null
                ? null
                : new Authorization(viewModel.AuthorizedBy);
        }
    }
}
