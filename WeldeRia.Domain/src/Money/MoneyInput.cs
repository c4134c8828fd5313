using System.Globalization;

namespace WeldeRia.Domain.Money;

/// <summary>
/// How the number under the cursor behaves.
///
/// <para>
/// The digits you type stack up as the smallest money unit, and the decimal
/// point is not an editing position: typing 1 3 6 0 0 gives you <c>136,00</c>.
/// Backspace removes the last digit.
/// </para>
///
/// <para>
/// All in decimal.  <see cref="double"/> is binary floating point, and
/// <c>0.1 + 0.2</c> is not <c>0.3</c>.
/// </para>
/// </summary>
public static class MoneyInput
{
    /// <summary>
    /// The most whole-unit digits an amount may have.
    /// </summary>
    public const int MaxIntegerDigits = 15;

    /// <summary>The on-screen form: grouped, with the decimal places already there.</summary>
    public static string Render(decimal amount, MoneyFormat format) =>
        amount.ToString($"N{format.DecimalPlaces}", format.Culture);

    /// <summary>
    /// Appends a digit as the new smallest unit.  A character that is not a
    /// digit, or a digit that would go past the maximum, leaves the amount as it was.
    /// </summary>
    public static decimal TypeDigit(decimal amount, char digit, MoneyFormat format)
    {
        // Any non-digit, including a separator key, is ignored, because the decimal point is not
        // an editing position.
        if (!char.IsAsciiDigit(digit))
        {
            return amount;
        }

        // With two places, 13.60 is 1360 units; typing 0 gives 13600, shown as 136.00.
        var units = (ToUnits(amount, format) * 10m) + (digit - '0');

        // A digit that would take the amount past all nines is dropped rather than wrapping or
        // rounding.
        return units > MaxUnits(format) ? amount : ToAmount((long)units, format);
    }

    /// <summary>Removes the last digit, so <c>136.00</c> becomes <c>13.60</c>.</summary>
    public static decimal Backspace(decimal amount, MoneyFormat format) =>
        ToAmount(ToUnits(amount, format) / 10, format);

    /// <summary>
    /// A pasted price, or <c>false</c> if <paramref name="clipboard"/> is nothing
    /// of the sort.
    ///
    /// The rightmost separator is the decimal one and the others are grouping,
    /// except when there is a single separator that is the culture's group
    /// separator followed by exactly three digits: then it is read as grouping.
    /// </summary>
    public static bool TryReadPasted(string clipboard, MoneyFormat format, out decimal amount)
    {
        amount = 0m;

        // Null, empty and whitespace-only clipboards give false, with the amount left at zero.
        if (string.IsNullOrWhiteSpace(clipboard))
        {
            return false;
        }

        var text = clipboard.Trim();

        // Anything other than digits and separators means there is no amount in
        // the clipboard at all.
        if (text.Any(character => !char.IsAsciiDigit(character) && !IsSeparator(character)))
        {
            // Currency symbols, minus signs and letters all reject the paste, so a pasted amount
            // is never negative.
            return false;
        }

        var digits = OnlyDigits(text);
        // Counts every digit, fraction included, so 15 whole digits plus two decimals is the
        // longest accepted.
        if (digits.Length == 0 || digits.Length > MaxIntegerDigits + format.DecimalPlaces)
        {
            return false;
        }

        var lastSeparator = text.LastIndexOfAny([ '.', ',' ]);

        // No separator: the digits are whole units.
        if (lastSeparator < 0)
        {
            amount = decimal.Parse(digits, CultureInfo.InvariantCulture);
            return true;
        }

        // Digits after the last separator: "1.234,5" gives 1.
        var fraction = text.Length - lastSeparator - 1;
        var groupingIsUnambiguous =
            text.IndexOfAny([ '.', ',' ]) == lastSeparator
            && fraction == 3;

        // "1.234" in a culture grouping with '.' reads as 1234; under a culture grouping with ','
        // it reads as 1.234 and rounds to 1.23.
        if (groupingIsUnambiguous && format.Culture.NumberFormat.NumberGroupSeparator.Length == 1 && format.Culture.NumberFormat.NumberGroupSeparator[0] == text[lastSeparator])
        {
            amount = decimal.Parse(digits, CultureInfo.InvariantCulture);
            return true;
        }

        // The fraction goes through as it was typed - `12,5` is 12.5.
        var whole = OnlyDigits(text[..lastSeparator]);
        // Separators left inside the fraction part are dropped here, so "1,2.3" reads as 12.3.
        var decimals = OnlyDigits(text[(lastSeparator + 1)..]);

        // "," and "5" give "0.5"; a trailing separator such as "12," gives "12.0".
        var unit = decimal.Parse(
            $"{(whole.Length == 0 ? "0" : whole)}.{(decimals.Length == 0 ? "0" : decimals)}",
            NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture);

        // Rounded half away from zero to the format's decimal places.
        amount = Math.Round(unit, format.DecimalPlaces, MidpointRounding.AwayFromZero);
        return true;
    }

    /// <summary>
    /// How many of the smallest money unit this amount is.
    ///
    /// Rounded rather than truncated, and capped at the maximum.
    /// </summary>
    private static long ToUnits(decimal amount, MoneyFormat format)
    {
        // Negative amounts become zero units, so typing or backspacing on them starts from zero.
        if (amount <= 0m)
        {
            return 0;
        }

        var units = Math.Round(amount * Pow10(format.DecimalPlaces), 0, MidpointRounding.AwayFromZero);
        var cap = MaxUnits(format);
        // Capped before the cast so an amount beyond the maximum cannot overflow long.
        return units >= cap ? cap : (long)units;
    }

    /// <summary>
    /// Dividing by a decimal power of ten keeps 1360 units as exactly 13.60.
    /// </summary>
    private static decimal ToAmount(long units, MoneyFormat format) =>
        (decimal)units / Pow10(format.DecimalPlaces);

    /// <summary>
    /// All nines in every one of the fifteen integer places and every decimal place, within the
    /// 18 digits a long holds: a rate with six places keeps twelve whole digits.
    /// </summary>
    private static long MaxUnits(MoneyFormat format) =>
        (long)Pow10(Math.Min(MaxIntegerDigits + format.DecimalPlaces, 18)) - 1;

    /// <summary>
    /// Exact, unlike <see cref="Math.Pow(double,double)"/>.
    /// </summary>
    private static decimal Pow10(int exponent)
    {
        var result = 1m;
        for (var i = 0; i < exponent; i++)
        {
            result *= 10m;
        }
        return result;
    }

    private static bool IsSeparator(char character) =>
        character is ',' or '.';

    private static string OnlyDigits(string text) =>
        new([.. text.Where(char.IsAsciiDigit)]);
}
