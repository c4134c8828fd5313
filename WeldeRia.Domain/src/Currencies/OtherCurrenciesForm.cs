/*
 * Checks a typed exchange rate, lists the catalog currencies still free to add, rebuilds the
 * stored rate list from edited rows and applies daily prompt answers. Both updates accept only
 * rates passing ForeignMoney.IsValidRate and go through ExchangeRates, so an unchanged rate keeps
 * its date and author.
 */
using System.Globalization;
using WeldeRia.Domain.Text;

namespace WeldeRia.Domain.Currencies
{
    public static class OtherCurrenciesForm
    {
        public const string EmptyRateError = "Escribe el tipo de cambio";
        public const string NotPositiveRateError = "Tiene que ser mayor a 0";
        /// <summary>
        /// The six here must match ForeignMoney.RateDecimals, which is what the check enforces.
        /// </summary>
        public const string TooManyDecimalsError = "Hasta 6 decimales";

        // Orden alfabético en español, sin distinguir mayúsculas.
        private static readonly StringComparer NameOrder = StringComparer.Create(
            CultureInfo.GetCultureInfo("es"), ignoreCase: true);

        // Nulo no es válido: la celda queda vacía y se distingue de 0 sin tener que comparar contra centinelas.
        public static string? RateError(decimal? rate)
        {
            // Checks run in this order, so -0.1234567 reports not positive rather than too many
            // decimals; a null result means the rate is valid.
            if (rate is null) return EmptyRateError;
            if (rate.Value <= 0m) return NotPositiveRateError;
            if (!ForeignMoney.IsValidRate(rate.Value)) return TooManyDecimalsError;
            return null;
        }

        public static string ChoiceLabel(CurrencyInfo currency) => currency.Name + " (" + currency.Code + ")";

        // Las monedas que todavía se pueden sumar: ni la principal ni las que ya están.
        public static IReadOnlyList<CurrencyInfo> Available(int mainCurrencyId, IEnumerable<int> presentIds)
        {
            // The main currency goes into the taken set so it is never offered; repeated or
            // unknown ids in presentIds change nothing.
            var taken = new HashSet<int>(presentIds) { mainCurrencyId };
            return CurrencyCatalog.All.Where(currency => !taken.Contains(currency.Id))
                .OrderBy(currency => currency.Name, NameOrder)
                .ToList();
        }

        public static IReadOnlyList<OtherCurrencyRate> Save(
            IReadOnlyList<OtherCurrencyRate> current,
            IEnumerable<(int CurrencyId, decimal Rate)> rows,
            int mainCurrencyId,
            DateTime nowUtc,
            int? userId)
        {
            var kept = new List<OtherCurrencyRate>();
            foreach (var (currencyId, rate) in rows)
            {
                // Rows for the main currency or with an invalid rate are dropped without an error.
                if (currencyId == mainCurrencyId || !ForeignMoney.IsValidRate(rate)) continue;
                // For a repeated currency id the first row wins.
                if (kept.Exists(entry => entry.CurrencyId == currencyId)) continue;
                var existing = current.FirstOrDefault(entry => entry.CurrencyId == currencyId);
                kept.Add(existing is null
                    ? ExchangeRates.Add(currencyId, rate, nowUtc, userId)
                    : ExchangeRates.Apply(existing, rate, nowUtc, userId));
            }
            // Only surviving rows are returned, so a currency in current with no row here is
            // removed.
            return kept;
        }

        // Una fila sin respuesta o con un valor inválido queda como estaba.
        public static IReadOnlyList<OtherCurrencyRate> ApplyDailyAnswer(
            IReadOnlyList<OtherCurrencyRate> current,
            IReadOnlyDictionary<int, decimal> typed,
            DateTime nowUtc,
            int? userId)
            => current.Select(entry =>
                typed.TryGetValue(entry.CurrencyId, out var value) && ForeignMoney.IsValidRate(value)
                    ? ExchangeRates.Apply(entry, value, nowUtc, userId)
                    : entry).ToList();

        public static string LastChangeText(OtherCurrencyRate rate, DateTimeDisplay display, string userName, TimeZoneInfo? zone = null)
        {
            if (rate.ChangedAtUtc is not { } utc) return string.Empty;
            // SpecifyKind makes the stored value count as UTC whatever Kind it came with; with no
            // zone the machine's local zone is used.
            var local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), zone ?? TimeZoneInfo.Local);
            return ExchangeRates.LastChange(display.Date(local), userName);
        }
    }
}
