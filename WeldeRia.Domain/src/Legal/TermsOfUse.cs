namespace WeldeRia.Domain.Legal;

/// <summary>
/// The terms of use WeldeRia asks every operator to accept, embedded into the app.
/// </summary>
/// <remarks>
/// Change the text by bumping <see cref="Version"/>; an edit made without it would not trigger re-acceptance.
/// </remarks>
public static class TermsOfUse
{
    /// <summary>The version of the terms the binaries ship with. Editing the terms means bumping this too — that is what
    /// makes an operator accept again.</summary>
    public const int Version = 1;

    /// <summary>
    /// Embedded resources are named by default namespace plus folder path; moving or renaming the
    /// file changes this name and makes ReadText throw.
    /// </summary>
    private const string ResourceName = "WeldeRia.Domain.Legal.TermsOfUse.md";

    /// <summary>The full document as markdown.</summary>
    public static string Text => LazyText.Value;

    /// <summary>Whether the acceptance recorded is older than this build's terms.</summary>
    public static bool IsAcceptanceDue(int acceptedVersion) => acceptedVersion < Version;

    /// <summary>
    /// The resource is read once, on first use of Text, and the result is cached for the process
    /// lifetime.
    /// </summary>
    private static readonly Lazy<string> LazyText = new(ReadText);

    private static string ReadText()
    {
        // A missing resource is a build fault, so it throws instead of returning empty terms.
        using var stream = typeof(TermsOfUse).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException(
                $"The terms ({ResourceName}) are not embedded in {typeof(TermsOfUse).Assembly.GetName().Name}.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
