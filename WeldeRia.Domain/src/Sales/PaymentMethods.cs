namespace WeldeRia.Domain.Sales;

/// <summary>
/// The payment method names, which must be spelled identically everywhere.
/// </summary>
public static class PaymentMethods
{
    public const string Cash = "Efectivo";
    public const string Card = "Tarjeta";
    public const string Transfer = "Transferencia";

    /// <summary>A sale the store has agreed to be paid later.</summary>
    public const string Credit = "Crédito";

    /// <summary>Several methods, one receipt.</summary>
    public const string Mixed = "Mixto";

    /// <summary>
    /// Ordinal and case-sensitive: "efectivo" is not cash, and null never is.
    /// </summary>
    public static bool IsCash(string? paymentMethod)
        => string.Equals(paymentMethod, Cash, StringComparison.Ordinal);
}
