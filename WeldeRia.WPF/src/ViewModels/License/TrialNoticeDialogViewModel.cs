/*
 * Fills a notice dialog's texts from the trial state given to Initialize. Initialize must be
 * called before the dialog is shown, because every text starts empty. The kind picks the title,
 * lead line, closing line and urgency, while the feature list and offer are exposed the same way
 * for every kind. Only Reminder reads daysRemaining, and only Expired reads the auto-print and
 * cashier flags.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WeldeRia.WPF.Services;

namespace WeldeRia.WPF.ViewModels.License;

// One dialog, three tones: a welcome when the trial begins, an urgent countdown, and a
// notice when it has run out.
public partial class TrialNoticeDialogViewModel : ObservableObject
{
    [ObservableProperty]
    private string title = string.Empty;

    [ObservableProperty]
    private string lead = string.Empty;

    [ObservableProperty]
    private string closing = string.Empty;

    [ObservableProperty]
    private string footnote = string.Empty;

    [ObservableProperty]
    private bool hasFootnote;

    [ObservableProperty]
    private bool hasCashiersNote;

    [ObservableProperty]
    private bool isUrgent;

    public ProOfferView Offer { get; } = ProOfferView.Now();

    public IReadOnlyList<ProFeature> Features => ProFeatures.All;

    /// <summary>
    /// Fixed text for the expired notice. HasCashiersNote decides whether it applies; it is never
    /// copied into a property here.
    /// </summary>
    public const string CashiersNote =
        "Los cajeros, con sus PIN y permisos, son una función Pro. Ahora la aplicación no pide PIN. Todo queda guardado y vuelve automáticamente si alguna vez activas WeldeRia Pro.";

    /// <summary>
    /// Copied into Footnote when an expired trial had auto-print enabled.
    /// </summary>
    public const string AutoPrintNote =
        "Ya no se imprime solo al cobrar. El ticket en PDF sigue en el \"Registro de ventas\".";

    /// <summary>
    /// A kind outside the three handled cases leaves every property as it was.
    /// </summary>
    public void Initialize(TrialNoticeKind kind, int daysRemaining, bool autoPrintWasEnabled, bool hadCashiers)
    {
        switch (kind)
        {
            case TrialNoticeKind.Welcome:
                Title = $"Tienes {90} días de WeldeRia Pro";
                Lead = "Mientras dure la prueba puedes usar:";
                Closing = "Al terminar la prueba ya no tendrás estas funciones, pero puedes seguir vendiendo sin ningún problema.";
                IsUrgent = false;
                return;

            case TrialNoticeKind.Reminder:
                // Plural.Count receives daysRemaining together with both the singular and the
                // plural word.
                Title = $"Tu prueba Pro termina en {Domain.Text.Plural.Count(daysRemaining, "día", "días")}";
                Lead = "Después ya no tendrás estas funciones:";
                Closing = "Puedes seguir vendiendo sin ningún problema.";
                IsUrgent = true;
                return;

            case TrialNoticeKind.Expired:
                Title = "Tu prueba Pro terminó";
                Lead = "Ya no tienes estas funciones:";
                Closing = "Puedes seguir vendiendo sin ningún problema.";
                IsUrgent = true;
                // Without auto-print, Footnote and HasFootnote keep their current values, so a
                // fresh instance shows no footnote.
                if (autoPrintWasEnabled)
                {
                    Footnote = AutoPrintNote;
                    HasFootnote = true;
                }

                // Copied as is, so the cashier note only appears when cashiers existed before
                // expiry.
                HasCashiersNote = hadCashiers;
                return;
        }
    }

    [RelayCommand]
    private void OpenWaMe() => ProPurchase.OpenWhatsApp();
}
