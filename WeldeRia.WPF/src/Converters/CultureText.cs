namespace WeldeRia.WPF.Converters;

/// <summary>
/// A text whose numbers and dates are written only once a format provider is given, so the same
/// value reads right on screen, in an export and in an invariant note.
/// </summary>
public sealed class CultureText
{
    private readonly Func<IFormatProvider, string> _format;

    /// <summary>The text that says nothing; compared by reference to tell "no text" apart.</summary>
    public static CultureText Empty { get; } = new(_ => string.Empty);

    /// <summary>Keeps the function that builds the text from a format provider.</summary>
    public CultureText(Func<IFormatProvider, string> format) => _format = format;

    /// <summary>Writes the text with the given provider's number and date formats.</summary>
    public string Write(IFormatProvider provider) => _format(provider);
}
