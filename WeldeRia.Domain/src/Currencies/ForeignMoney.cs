namespace WeldeRia.Domain.Currencies
{
    /// <summary>Una moneda con su precio por 1 unidad expresado en la moneda principal.</summary>
    public readonly record struct ForeignCurrency(string Code, decimal Rate);

    public static class ForeignMoney
    {
        // Decimales que admite un tipo de cambio.
        public const int RateDecimals = 6;

        /// <summary>
        /// Allows at most 6 decimals. For example, 36.5 and 0.000123 pass, but 0.1234567 does not.
        /// </summary>
        public static bool IsValidRate(decimal rate)
            => rate > 0 && decimal.Round(rate, RateDecimals) == rate;

        // Cuánto de la otra moneda paga este monto, redondeado hacia arriba a centavos. Es lo mínimo que
        // cubre la deuda.
        public static decimal Asked(decimal mainAmount, decimal rate)
        {
            // This divides by rate, so the rate must be greater than 0.
            if (mainAmount <= 0) return 0m;
            // For example, 64.40 / 36.5 = 1.7643, which becomes 1.77.
            return CeilingToCent(mainAmount / rate);
        }

        // Una venta de C$ 64,40 al 36,50 pide USD 1,77 y no USD 1,76: con eso se cubre toda la deuda.
        public static decimal Covered(decimal foreignAmount, decimal rate, decimal due)
        {
            if (foreignAmount <= 0 || due <= 0) return 0m;
            // If the amount reaches what is asked, it covers the whole due amount. Otherwise it
            // covers only its converted value: 1.76 * 36.5 = 64.24.
            return foreignAmount >= Asked(due, rate) ? due : FloorToCent(foreignAmount * rate);
        }

        public static decimal Worth(decimal foreignAmount, decimal rate)
            => foreignAmount <= 0 ? 0m : FloorToCent(foreignAmount * rate);

        // Redondeando la deuda a la baja, ese centavo de la otra moneda le quedaba al negocio y el recibo no sumaba.
        public static decimal MainChange(decimal foreignAmount, decimal rate, decimal covered)
            => foreignAmount <= Asked(covered, rate) ? 0m : Math.Max(0m, FloorToCent(foreignAmount * rate - covered));

        // Lo que sobra en la otra moneda después de cubrir, redondeado a la baja.
        public static decimal ForeignChange(decimal foreignAmount, decimal rate, decimal covered)
            => Math.Max(0m, FloorToCent(foreignAmount - covered / rate));

        // Lo que cubre más el vuelto en la principal: el valor del ingreso.
        public static decimal ReceivedWorth(decimal foreignAmount, decimal rate, decimal due)
        {
            if (foreignAmount <= 0) return 0m;
            var covered = Covered(foreignAmount, rate, due);
            // Sums the cover and the change so the receipt adds up without rounding differences.
            return covered + MainChange(foreignAmount, rate, covered);
        }

        // El reembolso vuelve a la otra moneda el monto principal, redondeado a centavos.
        public static decimal Refund(decimal mainAmount, decimal rate)
            => mainAmount <= 0 ? 0m : Math.Round(mainAmount / rate, 2, MidpointRounding.AwayFromZero);

        public static string RateText(decimal rate, IFormatProvider provider)
            => rate.ToString("#,##0.00####", provider);

        public static string RateLabel(string code, decimal rate, string? mainSymbol, IFormatProvider provider)
            => "TC: 1 " + code + " = " + (string.IsNullOrEmpty(mainSymbol) ? "" : mainSymbol + " ") + RateText(rate, provider);

        public static string ForeignText(string code, decimal amount, IFormatProvider provider)
            => code + " " + amount.ToString("N2", provider);

        public static string MainText(string? mainSymbol, decimal amount, IFormatProvider provider)
            => string.IsNullOrEmpty(mainSymbol) ? amount.ToString("N2", provider) : mainSymbol + " " + amount.ToString("N2", provider);

        private static decimal CeilingToCent(decimal value) => Math.Ceiling(value * 100m) / 100m;

        // Lo que sale de convertir se encoge siempre: lo contrario hace que el recibo no sume.
        private static decimal FloorToCent(decimal value) => Math.Floor(value * 100m) / 100m;
    }
}
