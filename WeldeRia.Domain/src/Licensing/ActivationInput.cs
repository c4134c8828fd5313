namespace WeldeRia.Domain.Licensing;

/// <summary>
/// What to do with whatever the clipboard gave us, decided before any
/// verification runs: an activation key, a license token, or nothing
/// recognisable.
/// </summary>
public readonly record struct ActivationInput(ActivationInputKind Kind, string Value)
{
    /// <summary>
    /// Anything shorter than this cannot be a token.
    /// </summary>
    private const int ShortestToken = 100;

    public static ActivationInput Read(string? pasted)
    {
        if (string.IsNullOrWhiteSpace(pasted))
        {
            return new ActivationInput(ActivationInputKind.Unrecognised, string.Empty);
        }

        // An activation key is checked first.
        if (ActivationKey.Normalize(pasted) is { } key)
        {
            return new ActivationInput(ActivationInputKind.ActivationKey, key);
        }

        var trimmed = pasted.Trim();

        // A token is long and contains a dot.
        if (trimmed.Length >= ShortestToken && trimmed.Contains('.'))
        {
            return new ActivationInput(ActivationInputKind.LicenseToken, trimmed);
        }

        return new ActivationInput(ActivationInputKind.Unrecognised, string.Empty);
    }
}
