using System.Text.RegularExpressions;

namespace WeldeRia.Domain.Updates;

/// <summary>
/// Where the release notes live, for a given release of the installed program.
/// </summary>
/// <remarks>
/// The release notes live on one page, with one heading per release, so
/// the link for a plain release number opens on that release. Any other
/// version opens the page as a whole.
/// </remarks>
public static partial class ReleaseNotesAddress
{
    /// <summary>
    /// The page address; a plain release number is appended as the fragment "#v" plus the version.
    /// </summary>
    private const string PageAddress = AppIdentity.ReleaseNotesUrl;

    /// <returns>The release notes page, opened on this release's heading when the version is a plain release number.</returns>
    public static string For(string? version) =>
        version is not null && ReleaseNumber().IsMatch(version)
            ? $"{PageAddress}#v{version}"
            : PageAddress;

    /// <summary>
    /// Exactly three dot-separated numbers, so "3.5.0" gets a fragment while "3.5.0-beta" or "3.5"
    /// opens the page as a whole.
    /// </summary>
    [GeneratedRegex(@"^[0-9]+\.[0-9]+\.[0-9]+\z", RegexOptions.CultureInvariant)]
    private static partial Regex ReleaseNumber();
}
