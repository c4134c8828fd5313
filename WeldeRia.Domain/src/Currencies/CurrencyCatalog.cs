/*
 * Keeps a fixed list of twenty currencies and looks them up by numeric id or by three-letter code.
 * Lookups scan in list order and return null on a miss, and FindOrFallback turns a miss into the
 * FallbackId entry.
 */
namespace WeldeRia.Domain.Currencies
{
    public sealed record CurrencyInfo(int Id, string Name, string Symbol, string Code)
    {
        /// <summary>Lista desplegable, porque dos monedas pueden ser ambas "$".</summary>
        public string Display => Name + " (" + Symbol + ")";
    }

    public static class CurrencyCatalog
    {
        /// <summary>
        /// Id 10 is the US dollar entry in All, which keeps FindOrFallback from ever returning
        /// null.
        /// </summary>
        public const int FallbackId = 10;

        /// <summary>
        /// Five entries share the symbol "$", so Symbol alone cannot tell currencies apart; Id and
        /// Code are each unique.
        /// </summary>
        public static IReadOnlyList<CurrencyInfo> All { get; } =
        [
            new(1, "Euro", "€", "EUR"),
            new(2, "Peso mexicano", "$", "MXN"),
            new(3, "Quetzal", "Q", "GTQ"),
            new(4, "Lempira", "L", "HNL"),
            new(5, "Córdoba", "C$", "NIO"),
            new(6, "Colón costarricense", "₡", "CRC"),
            new(7, "Balboa", "B/.", "PAB"),
            new(8, "Peso cubano", "$", "CUP"),
            new(9, "Peso dominicano", "RD$", "DOP"),
            new(10, "Dólar estadounidense", "USD", "USD"),
            new(11, "Peso colombiano", "$", "COP"),
            new(12, "Bolívar venezolano", "Bs.", "VES"),
            new(13, "Sol peruano", "S/", "PEN"),
            new(14, "Boliviano", "Bs", "BOB"),
            new(15, "Peso chileno", "$", "CLP"),
            new(16, "Peso argentino", "$", "ARS"),
            new(17, "Guaraní", "₲", "PYG"),
            new(18, "Peso uruguayo", "$U", "UYU"),
            new(20, "Real brasileño", "R$", "BRL"),
            new(19, "Franco CFA", "XAF", "XAF"),
        ];

        public static CurrencyInfo? Find(int id) => All.FirstOrDefault(c => c.Id == id);

        /// <summary>
        /// The match is ordinal and case-sensitive, so "usd" finds nothing.
        /// </summary>
        public static CurrencyInfo? FindByCode(string code) => code is null
            ? null
            : All.FirstOrDefault(c => string.Equals(c.Code, code, StringComparison.Ordinal));

        public static CurrencyInfo FindOrFallback(int id) => Find(id) ?? Find(FallbackId)!;
    }
}
