using WeldeRia.Domain.Sales;

namespace WeldeRia.Domain.Cash;

/// <summary>
/// La apertura de la gaveta es una señal que la impresora le manda (ESC p) por el mismo cable que lleva la
/// factura.
/// </summary>
public static class CashDrawer
{
    public const string SaleSaved = "La venta se guardó.";
    public const string ReturnSaved = "La devolución se guardó.";
    public const string PaymentSaved = "El abono se guardó.";
    public const string CashInSaved = "El ingreso se guardó.";
    public const string CashOutSaved = "El retiro se guardó.";
    public const string SessionOpened = "La apertura de caja se guardó.";

    // La señal de apertura.
    public static IReadOnlyList<byte> Kick { get; } = [0x1B, (byte)'p', 0, 0x19, 0xFA];

    public static TimeSpan AnswerTimeout { get; } = TimeSpan.FromSeconds(10);

    public static bool CanTurnOn(string printerName)
        => !string.IsNullOrWhiteSpace(printerName);

    // Solo se abre el cajón por una impresora de rollo.
    public static bool CanTurnOn(string printerName, bool printsOnRoll)
        => printsOnRoll && CanTurnOn(printerName);

    /// <summary>
    /// In a foreign currency, a part with no ForeignAmount counts as 0. Otherwise it uses
    /// AmountReceived, or Amount if that is missing.
    /// </summary>
    public static bool OpensFor(IEnumerable<SalePaymentPart> parts)
        => parts.Any(part => OpensFor(part.Method, part.IsForeign ? part.ForeignAmount ?? 0m : part.AmountReceived ?? part.Amount));

    // En moneda extranjera cuenta lo que el cliente entrega en su moneda (ForeignAmount).
    public static bool OpensFor(string? method, decimal amount) => PaymentMethods.IsCash(method) && amount > 0;

    // El cajón no abrió: no quita que la operación quedó guardada.
    public static string NotFound(string printerName, string saved) => Join($"El cajón no se abrió: no se encontró la impresora \"{printerName}\".", saved);
    /// <summary>
    /// The message always adds that the operation was saved, if the caller passes that text.
    /// </summary>
    public static string NoAnswer(string printerName, string saved) => Join($"El cajón no se abrió: la impresora \"{printerName}\" no respondió.", saved);
    public static string Failed(string printerName, string saved) => Join($"El cajón no se abrió: no se pudo usar la impresora \"{printerName}\".", saved);

    /// <summary>
    /// Without saved text, the result is only the failure message, with no trailing space.
    /// </summary>
    private static string Join(string failure, string saved) => string.IsNullOrEmpty(saved) ? failure : failure + " " + saved;

    public static string DescribeOpening(bool isTest) => isTest ? "Prueba en Ajustes" : "Abierto sin venta";
}
