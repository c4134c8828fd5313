using System.Collections.Generic;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using WeldeRia.Domain.Legal;
using WeldeRia.WPF.Stores;

namespace WeldeRia.WPF.ViewModels.Legal
{
    /// <summary>
    /// The terms of use screen. Its only ways out are accepting or closing the window.
    /// </summary>
    public partial class TermsAcceptanceViewModel : ObservableObject
    {
        private readonly SettingsStore _settingsStore;

        /// <summary>
        /// The document as structured blocks, parsed once at construction. The text
        /// never changes while the program runs, so neither does this.
        /// </summary>
        public IReadOnlyList<LegalBlock> Document { get; }
            = LegalText.Parse(TermsOfUse.Text);

        /// <summary>
        /// The deliberate act. Kept in step with <see cref="Declines"/> as a radio
        /// pair rather than a single flag, so neither choice can be left undecided.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(ContinueCommand))]
        private bool accepts;

        /// <summary>
        /// Closing the window is in itself a refusal, so this is the default rather
        /// than something the cashier has to scroll to and choose.
        /// </summary>
        [ObservableProperty]
        private bool declines = true;

        public TermsAcceptanceViewModel(SettingsStore settingsStore)
        {
            _settingsStore = settingsStore;
        }

        /// <summary>
        /// Raised when the terms have been accepted.
        /// </summary>
        public event System.Action? Accepted;

        /// <summary>
        /// Called before the window is shown, so it only ever appears in its refusing
        /// state regardless of what <see cref="Accepts"/> was left at.
        /// </summary>
        public void Prepare()
        {
            // Setting Declines drives Accepts to false through the change hooks, which disables
            // ContinueCommand before the window appears.
            Declines = true;
        }

        /// <summary>
        /// Accepts changing refreshes this command through NotifyCanExecuteChangedFor, so the
        /// button enables as soon as the accept choice is made.
        /// </summary>
        [RelayCommand(CanExecute = nameof(Accepts))]
        private void Continue()
        {
            try
            {
                _settingsStore.SaveTermsAccepted(TermsOfUse.Version, System.DateTime.UtcNow);
                Log.Information("Terms version {Version} accepted", TermsOfUse.Version);
            }
            catch (System.Exception ex)
            {
                // Failing to record the acceptance is logged but deliberately not
                // allowed to strand the cashier on this screen.
                Log.Error(ex, "Could not record the terms version {Version} as accepted", TermsOfUse.Version);
            }

            // Raised even when saving failed, so subscribers cannot assume the acceptance was
            // persisted.
            Accepted?.Invoke();
        }

        [RelayCommand]
        private void Exit()
        {
            // Closing the main window doubles as "I do not accept".
            Application.Current.MainWindow?.Close();
        }

        /// <summary>
        /// The two hooks set each other; the second assignment writes the value already held, so
        /// the toolkit raises no further change and the loop ends.
        /// </summary>
        partial void OnAcceptsChanged(bool value) => Declines = !value;

        partial void OnDeclinesChanged(bool value) => Accepts = !value;
    }
}
