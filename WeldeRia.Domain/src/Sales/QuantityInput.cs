using System.Globalization;
using WeldeRia.Domain.Models;

namespace WeldeRia.Domain.Sales;

/// <summary>
/// How a sale's quantity is written. Piece products take whole numbers;
/// bulk products keep a fixed number of decimal places. The interface only
/// asks what the domain answers here.
/// </summary>
public static class QuantityInput
{
    /// <summary>The decimals a bulk product's quantity keeps.</summary>
    public const int BulkDecimalPlaces = 3;

    /// <summary>The integer digits a typed quantity may carry.</summary>
    public const int MaxIntegerDigits = 9;

    /// <summary>
    /// Anything not sold in bulk counts as pieces and takes no decimals.
    /// </summary>
    public static int DecimalPlacesFor(SoldBy soldBy) =>
        soldBy == SoldBy.Bulk ? BulkDecimalPlaces : 0;

    /// <summary>
    /// Whether the text could still become a valid quantity: digits, one
    /// optional decimal separator, no more decimals than the product's, and
    /// no more integer digits than allowed. Punctuation is accepted in both
    /// cultures so typing never fights the keyboard.
    /// </summary>
    public static bool IsAcceptable(string? text, int decimalPlaces)
    {
        // Empty text is still a quantity in progress, so typing can start from nothing.
        if (string.IsNullOrEmpty(text))
        {
            return true;
        }
        var dot = -1;
        for (var index = 0; index < text.Length; index++)
        {
            var character = text[index];
            if (character is ',' or '.')
            {
                // A second separator, or any separator on a piece product, is refused at once.
                if (dot >= 0 || decimalPlaces <= 0)
                {
                    return false;
                }
                dot = index;
            }
            else if (character is < '0' or > '9')
            {
                return false;
            }
        }
        // "12." passes: a trailing separator leaves zero decimals, so the cashier can keep typing.
        var integerDigits = dot < 0 ? text.Length : dot;
        var decimals = dot < 0 ? 0 : text.Length - dot - 1;
        // Example with 3 places: "123456789.125" passes; "1234567890" or "1.2345" does not.
        return integerDigits <= MaxIntegerDigits && decimals <= decimalPlaces;
    }

    /// <summary>The typed quantity, or null when it isn't one yet.</summary>
    public static decimal? Parse(string? text)
    {
        // int.MaxValue lifts the decimals limit, so only shape and integer length are checked
        // here.
        if (string.IsNullOrEmpty(text) || !IsAcceptable(text, int.MaxValue))
        {
            return null;
        }
        var normalized = text.Replace(',', '.');
        // A lone separator passes IsAcceptable but holds no digits to parse.
        return normalized == "." ? null
            : decimal.Parse(normalized, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
    }

    /// <summary>How a quantity shows: the product's decimals and nothing more.</summary>
    public static string Render(decimal quantity, int decimalPlaces, IFormatProvider provider)
    {
        // "#" places drop trailing zeros: 2.500 with 3 places shows as "2.5", and 2 as "2".
        var format = decimalPlaces > 0 ? "0." + new string('#', decimalPlaces) : "0";
        return quantity.ToString(format, provider);
    }

    /// <summary>How a quantity shows with up to the bulk decimals.</summary>
    public static string Render(decimal quantity, IFormatProvider provider) =>
        Render(quantity, BulkDecimalPlaces, provider);

    /// <summary>Whether a quantity fits a product's decimal scale.</summary>
    public static bool HasAllowedDecimals(decimal quantity, SoldBy soldBy) =>
        decimal.Round(quantity, DecimalPlacesFor(soldBy)) == quantity;
}
