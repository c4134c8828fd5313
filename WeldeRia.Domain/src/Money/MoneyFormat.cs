using System.Globalization;

namespace WeldeRia.Domain.Money;

/// <summary>
/// How one country writes a money amount: the culture that supplies digit
/// grouping and the decimal separator, and how many decimal places are kept.
/// </summary>
/// <param name="Culture">
/// Digit grouping and decimal separator, used both for display and for reading
/// pasted amounts.
/// </param>
/// <param name="DecimalPlaces">
/// Number of decimal places used for rounding, display and entry.
/// </param>
public readonly record struct MoneyFormat(CultureInfo Culture, int DecimalPlaces)
{
    /// <summary>
    /// Two decimal places whatever the culture; a currency kept in whole units needs the
    /// constructor with its own count.
    /// </summary>
    public static MoneyFormat For(CultureInfo culture) => new(culture, 2);
}
