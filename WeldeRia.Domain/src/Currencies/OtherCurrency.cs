namespace WeldeRia.Domain.Currencies
{
    /// <summary>El precio que guardó para una moneda.</summary>
    public sealed record OtherCurrencyRate(
        int CurrencyId,
        decimal Rate,
        DateTime? ChangedAtUtc,
        int? ChangedByUserId);

    /// <summary>
    /// The "who" and "when" on a rate only move when the value actually changes.
    /// </summary>
    public static class ExchangeRates
    {
        // Si la tasa no cambió, la fila queda como estaba, con su fecha y su autor.
        public static OtherCurrencyRate Apply(OtherCurrencyRate current, decimal typed, DateTime nowUtc, int? userId)
            => typed == current.Rate ? current : current with { Rate = typed, ChangedAtUtc = nowUtc, ChangedByUserId = userId };

        public static OtherCurrencyRate Add(int currencyId, decimal rate, DateTime nowUtc, int? userId)
            => new(currencyId, rate, nowUtc, userId);

        /// <summary>
        /// A null answeredOn always differs from today, so a prompt that was never answered is due.
        /// </summary>
        public static bool PromptIsDue(bool enabled, int currencyCount, DateOnly? answeredOn, DateOnly today, bool mayUpdate)
            => enabled && currencyCount > 0 && mayUpdate && answeredOn != today;

        // Sin usuario no se dice por quién.
        public static string LastChange(string date, string userName)
            => string.IsNullOrEmpty(date) ? string.Empty
                : string.IsNullOrEmpty(userName) ? "Último cambio: " + date : "Último cambio: " + date + " por " + userName;
    }
}
