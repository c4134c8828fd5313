namespace WeldeRia.Domain.Currencies;

/// <summary>
/// Cuánto del vuelto puede darse en la otra moneda. Se da en esa moneda primero y la diferencia en la
/// principal, así solo alcanza con la principal: si en vez pagara lo que toca y guardara el resto en la
/// otra moneda, en una moneda barata quedaría a deber y en una cara tendría que cambiarle de vuelta al
/// cliente.
/// </summary>
public static class ChangeSplit
{
    /// <summary>
    /// Used as the example change for any currency cheaper than the main one, so its fraction can
    /// be paid in the other currency.
    /// </summary>
    private const decimal DefaultExample = 6.60m;

    /// <summary>
    /// Lo máximo en la otra moneda: el vuelto convertido a la otra moneda, redondeado a la baja a centavos.
    /// </summary>
    public static decimal MaxOther(decimal mainChange, decimal rate)
    {
        // Zero or negative change, or a missing rate, offers nothing. This also keeps the division
        // safe from a zero rate.
        if (mainChange <= 0 || rate <= 0) return 0;
        // For example, 100 at a rate of 36.5 gives 2.7397, which becomes 2.73. Rounding down means
        // the other part never exceeds the change.
        return FloorToCent(mainChange / rate);
    }

    /// <summary>
    /// Returns the amount in the other currency. The rest is worked out afterwards with MainPart.
    /// </summary>
    public static decimal Suggest(decimal mainChange, decimal rate, bool withCents)
    {
        if (mainChange <= 0 || rate <= 0) return 0;
        // Más cara que la principal: una unidad entera de la otra ya pasa un vuelto pequeño, así que sin
        // centavos se sugieren solo unidades enteras.
        if (rate >= 1)
        {
            // For example, 240 at a rate of 36.5 gives 6 whole units without cents, or 6.57 with
            // cents.
            return withCents ? MaxOther(mainChange, rate) : Math.Floor(mainChange / rate);
        }
        // Más barata: va a la otra moneda la fracción del vuelto que no es exacta en la principal.
        return MaxOther(mainChange - Math.Floor(mainChange), rate);
    }

    /// <summary>
    /// For example, 240 - 6 * 36.5 = 21. It is clamped at 0 so that a typed amount above the
    /// maximum does not give negative main change.
    /// </summary>
    public static decimal MainPart(decimal mainChange, decimal rate, decimal other)
        => Math.Max(0m, FloorToCent(mainChange - other * rate));

    public static string TooMuch(string code, decimal max, IFormatProvider provider)
        => "El vuelto en " + code + " no puede pasar de "
            + ForeignMoney.ForeignText(code, max, provider) + ".";

    /// <summary>
    /// Un vuelto para elegir un ejemplo que se entienda sin cuentas. En una moneda más barata que la
    /// principal se usa uno fijo; en una más cara, veinte tercios de la tasa con dos cifras significativas.
    /// </summary>
    public static decimal ExampleChange(decimal rate) => rate < 1
        ? DefaultExample
        : SignificantTwice(rate * 20 / 3);

    /// <summary>
    /// Expects a positive value, otherwise neither loop ends. ExampleChange only calls it with at
    /// least 20/3.
    /// </summary>
    private static decimal SignificantTwice(decimal value)
    {
        var scale = 1m;
        // Brings the value into the range 10 to 99.99 and counts the scale, so that rounding keeps
        // two digits. For example, 243.33 becomes 24.333 with a scale of 10, which gives 240.
        while (value >= 100) { value /= 10; scale *= 10; }
        while (value < 10) { value *= 10; scale /= 10; }
        return Math.Round(value, MidpointRounding.AwayFromZero) * scale;
    }

    // Muestra las dos partes del vuelto sugerido, primero la de la moneda más cara.
    public static string Example(string mainSymbol, string code, decimal rate, IFormatProvider provider)
    {
        // With a rate of 36.5 this is 240, and with a rate below 1 it is 6.60.
        var change = ExampleChange(rate);
        // Uses whole units only, so the example stays easy to read.
        var withExact = Suggest(change, rate, false);
        var mainPart = MainPart(change, rate, withExact);
        var other = Short(code, withExact, provider) + " (otra moneda)";
        var main = Short(mainSymbol, mainPart, provider) + " (moneda principal)";
        // The more expensive currency goes first, which for a rate of at least 1 is the other one.
        var pair = rate >= 1 ? other + " y " + main : main + " y " + other;
        return "Ejemplo: de un vuelto de "
            + ForeignMoney.MainText(mainSymbol, change, provider) + " se sugieren " + pair + ".";
    }

    public static string WithCentsLabel(string code) => "Sugerir el vuelto en " + code + " con centavos";

    public static string WithCentsText(string mainSymbol, string code, decimal rate, IFormatProvider provider)
    {
        var change = ExampleChange(rate);
        var withExact = Suggest(change, rate, false);
        var mainPart = MainPart(change, rate, withExact);
        return "Si tienes centavos de " + code + " para dar vuelto. "
            + "Ejemplo: de un vuelto de "
            + ForeignMoney.MainText(mainSymbol, change, provider) + " se sugieren "
            + Short(code, MaxOther(change, rate), provider) + " en vez de " + Short(code, withExact, provider)
            + " y " + Short(mainSymbol, mainPart, provider) + ".";
    }

    // Prefijo corto pegado al número. Sin prefijo no queda un espacio sobrando.
    private static string Short(string prefix, decimal amount, IFormatProvider provider)
    {
        // Whole amounts are shown without decimals, so 6 appears instead of 6.00.
        var text = amount == Math.Floor(amount) ? amount.ToString("N0", provider) : amount.ToString("N2", provider);
        return string.IsNullOrEmpty(prefix) ? text : prefix + " " + text;
    }

    /// <summary>
    /// A null rate compares as false, so it offers no cents.
    /// </summary>
    public static bool OffersWithCents(decimal? rate)
        => rate >= 1m;

    /// <summary>
    /// 2.739 becomes 2.73. This only works for values that are not negative, since a negative value
    /// would round away from zero.
    /// </summary>
    private static decimal FloorToCent(decimal value) => Math.Floor(value * 100m) / 100m;
}
