using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using WeldeRia.Domain.Legal;
using WeldeRia.WPF.Services;
using WeldeRia.WPF.Services.Licensing;
using WeldeRia.WPF.Stores;

namespace WeldeRia.WPF.ViewModels;

/// <summary>
/// View model for the information dialog hosted on the main window hamburger menu.
/// </summary>
public partial class InformationDialogViewModel : ObservableObject
{
    [ObservableProperty]
    private bool informationButtonsVisibility = true;

    [ObservableProperty]
    private bool reportBugMessageVisibility;

    [ObservableProperty]
    private bool aboutVisibility;

    [ObservableProperty]
    private bool machineCodeCopied;

    [ObservableProperty]
    private bool termsVisibility;

    private readonly SettingsStore _settingsStore;

    /// <summary>
    /// Initializes a new instance of the <see cref="InformationDialogViewModel"/>.
    /// </summary>
    public InformationDialogViewModel(SettingsStore settingsStore)
    {
        // The store supplies the terms acceptance time shown in the dialog.
        _settingsStore = settingsStore;
    }

    /// <summary>The legal document, parsed from the terms of use.</summary>
    public IReadOnlyList<LegalBlock> TermsDocument => LegalText.Parse(TermsOfUse.Text);

    /// <summary>
    /// When the store first accepted the document, empty until then.
    /// </summary>
    public string TermsAcceptedText => _settingsStore.TermsAcceptedAtUtc is { } accepted
        ? "Aceptados el " + DateTimeDisplayService.Current.Date(accepted.ToLocalTime())
        : string.Empty;

    /// <summary>Gets installed application version, e.g. "2.0.0".</summary>
    public string InstalledVersion => CurrentAppVersion.Version;

    /// <summary>The publisher.</summary>
    public string Developer => "Daldania Software";

    /// <summary>
    /// Gets this terminal's machine code.
    /// </summary>
    public string MachineCode => MachineFingerprint.CurrentDisplay;

    [RelayCommand]
    private void OpenUserManual()
    {
        // UseShellExecute is needed on .NET 8 to open a URL in the default browser; without it
        // Process.Start fails.
        var info = new System.Diagnostics.ProcessStartInfo
        {
            FileName = "https://youtu.be/acyG80gzwVQ",
            UseShellExecute = true
        };
        System.Diagnostics.Process.Start(info);
    }

    [RelayCommand]
    private void OpenReleaseNotes()
    {
        // Opens on the notes of the running build so the user sees what they already have, not the newest release.
        ReleaseNotesLink.Open(CurrentAppVersion.Version);
    }

    [RelayCommand]
    private void ShowReportBugInstructions()
    {
        // Each Show command switches the single visible panel by clearing the others.
        InformationButtonsVisibility = false;
        ReportBugMessageVisibility = true;
        AboutVisibility = false;
    }

    [RelayCommand]
    private void ShowAbout()
    {
        InformationButtonsVisibility = false;
        ReportBugMessageVisibility = false;
        AboutVisibility = true;
    }

    [RelayCommand]
    private void ShowTerms()
    {
        // Terms is the only panel that sets TermsVisibility, and no other command resets it.
        InformationButtonsVisibility = false;
        ReportBugMessageVisibility = false;
        AboutVisibility = false;
        TermsVisibility = true;
    }

    [RelayCommand]
    private async Task CopyMachineCode()
    {
        try
        {
            // Copies the full fingerprint, not the display form shown in the dialog. The clipboard
            // can be locked by another process, so failure is expected and reported.
            Clipboard.SetText(MachineFingerprint.Current);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not copy the machine code to the clipboard");
            MessageBox.Show("No se pudo copiar el código.", "Acerca de WeldeRia", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        MachineCodeCopied = true;
        // Resuming on the UI thread keeps the property change on the dispatcher; the copied
        // indicator clears after two seconds.
        await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(true);
        MachineCodeCopied = false;
    }

    [RelayCommand]
    private void UpdateApp()
    {
        // Closes the root dialog with "Update" as its result for the caller of the dialog to act
        // on.
        MaterialDesignThemes.Wpf.DialogHost.Close("RootDialog", "Update");
    }
}
