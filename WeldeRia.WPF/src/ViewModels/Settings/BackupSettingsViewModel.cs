using WeldeRia.WPF.ViewModels.Settings.Users;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using WeldeRia.Domain;
using WeldeRia.Domain.Backups;
using WeldeRia.WPF.Services;
using WeldeRia.WPF.Services.Storage;
using WeldeRia.WPF.Stores;

namespace WeldeRia.WPF.ViewModels.Settings;

public partial class BackupSettingsViewModel : ObservableValidator, ISettingsSection
{
    private readonly BackupService _backupService;
    private readonly RestoreService _restoreService;
    private readonly UserSessionStore _session;
    private readonly ILogger<BackupSettingsViewModel> _logger;

    /// <summary>The page the restore asks its question on while it waits for an answer; null
    /// otherwise.</summary>
    [ObservableProperty] private UsersPage? page;

    /// <summary>The choices of the interval dropdown, taken from
    /// <see cref="AutoBackupRules.IntervalChoices"/>.</summary>
    public List<AutoBackupIntervalOption> IntervalOptions { get; } = AutoBackupRules.IntervalChoices
        .Select(hours => new AutoBackupIntervalOption(hours, AutoBackupRules.DescribeInterval(hours)))
        .ToList();

    [ObservableProperty] private bool autoBackupEnabled;

    /// <summary>One of <see cref="IntervalOptions"/>: a stored interval that is not among them falls
    /// back to the two-hour option, so the dropdown never stays empty.</summary>
    [ObservableProperty] private AutoBackupIntervalOption selectedInterval;

    /// <summary>The folder the automatic copies go to. Null means the default folder, which
    /// <see cref="FolderText"/> names.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FolderText)), NotifyPropertyChangedFor(nameof(UsesCustomFolder))]
    private string? autoBackupFolder;

    /// <summary>The folder as it is shown: the chosen one, or where the copies go by default.</summary>
    public string FolderText => AutoBackupFolder ?? AutoBackupService.DefaultFolder;

    /// <summary>Whether a folder other than the default one was chosen.</summary>
    public bool UsesCustomFolder => AutoBackupFolder != null;

    /// <summary>When the last copy was made, worded for the owner, computed when the settings are
    /// opened.</summary>
    public string LastCopyText { get; }

    /// <summary>Why the last try failed, worded for the owner — empty when the last try worked.</summary>
    public string LastFailureText { get; }

    /// <summary>Whether there is a failure to show under <see cref="LastCopyText"/>.</summary>
    public bool HasLastFailure => LastFailureText.Length > 0;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CreateBackupCommand))]
    [NotifyCanExecuteChangedFor(nameof(RestoreBackupCommand))]
    private bool isBusy;

    public BackupSettingsViewModel(BackupService backupService, RestoreService restoreService,
        SettingsStore settingsStore, AutoBackupService autoBackupService, UserSessionStore session,
        ILogger<BackupSettingsViewModel> logger)
    {
        _backupService = backupService;
        _restoreService = restoreService;
        _session = session;
        _logger = logger;
        AutoBackupEnabled = settingsStore.AutoBackupEnabled;
        // The field is assigned rather than the property, so no change notice is raised while the
        // page is still being built.
        selectedInterval = IntervalOptions.Find(option => option.Hours == settingsStore.AutoBackupIntervalHours)
            ?? IntervalOptions.Find(option => option.Hours == 2)!;
        AutoBackupFolder = settingsStore.AutoBackupFolder;
        var state = autoBackupService.State;
        // The time is stored in UTC and converted to local time here, so that it matches
        // DateTime.Now in the wording; a null value means no copy has been made yet.
        LastCopyText = AutoBackupRules.DescribeLast(state.LastSuccessUtc?.ToLocalTime(), DateTime.Now, DateTimeDisplayService.Current);
        LastFailureText = state.LastAttemptFailed ? "La última no se pudo hacer: " + autoBackupService.DescribeLastFailure() : string.Empty;
    }

    public void ApplyTo(Stores.Settings settings)
    {
        settings.AutoBackupEnabled = AutoBackupEnabled;
        settings.AutoBackupIntervalHours = SelectedInterval.Hours;
        settings.AutoBackupFolder = AutoBackupFolder;
    }

    /// <summary>Lets the owner pick the folder for the automatic copies, once a file can be written
    /// there. Cancelling changes nothing.</summary>
    [RelayCommand]
    private void ChooseFolder()
    {
        var dialog = new OpenFolderDialog { Title = "Carpeta para las copias automáticas", Multiselect = false };
        if (Directory.Exists(FolderText)) dialog.InitialDirectory = FolderText;
        if (dialog.ShowDialog() != true) return;

        try
        {
            // A test file is written and then deleted, so the folder is rejected now instead of
            // when the first automatic copy fails. The random name keeps it from clashing with an
            // existing file.
            var probe = Path.Combine(dialog.FolderName, $".welderia-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The folder chosen for the automatic backups cannot be written: {Folder}", dialog.FolderName);
            MessageBox.Show($"WeldeRia no puede guardar archivos en esa carpeta. Elige otra.\n\nDetalle: {ex.Message}",
                "Copias automáticas", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The folder is kept only after the test write worked; any failure above returns and
        // leaves the previous folder in place.
        AutoBackupFolder = dialog.FolderName;
    }

    /// <summary>Back to the default folder.</summary>
    [RelayCommand]
    private void UseDefaultFolder() => AutoBackupFolder = null;

    [RelayCommand(CanExecute = nameof(CanCreateBackup))]
    private async Task CreateBackupAsync()
        => await ManualBackup.SaveAsync(_backupService, busy => IsBusy = busy);

    private bool CanCreateBackup() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanRestoreBackup))]
    private async Task RestoreBackupAsync()
    {
        // This is read once, so the PIN question and the kind of confirmation both follow the same
        // answer even if the session changes while a dialog is open.
        var ownerOnly = _session.AreUsersOn;
        // With users on, only the owner's PIN lets the restore go ahead; a wrong or cancelled PIN
        // ends it before any file is chosen.
        if (ownerOnly && !await AskAsync(answer => new OwnerPinPage(_session, "Restaurar copia de seguridad", () => answer(true), () => answer(false)))) return;

        var dialog = new OpenFileDialog
        {
            Title = "Seleccionar copia de seguridad para restaurar",
            Filter = "Copia de seguridad WeldeRia (*.zip)|*.zip",
            CheckFileExists = true,
            Multiselect = false
        };

        if (dialog.ShowDialog() != true) return;

        // With users on, the confirmation is a page in the dialog; with users off, a message box.
        if (ownerOnly)
        {
            // The date the copy marks inside itself; a copy without that mark falls back to the
            // file's date.
            var copyDate = BackupArchive.ReadCreatedAtUtc(dialog.FileName)?.ToLocalTime()
                ?? File.GetLastWriteTime(dialog.FileName);
            if (!await AskAsync(answer => new ConfirmPage(
                    RestoreConfirmation.Title(copyDate, DateTimeDisplayService.Current),
                    RestoreConfirmation.Message(copyDate, DateTimeDisplayService.Current),
                    string.Empty,
                    "Restaurar",
                    false,
                    () => answer(false),
                    () =>
                    {
                        answer(true);
                        return Task.CompletedTask;
                    })))
            {
                return;
            }
        }
        else if (MessageBox.Show("Vas a reemplazar TODOS tus datos, imágenes y configuraciones actuales por los de la copia de seguridad.\n\nAntes se guardará una copia de tus datos actuales en la misma carpeta donde está la copia que elegiste, para que puedas volver atrás.\n\n¿Deseas continuar?", "Restaurar copia de seguridad", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        // Set before the work starts so both commands are disabled and a second restore or backup
        // cannot begin meanwhile; the finally block clears it on every path.
        IsBusy = true;
        string copyOfCurrentData;
        try
        {
            // Never without this: restoring puts the copy in their place, so what was here gets its
            // own copy first. If that copy cannot be made the restore stops.
            try
            {
                // If the current data cannot be saved, the method returns here, before
                // StageRestoreAsync, so nothing is replaced without a way back.
                copyOfCurrentData = await SaveCurrentDataAsync(dialog.FileName);
            }
            catch (Exception ex)
            {
                // A SettingsUnreadableException's message already explains itself.
                _logger.LogError(ex, "Saving the data before a restore failed");
                // Other exceptions get a "Detalle:" prefix; this type's message is shown as it
                // stands.
                var details = ex is SettingsUnreadableException ? ex.Message : $"Detalle: {ex.Message}";
                MessageBox.Show($"No se pudo guardar una copia de tus datos actuales, así que no se restauró nada.\n\n{details}",
                    "Restaurar copia de seguridad", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // This only stages the restore; the copy takes effect when the app restarts below.
            await _restoreService.StageRestoreAsync(dialog.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"No se pudo preparar la restauración.\nDetalle: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        finally
        {
            IsBusy = false;
        }

        // Reached only when both the save and the staging worked; each failure returns from inside
        // the try.
        MessageBox.Show("La copia de seguridad se preparó correctamente. La aplicación se reiniciará para completar la restauración.\n\nTus datos de antes quedaron guardados en:\n" + copyOfCurrentData + "\n\nSi quieres volver atrás, restaura ese archivo.",
            "Restaurar copia de seguridad", MessageBoxButton.OK, MessageBoxImage.Information);
        // The restart comes last, after the owner has been shown where the previous data was
        // saved.
        ApplicationRestart.Restart(_logger, "staging a restore");
    }

    private bool CanRestoreBackup() => !IsBusy;

    /// <summary>Shows the page <paramref name="build"/> makes and waits for its answer; the page
    /// closes once it is answered.</summary>
    private Task<bool> AskAsync(Func<Action<bool>, UsersPage> build)
    {
        var answered = new TaskCompletionSource<bool>();
        // The callback closes and clears the page before completing the task, so the dialog is
        // gone when the awaiting code resumes. TrySetResult makes a second answer harmless.
        Page = build(goOn =>
        {
            Page?.Close();
            Page = null;
            answered.TrySetResult(goOn);
        });
        return answered.Task;
    }

    /// <summary>Saves the current data next to the copy being restored, or failing that in
    /// <c>Documents\WeldeRia</c>, under a name that carries the time.</summary>
    private async Task<string> SaveCurrentDataAsync(string backupBeingRestored)
    {
        // Every folder tried uses the same name, taken from one moment in time.
        var fileName = BackupService.BeforeRestoreFileName(DateTime.Now);

        // The folder of the copy being restored first, as the warning promises; Documents only
        // when saving there fails.
        var folders = new List<string>();
        var folderBeingRestored = Path.GetDirectoryName(backupBeingRestored);
        // A path with no folder part is skipped, and only Documents is tried.
        if (!string.IsNullOrEmpty(folderBeingRestored)) folders.Add(folderBeingRestored);
        folders.Add(Path.Combine(AppIdentity.DocumentsRoot, "WeldeRia"));

        Exception? lastFailure = null;
        foreach (var folder in folders)
        {
            var path = Path.Combine(folder, fileName);
            try
            {
                Directory.CreateDirectory(folder);
                await _backupService.CreateBackupAsync(path);
                return path;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Could not save the data before a restore in {Folder}", folder);
                lastFailure = ex;
            }
        }

        // Reached only when every folder failed; the list always holds the Documents folder, so
        // lastFailure is set by then.
        throw lastFailure!;
    }
}
