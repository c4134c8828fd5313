namespace WeldeRia.Domain.Customers;

/// <summary>
/// The rules a customer's phone number and email must satisfy, so every caller agrees about what is a valid
/// contact detail.
/// </summary>
public static class CustomerContact
{
    public const int PhoneMaxLength = 20;
    public const int EmailMaxLength = 100;
    public const int AddressMaxLength = 200;
    public const int NoteMaxLength = 500;

    /// <summary>The separators allowed in a readable spelling of a number.</summary>
    private const string PhoneSeparators = " -()";

    /// <summary>
    /// Why the phone cannot be accepted, or <c>null</c> when it can — an empty one included.
    /// </summary>
    public static string? DescribeInvalidPhone(string? phone)
    {
        // Null, empty and whitespace-only input are all accepted here, because the field is
        // optional.
        var trimmed = phone?.Trim() ?? string.Empty;
        if (trimmed.Length == 0)
        {
            return null;
        }

        if (trimmed.Length > PhoneMaxLength)
        {
            return $"Máximo {PhoneMaxLength} caracteres";
        }

        // Checks the trimmed text, so inner spaces are allowed but the length test above also
        // counts them.
        if (trimmed.Any(c => !(char.IsAsciiDigit(c) || c == '+' || PhoneSeparators.Contains(c))))
        {
            return "Solo números, espacios, +, - y paréntesis";
        }

        // "()-" passes the character test, but a number needs at least one digit.
        return trimmed.Any(char.IsAsciiDigit) ? null : "Escribe al menos un número";
    }

    /// <summary>
    /// Why the email cannot be accepted, or <c>null</c> when it can — an empty one included.
    /// The shape checked is one local part, an ``@`` and a dotted host with something after the dot, without whitespace.
    /// </summary>
    public static string? DescribeInvalidEmail(string? email)
    {
        var trimmed = email?.Trim() ?? string.Empty;
        if (trimmed.Length == 0)
        {
            return null;
        }

        if (trimmed.Length > EmailMaxLength)
        {
            return $"Máximo {EmailMaxLength} caracteres";
        }

        var at = trimmed.IndexOf('@');
        // The dot must come after the "@"; a dot only in the local part does not count.
        var dot = at < 0 ? -1 : trimmed.IndexOf('.', at);
        var plausible = at > 0
                        && at == trimmed.LastIndexOf('@')
                        && dot > at + 1
                        && dot < trimmed.Length - 1
                        && !trimmed.Any(char.IsWhiteSpace);

        return plausible ? null : "Correo no válido, por ejemplo nombre@correo.com";
    }

    /// <summary>
    /// The value as it is stored — trimmed, and null rather than an empty string when nothing was entered.
    /// </summary>
    public static string? Clean(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// A phone number with its spaces and separators removed, so differently spelled versions of the same number
    /// compare equal.
    /// </summary>
    public static string PhoneSearchKey(string? phone) => new((phone ?? string.Empty).Where(c => !PhoneSeparators.Contains(c)).ToArray());

    /// <summary>
    /// Whether a search term is a phone number rather than a name: once separators are removed, it holds at least
    /// one digit and nothing but digits and ``+``. The separator-free key is returned in <paramref name="key"/>.
    /// </summary>
    public static bool IsPhoneSearch(string? term, out string key)
    {
        key = PhoneSearchKey(term?.Trim());
        // "+" may sit anywhere in the key, so "12+34" counts as a phone search.
        return key.Length > 0 && key.Any(char.IsAsciiDigit) && key.All(c => char.IsAsciiDigit(c) || c == '+');
    }
}
