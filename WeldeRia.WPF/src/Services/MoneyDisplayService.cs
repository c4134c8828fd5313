/*
 * Holds one main currency symbol for the whole process and formats amounts with it; until Apply
 * runs, Text uses an empty symbol.
 */
namespace WeldeRia.WPF.Services;

public static class MoneyDisplayService
{
    public static string MainSymbol { get; private set; } = string.Empty;

    /// <summary>
    /// A null argument is stored as empty, so MainSymbol is never null.
    /// </summary>
    public static void Apply(string mainSymbol) => MainSymbol = mainSymbol ?? string.Empty;

    public static string Text(decimal amount, IFormatProvider provider)
    {
        // Negative amounts are formatted as positive with "-" added in front, so -5 is formatted
        // as 5 and then prefixed.
        return amount < 0
            ? "-" + WeldeRia.Domain.Currencies.ForeignMoney.MainText(MainSymbol, -amount, provider)
            : WeldeRia.Domain.Currencies.ForeignMoney.MainText(MainSymbol, amount, provider);
    }
}
