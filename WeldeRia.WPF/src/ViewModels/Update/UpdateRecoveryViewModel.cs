/*
 * Turns a StartupProblem into the recovery screen's text and, where it applies, rolls back to the
 * previous release. Load calls Describe to set Message and CanGoBack. GoBackAsync finds the
 * previous release through IPreviousVersionInstaller and downloads it with progress. It then
 * clears pooled SQLite connections and installs that release with a restart. IsWorking gates both
 * commands so neither closing nor a second attempt can start mid-run; Fail clears it and sets
 * StatusMessage.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Data.Sqlite;
using Velopack;
using WeldeRia.WPF.Services.UpdateProtection;

namespace WeldeRia.WPF.ViewModels.Update
{
    // The screen shown when the app cannot open its database or finish preparing it.
    //
    // It offers one way out: go back to the version the user had before this update.
    //
    // What the screen says depends on where the app stopped: see Describe.
    public partial class UpdateRecoveryViewModel : ObservableObject
    {
        /// <summary>
        /// Shown when the lookup or download throws and the error is not recognised as a full disk.
        /// </summary>
        private const string NoConnectionMessage =
            "No se pudo descargar la versión anterior. Revisa tu conexión a internet e inténtalo de nuevo.";

        /// <summary>
        /// Chosen over NoConnectionMessage when DiskSpace.IsDiskFull recognises the exception.
        /// </summary>
        private const string NoRoomToDownloadMessage =
            "No hay suficiente espacio libre en tu disco para descargar la versión anterior. Libera espacio e inténtalo de nuevo.";

        /// <summary>
        /// Used when the app is reported as not installed or the feed has no older release.
        /// </summary>
        private const string CannotGoBackMessage =
            "No se pudo volver a la versión anterior. Si vuelve a pasar, contacta al soporte.";

        private readonly IPreviousVersionInstaller _installer;
        private readonly ILogger<UpdateRecoveryViewModel> _logger;

        [ObservableProperty]
        private string message = string.Empty;

        /// <summary>
        /// Set only by Load, from Describe's result.
        /// </summary>
        [ObservableProperty]
        private bool canGoBack;

        /// <summary>
        /// Both attributes re-query CanAct for the two commands whenever this changes, disabling
        /// them while a rollback runs.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(GoBackCommand))]
        [NotifyCanExecuteChangedFor(nameof(CloseCommand))]
        private bool isWorking;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasStatusMessage))]
        private string? statusMessage;

        /// <summary>
        /// Last percent reported by the download; reset to 0 at each attempt.
        /// </summary>
        [ObservableProperty]
        private int downloadProgress;

        public UpdateRecoveryViewModel(IPreviousVersionInstaller installer, ILogger<UpdateRecoveryViewModel> logger)
        {
            _installer = installer;
            _logger = logger;
        }

        // Raised when the window may close.
        public event Action? CloseRequested;

        /// <summary>
        /// Null and empty both count as no status, so clearing it at the start of an attempt hides
        /// the previous failure text.
        /// </summary>
        public bool HasStatusMessage => !string.IsNullOrEmpty(StatusMessage);

        /// <summary>
        /// Must be called before the screen is used; until then Message is empty and CanGoBack
        /// false.
        /// </summary>
        public void Load(StartupProblem problem)
        {
            var description = Describe(problem);

            Message = description.Message;
            CanGoBack = description.CanGoBack;
        }

        // The message that belongs to each situation, and whether going back is offered.
        internal static (string Message, bool CanGoBack) Describe(StartupProblem problem)
        {
            // Each message is chosen by Kind plus two flags: whether this start followed an update
            // and whether the disk was full.
            var afterUpdate = problem.Context == StartContext.Update;
            // A MegabytesToFree of 250 gives "250 MB", which only the two disk-full messages
            // insert.
            var needed = $"{problem.MegabytesToFree} MB";

            // Arms are tried in order, so the NotApplied update-and-disk-full case must precede
            // the plain update case, which would otherwise catch it. Outside an update the same
            // kinds get restore-from-backup wording. A Kind with no arm throws
            // ArgumentOutOfRangeException.
            var message = problem.Kind switch
            {
                StartupProblemKind.NotApplied when afterUpdate && problem.DiskFull =>
                    $"No hay suficiente espacio libre en tu disco para actualizar WeldeRia. Libera al menos {needed} y vuelve a abrir WeldeRia. " +
                    "Mientras tanto, puedes seguir usando la versión anterior.",

                StartupProblemKind.NotApplied when afterUpdate =>
                    "No se pudo completar la actualización de WeldeRia. Tus datos no se modificaron y puedes seguir usando la versión anterior. " +
                    "Si vuelve a pasar, contacta al soporte.",

                StartupProblemKind.NotApplied when problem.DiskFull =>
                    $"No hay suficiente espacio libre en tu disco para terminar de restaurar tu copia de seguridad. Libera al menos {needed} y vuelve a abrir WeldeRia.",

                StartupProblemKind.NotApplied =>
                    "No se pudo terminar de restaurar tu copia de seguridad. Tus datos no se modificaron. " +
                    "Vuelve a abrir WeldeRia; si vuelve a pasar, contacta al soporte.",

                StartupProblemKind.MigrationFailed when afterUpdate =>
                    "Algo salió mal al actualizar WeldeRia. Tus datos están a salvo, tal como estaban antes de actualizar. " +
                    "Para que puedas seguir trabajando, WeldeRia volverá a la versión anterior. " +
                    "Probablemente se trate de un fallo de esta nueva versión, que será resuelto a la brevedad posible.",

                StartupProblemKind.MigrationFailed =>
                    "No se pudo terminar de restaurar tu copia de seguridad. Tus datos no se modificaron. " +
                    "Vuelve a abrir WeldeRia; si vuelve a pasar, contacta al soporte.",

                StartupProblemKind.DataNotPutBack =>
                    "Algo salió mal al preparar tus datos y no se pudo dejar todo como estaba. " +
                    "Tu información anterior está guardada. Vuelve a abrir WeldeRia; si vuelve a pasar, contacta al soporte.",

                _ => throw new ArgumentOutOfRangeException(nameof(problem), problem, "No recovery message for this problem."),
            };

            // For example, MigrationFailed after an update gives true, while the same kind on any
            // other start, or DataNotPutBack at any time, gives false.
            var canGoBack = afterUpdate && problem.Kind != StartupProblemKind.DataNotPutBack;

            return (message, canGoBack);
        }

        [RelayCommand(CanExecute = nameof(CanAct))]
        private async Task GoBackAsync()
        {
            // Clearing status and progress first keeps a failed attempt's text and percentage from
            // showing during the retry.
            IsWorking = true;
            StatusMessage = null;
            DownloadProgress = 0;

            // Declared outside the try so the install step after the catch can use it.
            UpdateInfo? previous;

            try
            {
                // Checked before any network work; a not-installed app ends here with
                // CannotGoBackMessage.
                if (!_installer.IsInstalled)
                {
                    _logger.LogWarning("Cannot go back to the previous version: the app is not installed");
                    Fail(CannotGoBackMessage);
                    return;
                }

                previous = await _installer.FindPreviousVersionAsync();

                if (previous is null)
                {
                    _logger.LogError("Cannot go back: the feed has no release older than the installed one");
                    Fail(CannotGoBackMessage);
                    return;
                }

                _logger.LogInformation("Going back to {Previous}", previous.TargetFullRelease.Version);

                // ReportProgress is the progress callback; exceptions from the download fall into
                // the catch below.
                await _installer.DownloadAsync(previous, ReportProgress);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Going back to the previous version failed");
                // Any exception from the lookup or download lands here; a full disk picks
                // NoRoomToDownloadMessage, everything else NoConnectionMessage.
                Fail(DiskSpace.IsDiskFull(ex) ? NoRoomToDownloadMessage : NoConnectionMessage);
                return;
            }

            // Pooled connections keep the database's files open.
            SqliteConnection.ClearAllPools();

            // IsWorking is not reset here, so both commands stay disabled while the install and
            // restart proceed.
            _installer.InstallAndRestart(previous);
        }

        /// <summary>
        /// Disabled while IsWorking; raises CloseRequested for whoever owns the window.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanAct))]
        private void Close() => CloseRequested?.Invoke();

        private bool CanAct() => !IsWorking;

        /// <summary>
        /// The only place IsWorking is cleared, which re-enables both commands so the user can
        /// retry or close.
        /// </summary>
        private void Fail(string status)
        {
            StatusMessage = status;
            IsWorking = false;
        }

        // The download reports from a background thread.
        private void ReportProgress(int percent)
        {
            var application = System.Windows.Application.Current;

            // With no current Application, the value is set directly on the calling thread.
            if (application != null)
            {
                application.Dispatcher.InvokeAsync(() => DownloadProgress = percent);
                return;
            }

            DownloadProgress = percent;
        }
    }
}
