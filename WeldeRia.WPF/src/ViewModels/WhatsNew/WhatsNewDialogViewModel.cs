/*
 * Drives a fixed eight-slide release tour shown in the root dialog host. SelectedIndex is the only
 * position: its changes refresh the first and last flags, the button text and command
 * availability, and mark exactly one WhatsNewStep as current so step indicators follow. Initialize
 * sets the audience and currency after construction. The Pro and trial texts read license state
 * from the store each time they are evaluated.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using WeldeRia.Domain.Licensing;
using WeldeRia.Domain.Text;
using WeldeRia.Domain.Updates;
using WeldeRia.WPF.Services;
using WeldeRia.WPF.Stores;

namespace WeldeRia.WPF.ViewModels.WhatsNew;

public partial class WhatsNewStep : ObservableObject
{
    /// <summary>
    /// Zero-based slide this step stands for; GoTo jumps straight to it.
    /// </summary>
    public int Index { get; init; }

    [ObservableProperty]
    private bool isCurrent;
}

public partial class WhatsNewDialogViewModel : ObservableObject
{
    /// <summary>
    /// Steps and IsLast both derive from this count, so it must match the number of slides.
    /// </summary>
    public const int SlideCount = 8;

    private const string CurrentRelease = "3.5.0";

    private readonly LicenseStore _licenseStore;
    private bool _closing;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFirst), nameof(IsLast), nameof(NextText))]
    [NotifyCanExecuteChangedFor(nameof(PreviousCommand), nameof(ForwardCommand))]
    private int selectedIndex;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CoverSubtitle))]
    private bool isNewInstall;

    public WhatsNewDialogViewModel(LicenseStore licenseStore)
    {
        _licenseStore = licenseStore;
        Steps = new(Enumerable.Range(0, SlideCount).Select(i => new WhatsNewStep { Index = i }));
        // Set directly because OnSelectedIndexChanged does not run for the initial value of zero.
        Steps[0].IsCurrent = true;
    }

    public ObservableCollection<WhatsNewStep> Steps { get; }

    public bool IsFirst => SelectedIndex == 0;

    public bool IsLast => SelectedIndex == SlideCount - 1;

    public string NextText => IsLast ? "Empezar" : "Siguiente";

    /// <summary>
    /// Shows only major and minor, so a parsed "3.5.0" gives "Novedades de WeldeRia 3.5"; if
    /// parsing fails, the version is left out.
    /// </summary>
    public string CoverTitle =>
        WhatsNewTour.TryParseRelease(CurrentRelease, out var release)
            ? $"Novedades de WeldeRia {release.Major}.{release.Minor}"
            : "Novedades de WeldeRia";

    public string CoverSubtitle => IsNewInstall
        ? "Te damos la bienvenida. Esto es lo que trae la última actualización."
        : "Esto es lo que trae esta actualización.";

    public bool IsProCustomer => _licenseStore.State == LicenseState.Pro;

    /// <summary>
    /// The verb agrees with the remaining days: 1 gives "te queda", 5 gives "te quedan". Any other
    /// state shows nothing.
    /// </summary>
    public string TrialLine => _licenseStore.State switch
    {
        LicenseState.Trial =>
            $"Tu prueba Pro sigue: te {(_licenseStore.TrialDaysRemaining == 1 ? "queda" : "quedan")} {Plural.Count(_licenseStore.TrialDaysRemaining, "día", "días")}.",
        LicenseState.TrialExpired =>
            "Tu prueba Pro terminó: con Pro vuelves a tener todo esto.",
        _ => string.Empty
    };

    public ProOfferView Offer { get; } = ProOfferView.Now();

    [ObservableProperty]
    private string currencySymbol = string.Empty;

    public void Initialize(WhatsNewAudience audience, string currency)
    {
        IsNewInstall = audience == WhatsNewAudience.NewInstall;
        CurrencySymbol = currency;
    }

    [RelayCommand]
    private void Next()
    {
        // On the last slide Next closes the dialog instead of advancing.
        if (!IsLast)
        {
            SelectedIndex++;
            return;
        }

        // The flag makes the close run at most once, even if the button is pressed again while the
        // dialog is closing.
        if (_closing)
            return;

        _closing = true;
        DialogHost.Close("RootDialog");
    }

    /// <summary>
    /// Unlike Next, Forward and Previous are disabled at the ends rather than closing the dialog.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGoForward))]
    private void Forward() => SelectedIndex++;

    private bool CanGoForward() => !IsLast;

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void Previous() => SelectedIndex--;

    private bool CanGoBack() => !IsFirst;

    [RelayCommand]
    private void GoTo(WhatsNewStep step) => SelectedIndex = step.Index;

    [RelayCommand]
    private void OpenReleaseNotes() => ReleaseNotesLink.Open(CurrentRelease);

    [RelayCommand]
    private void GetPro() => ProPurchase.OpenWhatsApp();

    partial void OnSelectedIndexChanged(int value)
    {
        foreach (var step in Steps)
            step.IsCurrent = step.Index == value;
    }
}
