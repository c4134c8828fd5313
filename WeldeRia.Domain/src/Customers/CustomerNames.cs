using System.Globalization;
using System.Text;

namespace WeldeRia.Domain.Customers;

/// <summary>
/// The rules a customer's name must satisfy, so every caller agrees about what counts as the same name.
/// </summary>
public static class CustomerNames
{
    /// <summary>
    /// How much of an existing name is quoted in the explanation.
    /// </summary>
    private const int QuotedNameMaxLength = 50;

    /// <summary>
    /// The name as a comparison key: lower-cased by the invariant culture, its diacritics removed (so
    /// ``Andre`` matches ``Andr&#233;``), and runs of whitespace collapsed to one space.
    /// </summary>
    /// <remarks>
    /// ``&#241;`` is kept as it is: in Spanish it is not the same letter as ``n``.
    /// </remarks>
    public static string Key(string? name)
    {
        // Splitting on null separators splits on any whitespace, so tabs and newlines collapse as
        // well.
        var parts = (name ?? string.Empty).Split(default(char[]), StringSplitOptions.RemoveEmptyEntries);
        var key = new StringBuilder();

        foreach (var character in string.Join(' ', parts).ToLowerInvariant())
        {
            // Lower-casing runs first, so "Ñ" has already become "ñ" here and keeps its tilde.
            if (character == '\u00F1')
            {
                key.Append(character);
                continue;
            }

            // FormD separates a letter from its combining marks; dropping the non-spacing marks
            // turns "é" into "e".
            foreach (var letter in character.ToString().Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(letter) != UnicodeCategory.NonSpacingMark)
                {
                    key.Append(letter);
                }
            }
        }

        return key.ToString();
    }

    /// <summary>
    /// Whether two names are the same — case, accents and how the spaces are laid out do not make them different
    /// (see <see cref="Key"/>).
    /// </summary>
    public static bool AreSame(string? name, string? other) => Key(name) == Key(other);

    /// <summary>
    /// Says why a name the operator typed cannot be used because another customer already has that same name —
    /// quoting the existing name, shortened if long, unless the typed name is exactly that name.
    /// </summary>
    public static string DescribeTaken(string typed, string existing) => typed.Trim() == existing
        ? "Ya existe un cliente con este nombre"
        : "Ya existe un cliente con este nombre: "
          + (existing.Length > QuotedNameMaxLength ? existing[..QuotedNameMaxLength].TrimEnd() + "…" : existing);

    /// <summary>
    /// Says why several customers share the same names and asks to rename one of them — or
    /// <c>null</c> when no names are shared.
    /// </summary>
    public static string? DescribeNamesakes(IReadOnlyList<string> sharedNames)
    {
        if (sharedNames.Count == 0)
        {
            return null;
        }

        if (sharedNames.Count == 1)
        {
            return "Hay más de un cliente llamado \"" + sharedNames[0]
                   + "\". Cámbiale el nombre a uno para distinguirlos.";
        }

        if (sharedNames.Count <= 3)
        {
            // For two or three names, all but the last are joined with commas and the last is
            // added with "y".
            var quoted = sharedNames.Select(name => "a uno de los \"" + name + "\"").ToList();
            var listed = string.Join(", ", quoted.Take(quoted.Count - 1)) + " y " + quoted[^1];
            return "Hay nombres repetidos. Para distinguirlos, cámbiale el nombre " + listed + ".";
        }

        var some = string.Join(", ", sharedNames.Take(3).Select(name => "\"" + name + "\""));
        // From four names on, only the first three are quoted and the rest are given as a count,
        // so five names show three and "2 más".
        return $"Hay {sharedNames.Count} nombres repetidos: {some} y {sharedNames.Count - 3} más. "
               + "Para distinguirlos, cámbiale el nombre a uno de los clientes que se llaman igual.";
    }
}
