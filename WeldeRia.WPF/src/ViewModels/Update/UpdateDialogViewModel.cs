/*
 * Drives the update dialog by choosing which child view model CurrentViewModel shows and when the
 * close control appears. If Initialize supplied a release, InitCheckInternet presents it at once.
 * Otherwise it shows a connectivity screen and runs the check off the UI thread. It then either
 * reports that there is no connection or hands over to an UpdateHomeViewModel that queries the
 * feed. Initialize must run before the command for the known-release path to be taken.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Velopack;
using WeldeRia.Domain;

namespace WeldeRia.WPF.ViewModels.Update
{
    public partial class UpdateDialogViewModel : ObservableObject
    {
        [ObservableProperty]
        private object currentViewModel;

        [ObservableProperty]
        private bool closeDialogVisibility = false;

        private readonly UpdateManager _updateManager;
        // When set, we skip the first-screen internet check
        // and go straight to presenting this release.
        private UpdateInfo? _knownUpdate;

        public UpdateDialogViewModel(UpdateManager updateManager)
        {
            _updateManager = updateManager;
        }

        public void Initialize(UpdateInfo known)
        {
            _knownUpdate = known;
        }

        [RelayCommand]
        private async Task InitCheckInternet()
        {
            if (_knownUpdate != null)
            {
                // The child gets this dialog so it can hide and reshow the close control during
                // its download.
                var knownViewModel = new UpdateHomeViewModel(_updateManager, this);
                knownViewModel.PresentKnownUpdate(_knownUpdate);
                CurrentViewModel = knownViewModel;
                CloseDialogVisibility = true;
                return;
            }

            var checkInternetViewModel = App.AppHost.Services.GetRequiredService<CheckInternetViewModel>();
            CurrentViewModel = checkInternetViewModel;

            // Runs on the thread pool so the blocking check does not freeze the UI; 10000 and the
            // feed URL are passed as given.
            var internetCheck = await Task.Run(() =>
                CheckInternetViewModel.CheckForInternetConnection(10000, AppIdentity.UpdateFeedUrl));

            if (!internetCheck)
            {
                checkInternetViewModel.CheckingInternetConnection = false;
                checkInternetViewModel.NoInternetWasFoundMessage = true;
                CloseDialogVisibility = true;
                return;
            }

            var updateHomeViewModel = new UpdateHomeViewModel(_updateManager, this);
            CurrentViewModel = updateHomeViewModel;

            // Awaited so the close control only appears after the search has set its result
            // message.
            await updateHomeViewModel.SearchUpdate();

            CloseDialogVisibility = true;
        }
    }
}
