using WeldeRia.Domain.Currencies;

namespace WeldeRia.Domain.Sales;

/// <summary>
/// Una opción del picker de cambio del cobro, ya decidida para el contrato.
/// </summary>
/// <remarks>
/// Moneda principal = <c>Currency</c> nulo, sin partir. Partir en dos solo existe junto a
/// moneda extranjera.
/// </remarks>
public sealed record ChangeOption(
    string Label,
    ForeignCurrency? Currency,
    bool Split)
{
    /// Rótulo de la entrega en moneda principal.
    public const string MainLabel = "Moneda principal";

    public const string SplitLabel = "En dos monedas";

    /// <summary>El dictado de esta opción, o nulo si es la entrega nativa.</summary>
    public ChangeInOther? Request(decimal? typed) => Currency is not { } currency ? null
        : Split ? new ChangeInOther(currency, Amount: typed)
        : new ChangeInOther(currency, All: true);

    /// <summary>
    /// Pickers showing the record directly display its label.
    /// </summary>
    public override string ToString() => Label;
}
