/*
 * Presents one update from the library's UpdateManager and lets the user download and install it.
 * Either SearchUpdate queries the feed or PresentKnownUpdate is handed a release. Both end in
 * ShowAvailableUpdate, which stores the release in _update and switches the view from searching to
 * a message plus download button. Update hides that UI, downloads with progress pushed onto the UI
 * thread, and passes the release to ApplicationRestart.InstallUpdate; on failure it restores the
 * message and button. It borrows the owning dialog's CloseDialogVisibility so the dialog cannot be
 * closed mid-download.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using Velopack;
using WeldeRia.WPF.Services;

namespace WeldeRia.WPF.ViewModels.Update
{
    public partial class UpdateHomeViewModel : ObservableObject
    {
        [ObservableProperty]
        private bool downloadUpdateBtnVisiblity;

        [ObservableProperty]
        private bool updateMessageVisibility;

        [ObservableProperty]
        private bool isSearchingUpdates = true;

        [ObservableProperty]
        private string updateMessage = string.Empty;

        [ObservableProperty]
        public bool isDownloadingUpdate;

        [ObservableProperty]
        private string downloadProgress;

        private UpdateManager _um;
        private UpdateInfo? _update;
        private readonly UpdateDialogViewModel _updateDialogViewModel;

        public UpdateHomeViewModel(UpdateManager um, UpdateDialogViewModel updateDialogViewModel)
        {
            _um = um;
            _updateDialogViewModel = updateDialogViewModel;
        }

        public async Task SearchUpdate()
        {
            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the bound properties
                // set afterwards are changed on the thread that started the search.
                UpdateInfo up = await _um.CheckForUpdatesAsync().ConfigureAwait(true);
                _update = up;
            }
            catch (Exception ex)
            {
                // Any exception ends the search with a visible could-not-check message instead of
                // propagating to the dialog's command.
                Log.Error(ex, "Checking for updates failed");
                _update = null;
                IsSearchingUpdates = false;
                UpdateMessageVisibility = true;
                UpdateMessage = "No se pudo comprobar si hay actualizaciones. Revisa tu conexión e inténtalo más tarde.";
                return;
            }

            // A null result from CheckForUpdatesAsync means no newer release and produces the
            // no-updates message.
            if (_update != null)
            {
                ShowAvailableUpdate(_update);
            }
            else
            {
                IsSearchingUpdates = false;
                UpdateMessageVisibility = true;
                UpdateMessage = "No hay actualizaciones disponibles";
            }
        }

        // Used when an update was already known: skip the network query
        // and offer it directly.
        public void PresentKnownUpdate(UpdateInfo update)
        {
            ShowAvailableUpdate(update);
        }

        private void ShowAvailableUpdate(UpdateInfo update)
        {
            _update = update;
            IsSearchingUpdates = false;
            UpdateMessageVisibility = true;
            // Shows TargetFullRelease.Version, the same version OpenReleaseNotes passes on.
            UpdateMessage = $"Actualización disponible: Versión {update.TargetFullRelease.Version}";
            DownloadUpdateBtnVisiblity = true;
        }

        [RelayCommand]
        private void OpenReleaseNotes()
        {
            // With no release stored, the null-conditional passes null.
            ReleaseNotesLink.Open(_update?.TargetFullRelease.Version.ToString());
        }

        [RelayCommand]
        public async Task Update()
        {
            // Hides the dialog's close control so the window cannot be closed during the download;
            // the catch below shows it again.
            _updateDialogViewModel.CloseDialogVisibility = false;
            DownloadUpdateBtnVisiblity = false;
            UpdateMessageVisibility = false;
            IsDownloadingUpdate = true;

            try
            {
                await _um.DownloadUpdatesAsync(_update, Progress).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Downloading the update failed");
                IsDownloadingUpdate = false;
                UpdateMessageVisibility = true;
                UpdateMessage = "No se pudo descargar la actualización.";
                // Button and close control come back so the user can retry or leave.
                DownloadUpdateBtnVisiblity = true;
                _updateDialogViewModel.CloseDialogVisibility = true;
                System.Windows.MessageBox.Show("Ocurrió un error al descargar la actualización: " + ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            if (_update == null)
            {
                Log.Warning("Apply update was reached with no update in hand");
                return;
            }

            // Reached only after the download completed without throwing.
            ApplicationRestart.InstallUpdate(_um, _update);
        }
        private void Progress(int percent)
        {
            // Progress may arrive off the UI thread, so the bound text is set through the
            // dispatcher; a report of 42 shows as "42%".
            System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                DownloadProgress = $"{percent}%";
            });
        }
    }
}
