using WeldeRia.Domain.Currencies;

namespace WeldeRia.Domain.Sales;

/// <summary>Entrada del cobro mixto, en códigos (no en handlers de UI).</summary>
public readonly record struct MixedPaymentInput(
    decimal Total,
    decimal CashReceived,
    decimal Card,
    decimal Transfer,
    decimal Credit,
    string? CardReference = null,
    string? TransferReference = null,
    IReadOnlyList<ForeignCashInput>? ForeignCash = null,
    ForeignCurrency? CardCurrency = null,
    ForeignCurrency? TransferCurrency = null,
    ChangeInOther? Change = null,
    CashRounding? Rounding = null);

/// <summary>
/// Resultado del cobro. Conserva las propiedades que ya consume la
/// <c>PaymentWindow</c> por nombre (<c>SaleMethod</c>, <c>CreditAmount</c>,
/// <c>CashReceived</c>, <c>ForeignCashReceived</c>) y añade la parte de divisa,
/// siempre opcional y en cero salvo que se pida el pago multidivisa.
/// </summary>
public sealed record CheckoutPaymentResult(
    IReadOnlyList<SalePaymentPart> Parts,
    decimal Change,
    decimal Missing,
    CheckoutPaymentProblem Problem,
    decimal ForeignChange = 0m,
    string? ForeignChangeCode = null,
    decimal ForeignMissing = 0m,
    decimal CashRounding = 0m,
    decimal SplittableChange = 0m,
    decimal ChangeMax = 0m,
    string? ChangeMaxCode = null,
    decimal? MainCashHanded = null)
{
    /// <summary>
    /// Validity depends only on Problem. Missing and Change are not checked here, so whatever sets
    /// Problem must already reflect any shortfall.
    /// </summary>
    public bool IsValid => Problem == CheckoutPaymentProblem.None;

    /// <summary>
    /// One part reports its own method, and anything else reports "Mixto". That includes an empty
    /// Parts list, so a result with no parts still reads as a mixed sale. For example, cash 50 plus
    /// card 30 gives two parts and "Mixto".
    /// </summary>
    public string SaleMethod => Parts.Count == 1 ? Parts[0].Method : "Mixto";

    /// <summary>
    /// This matches the method text exactly, accent included, so credit parts must be built with
    /// the same "Crédito" string or they drop out of this sum. Several credit parts add up, and the
    /// sum is 0 when there are none.
    /// </summary>
    public decimal CreditAmount => Parts.Where(p => p.Method == "Crédito").Sum(p => p.Amount);

    /// <summary>
    /// Lo que entregó el cliente en efectivo (de aquí sale el Entrego/Cambio
    /// del comprobante). Deriva del resultado para que el Forzar y el multidivisa
    /// no se contradigan: en la parte principal NO se puede devolver cambio
    /// (MainChange = 0), así que su monto es la totalidad entregada.
    /// <para>
    /// Si el cajero fijó el monto del efectivo (desglose por denominación), manda
    /// el valor recibido: los comprobantes anteriores guardaban el sugerido, que
    /// con redondeo será menor y no cubriría el total.
    /// </para>
    /// </summary>
    public decimal CashReceived => MainCashHanded
        ?? Change
           - Parts.Where(p => p.IsForeignCash).Sum(p => p.MainChange ?? 0m)
           + Parts.Where(p => p.IsMainCash).Sum(p => p.Amount);

    /// <summary>
    /// Cuánto se recibió en cada divisa extranjera, en monto original.
    /// </summary>
    /// <remarks>
    /// Se expone como tuplas (código, monto) en vez del record interno
    /// <c>ForeignAmount</c>: el resultado es el contrato que consume la
    /// PaymentWindow, y así esta deja de tener que conocer el tipo.
    /// </remarks>
    public IReadOnlyList<(string CurrencyCode, decimal Amount)> ForeignCashReceived =>
        Parts.Where(p => p.IsForeignCash)
             .GroupBy(p => p.CurrencyCode!)
             .Select(g => (g.Key, g.Sum(p => p.ForeignAmount ?? 0m)))
             .ToList();
}
