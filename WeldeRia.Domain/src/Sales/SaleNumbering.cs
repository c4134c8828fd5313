using System.Globalization;

namespace WeldeRia.Domain.Sales;

/// <summary>How the sales are numbered, searched and named.</summary>
public static class SaleNumbering
{
    /// <summary>The number a brand-new database starts at.</summary>
    public const int FirstNumberOfANewDatabase = 1001;

    /// <summary>The highest sale number: nine digits.</summary>
    public const int MaxNumber = 999_999_999;

    /// <summary>
    /// The next sale number, stepping by one from the latest, or
    /// <paramref name="minimumNext"/> when that is higher.
    /// </summary>
    public static int Next(int? lastNumber, int? minimumNext) =>
        Math.Max(lastNumber.GetValueOrDefault() + 1, minimumNext.GetValueOrDefault(1));

    /// <summary>
    /// Why a typed next number cannot stand, for the input to show as it is
    /// typed: null when it is above the last issued number, positive and no
    /// higher than <see cref="MaxNumber"/>. The numbering may only jump
    /// forward, never back into a number already issued.
    /// </summary>
    public static string? DescribeInvalidNext(int requested, int? lastNumber)
    {
        // Checked first, so a number already issued reports that before range problems.
        if (lastNumber is { } issued && requested <= issued)
        {
            return $"Debe ser mayor que la última venta registrada (N.º {issued})";
        }
        if (requested < 1)
        {
            return "Debe ser mayor que 0";
        }
        if (requested > MaxNumber)
        {
            // The text matches MaxNumber; keep both in step if the ceiling moves.
            return "No puede ser mayor que 999 999 999";
        }
        return null;
    }

    /// <summary>
    /// Reads "#95" or "95" as a sale number and nothing else. False for
    /// other text, for zero, or for a number nine digits cannot hold.
    /// </summary>
    public static bool TryParseSearch(string? text, out int number)
    {
        number = 0;
        var trimmed = text?.Trim() ?? string.Empty;
        // Only one "#" is stripped; spaces after it are tolerated.
        if (trimmed.StartsWith('#'))
        {
            trimmed = trimmed[1..].TrimStart();
        }
        // Only ASCII digits pass, so signs, separators and other scripts' digits are refused.
        if (trimmed.Length == 0 || !trimmed.All(char.IsAsciiDigit))
        {
            return false;
        }
        // Leading zeros are dropped: "#0095" is 95, and all zeros is no
        // number at all. Nine significant digits is the numbering's ceiling.
        trimmed = trimmed.TrimStart('0');
        // After zeros go, at most nine digits always fit an int, so the parse below cannot
        // overflow.
        if (trimmed.Length > 9 || trimmed.Length == 0)
        {
            return false;
        }
        number = int.Parse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>How a sale is named on screen: "Venta N.º 95".</summary>
    public static string Describe(int number) => "Venta N.º " + number.ToString(CultureInfo.InvariantCulture);
}
