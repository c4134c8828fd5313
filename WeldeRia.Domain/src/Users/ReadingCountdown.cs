namespace WeldeRia.Domain.Users;

/// <summary>
/// How long a person is left reading a PIN they were just shown.
///
/// Derived from what is actually on the screen rather than set to a fixed number of seconds: the same
/// picture has to work for "Prueba 1" and for a sentence a manager typed, and a fixed countdown is
/// either cruel to one or pointless for the other.
/// </summary>
public static class ReadingCountdown
{
    /// <summary>A slow silent read of short UI text, with room for Spanish's longer labels.</summary>
    public const int WordsPerMinute = 175;

    /// <summary>
    /// The counter moves in visible whole steps rather than every second, so a person watches it
    /// rather than reading the number it changes.
    /// </summary>
    public const int StepSeconds = 5;

    /// <summary>Long enough for a four-digit number even with no other words on screen.</summary>
    public const int MinimumSeconds = StepSeconds * 2;

    /// <summary>
    /// Seconds to show for everything a person must read before this picture means anything.
    /// Every text passed in is counted the same way.
    /// </summary>
    public static int Seconds(params string[] texts)
    {
        // Null entries count as zero words. A null separator array splits on any whitespace.
        var words = texts.Sum(text => (text ?? string.Empty)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length);

        // For example, 12 words give 12 × 60 / 175 ≈ 4.1 seconds, rounded up to 5.
        var measured = (int)Math.Ceiling(words * 60.0 / WordsPerMinute);
        // Rounds up to the next multiple of StepSeconds: 5 stays 5 and 6 becomes 10.
        var rounded = (measured + StepSeconds - 1) / StepSeconds * StepSeconds;

        // No text at all still gives 10 seconds. 40 words give 14, then 15.
        return Math.Max(MinimumSeconds, rounded);
    }
}
