namespace WeldeRia.Domain.Updates;

/// <summary>
/// The one release the in-app "what's new" tour is written for.
/// </summary>
/// <remarks>
/// The tour stays due on this edition and any later release until the
/// tour for this edition has been seen.
/// </remarks>
public static class WhatsNewTour
{
    public const string Edition = "3.5.0";

    /// <returns>
    /// True when this edition or a later release is installed and the tour
    /// for this edition has not been seen. False when the installed version
    /// is not a parseable release number or is older than this edition.
    /// </returns>
    public static bool IsDue(string installedVersion, string seenEdition)
    {
        // An unparseable installed version, or one older than the edition, never shows the tour,
        // so an older build reading newer settings stays quiet.
        if (!TryParseRelease(installedVersion, out var installed)
            || !TryParseRelease(Edition, out var edition)
            || installed < edition)
        {
            return false;
        }

        // An empty or unparseable seen edition counts as not seen, so a first run on this edition
        // shows the tour.
        return !TryParseRelease(seenEdition, out var seen) || seen < edition;
    }

    /// <returns>
    /// Whether the text holds a release number: major, minor and patch
    /// only, with any suffix after '-' or '+' ignored.
    /// </returns>
    public static bool TryParseRelease(string? text, out Version version)
    {
        // Callers get 0.0.0 on every failure path, never an unassigned value.
        version = new Version(0, 0, 0);
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Only what comes before the first '-' or '+' is read, so "3.5.0-beta+7" parses as 3.5.0.
        var core = text.Trim().Split(['-', '+'])[0];
        var parts = core.Split('.');
        if (parts.Length != 3)
        {
            return false;
        }

        var numbers = new int[3];
        for (var i = 0; i < 3; i++)
        {
            // NumberStyles.None refuses signs, spaces and separators, so "+1" or " 2" fail; values
            // past int.MaxValue fail rather than overflow.
            if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out numbers[i]))
            {
                return false;
            }
        }

        version = new Version(numbers[0], numbers[1], numbers[2]);
        return true;
    }
}
