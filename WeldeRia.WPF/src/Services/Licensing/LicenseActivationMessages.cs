using WeldeRia.Domain.Licensing;

namespace WeldeRia.WPF.Services.Licensing;

/// <summary>
/// The wording WeldeRia shows for each outcome of a licence activation, for every place that shows one.
/// </summary>
/// <remarks>
/// One phrasing per outcome keeps the first screen of a new customer and the Settings screen from telling the same
/// event two different things, and the wording never names a technical cause.
/// </remarks>
public static class LicenseActivationMessages
{
    /// <summary>Said when the key or the licence cannot be read as a WeldeRia one.</summary>
    public const string InvalidKey = "La clave de licencia ingresada no es válida.";

    /// <summary>Said when the key is genuine but already spent on another computer.</summary>
    public const string UsedOnAnotherMachine = "La clave de licencia ingresada ya fue utilizada en otro equipo.";

    /// <summary>Said once WeldeRia is licensed on this machine.</summary>
    public const string Activated = "¡Listo! WeldeRia Pro quedó activo en este equipo.";

    /// <summary>The message for a licence verification outcome.</summary>
    public static string For(LicenseVerificationOutcome outcome) => outcome switch
    {
        LicenseVerificationOutcome.Valid => Activated,
        LicenseVerificationOutcome.BadSignature => InvalidKey,
        LicenseVerificationOutcome.BadFormat => InvalidKey,
        LicenseVerificationOutcome.WrongMachine => UsedOnAnotherMachine,
        LicenseVerificationOutcome.WrongProduct => "La clave de licencia ingresada no corresponde a WeldeRia.",
        LicenseVerificationOutcome.UnknownKeyId => "Esta versión de WeldeRia no reconoce la clave de licencia ingresada. Actualiza la aplicación e inténtalo nuevamente.",
        LicenseVerificationOutcome.Expired => "La clave de licencia ingresada está vencida. Contáctanos para revisarla.",
        _ => "No se pudo completar la activación. Contáctanos para solucionarlo.",
    };

    /// <summary>The message for an activation response.</summary>
    /// <param name="outcome">How the request ended.</param>
    /// <param name="detail">
    /// The small code the service answered an undecided exchange with, when the client parsed one. The message does
    /// not depend on it; the customer is always shown a calm Spanish message.
    /// </param>
    public static string For(ActivationOutcome outcome, string? detail = null) => outcome switch
    {
        ActivationOutcome.Activated => Activated,
        ActivationOutcome.InvalidRequest => "No se pudo completar la activación por un problema en la aplicación. Contáctanos para solucionarlo.",
        ActivationOutcome.KeyNotFound => InvalidKey,
        ActivationOutcome.KeyRevoked => "La clave de licencia ingresada está anulada. Contáctanos para revisar tu compra.",
        ActivationOutcome.KeyAlreadyActive => UsedOnAnotherMachine,
        ActivationOutcome.RateLimited => "Demasiados intentos seguidos. Espera un minuto y vuelve a intentarlo.",
        ActivationOutcome.ServerError => "No se pudo completar la activación por un problema temporal en nuestros servidores. Inténtalo nuevamente en unos minutos.",
        ActivationOutcome.NoConnection => "No fue posible establecer la conexión. Verifica tu acceso a internet e inténtalo nuevamente.",
        ActivationOutcome.UnexpectedResponse => "Esta versión de WeldeRia necesita actualizarse para completar la activación. Actualiza la aplicación e inténtalo nuevamente.",
        _ => "No se pudo completar la activación. Contáctanos para solucionarlo.",
    };
}
