namespace WeldeRia.Domain.Text;

/// <summary>
/// Spanish grammar around a time of day, which the language builds around the hour.
/// </summary>
public static class SpanishTime
{
    /// <returns>
    /// The time with its article: "la" for one o'clock, as in "la 1:15 p. m.",
    /// and "las" for the rest, as in "las 2:30 p. m.".
    /// </returns>
    public static string WithArticle(string time)
    {
        ArgumentNullException.ThrowIfNull(time);

        // One o'clock may be written with or without a leading zero.
        var oneOClock = time.StartsWith("1:", StringComparison.Ordinal)
            || time.StartsWith("01:", StringComparison.Ordinal);

        return (oneOClock ? "la" : "las") + " " + time;
    }
}
