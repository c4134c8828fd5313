using WeldeRia.Domain.Licensing;

namespace WeldeRia.WPF.Services;

/// <summary>
/// How a <see cref="ProOffer"/> reads on screen: the amounts, the labels and the WhatsApp
/// wording.
/// </summary>
public sealed class ProOfferView
{
    /// <summary>The question that closes every purchase message, whatever the price is.</summary>
    public const string MoreInformation = "¿Me podría dar más información?";

    /// <summary>
    /// Every string this view produces is derived from this one offer; nothing is cached, so a view
    /// always reflects the offer it was built with.
    /// </summary>
    private readonly ProOffer _offer;

    public ProOfferView(ProOffer offer) => _offer = offer;

    /// <summary>
    /// The offer is resolved from the local clock at the moment of the call, so a view built before
    /// midnight keeps the previous day's offer.
    /// </summary>
    public static ProOfferView Now() => new(ProOffer.At(DateTime.Now));

    public bool IsLaunch => _offer.IsLaunch;

    public bool IsBlackFriday => _offer.IsBlackFriday;

    /// <summary>An offer worth putting a reason next to the price ("Mes de locura", "Black Friday").</summary>
    public bool IsPromotion => _offer.Promotion != ProPromotion.None;

    /// <summary>The bare amount, in dollars — what the WhatsApp message carries.</summary>
    public string Amount => Money(_offer.Price);

    /// <summary>What the card headline shows: "US$ 284.99".</summary>
    public string Price => Display(_offer.Price);

    /// <summary>The non-promotional price, in the same form as <see cref="Price"/>.</summary>
    public string RegularPrice => Display(_offer.RegularPrice);

    /// <summary>"1 año de actualizaciones" or "actualizaciones de por vida".</summary>
    public string Updates => _offer.LifetimeUpdates
        ? "actualizaciones de por vida" : "1 año de actualizaciones";

    /// <summary>The one-line version of the offer's terms.</summary>
    public string Terms => "pago único · " + Updates;

    /// <summary>The last day the offer holds ("12 de noviembre"); empty when it has none.</summary>
    public string LastDay => _offer.LastDay?.ToString("d 'de' MMMM", Spanish) ?? "";

    /// <summary>The discount badge ("Black Friday −20 %").</summary>
    public string PromotionTag => $"Black Friday −{_offer.DiscountPercent} %";

    /// <summary>True when the terms belong beside the price; false during Black Friday.</summary>
    public bool TermsBesidePrice => !IsBlackFriday;

    /// <summary>The last day of the promotion, framed for its label
    /// ("hasta el 12 de noviembre").</summary>
    public string PromotionUntil => "hasta el " + LastDay;
    /// <summary>The launch (Mes de locura) counterpart of <see cref="PromotionUntil"/>
    /// ("Mes de locura hasta el 12 de noviembre").</summary>
    public string LaunchUntil => "Mes de locura hasta el " + LastDay;
    /// <summary>
    /// Worded for the launch only: it promises "solo 1 año" after the offer, which matches the
    /// launch's lifetime updates giving way to the regular terms.
    /// </summary>
    public string AfterLaunch =>
        $"Después: {RegularPrice} y solo 1 año de actualizaciones.";

    /// <summary>The card's headline.</summary>
    public string Headline => IsLaunch ? "Mes de locura"
        : IsBlackFriday ? "Black Friday" : "WeldeRia Pro";

    /// <summary>The smaller label above the headline ("Mes de locura · hasta el …"), or the
    /// product name outside the launch.</summary>
    public string CardLabel => IsLaunch ? $"Mes de locura · hasta el {LastDay}"
        : "WeldeRia Pro";

    /// <summary>The updates line everywhere except the regular terms line
    /// ("Actualizaciones de por vida" / "1 año de actualizaciones").</summary>
    public string UpdatesTitle =>
        _offer.LifetimeUpdates ? "Actualizaciones de por vida" : "1 año de actualizaciones";

    /// <summary>What follows the offer ("Después del 12 de noviembre").</summary>
    public string AfterLastDay => $"Después del {LastDay}";

    /// <summary>The regular Pro price's terms line ("US$ 499 · pago único · 1 año de actualizaciones").</summary>
    public string RegularTerms => $"{RegularPrice} · pago único · " +
        (_offer.LifetimeUpdates ? "solo 1 año de actualizaciones" : "1 año de actualizaciones");

    /// <summary>One line describing the offer — the card's subtitle.</summary>
    public string Pitch => IsLaunch
        ? $"Todo lo Pro con un solo pago de {Price}, y actualizaciones de por vida. " +
          $"Solo hasta el {LastDay}: después costará {RegularPrice} e incluirá solo 1 año de " +
          $"actualizaciones."
        : IsBlackFriday
            ? $"Si pensabas obtener WeldeRia Pro, este es el momento. Todo lo Pro con un solo " +
              $"pago de {Price}, con 1 año de actualizaciones. Solo hasta el {LastDay}: " +
              $"después costará {RegularPrice}."
            : $"Todo lo Pro con un solo pago de {Price}, con 1 año de actualizaciones.";

    /// <summary>The card's subtitle.</summary>
    public string Subtitle => IsBlackFriday
        ? "Si pensabas obtener Pro, este es el momento."
        : "Potencia la gestión de tu negocio";

    /// <summary>The "Incluye" line on the promotional price.</summary>
    public string UpdatesIncluded => _offer.LifetimeUpdates
        ? "Uso de por vida y actualizaciones de por vida"
        : "Uso de por vida y 1 año de actualizaciones con nuevas funciones Pro";

    /// <summary>
    /// What the buyer's first message carries. Changing it must keep
    /// "¿Me podría dar más información?" intact.
    /// </summary>
    public string WhatsAppMessage => (IsLaunch
        ? $"Hola, quiero WeldeRia Pro con el precio del Mes de locura (US$ {Amount}, " +
          $"actualizaciones de por vida)."
        : IsBlackFriday
            ? $"Hola, quiero comprar WeldeRia Pro con el precio de Black Friday (US$ {Amount})."
            : $"Hola, quiero comprar WeldeRia Pro (US$ {Amount}).")
        + " " + MoreInformation;

    /// <summary>
    /// A price as the card shows it: "US$ 284.99".
    /// </summary>
    /// <remarks>
    /// A word joiner keeps "US" and "$" together and a no-break space keeps the sign on the
    /// figure.
    /// </remarks>
    private static string Display(decimal amount) => "US\u2060$\u00A0" + Money(amount);

    /// <summary>
    /// Whole amounts drop the decimals and others keep two, both in invariant culture so the
    /// separator is always a dot: 285 gives "285" and 284.99 gives "284.99".
    /// </summary>
    private static string Money(decimal amount) => amount == decimal.Truncate(amount)
        ? amount.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
        : amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// es-PE for the date: the headline is Spanish, and the host may run anything.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Spanish =
        System.Globalization.CultureInfo.GetCultureInfo("es-PE");
}
