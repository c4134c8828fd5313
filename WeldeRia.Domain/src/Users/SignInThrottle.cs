namespace WeldeRia.Domain.Users;

/// <summary>
/// How long a package's password box has to go quiet after repeated misses. Five misses pass free;
/// after that the wait starts at half a minute and doubles with each miss, up to a quarter of an hour.
/// </summary>
public static class SignInThrottle
{
    public static readonly TimeSpan FirstWait = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan LongestWait = TimeSpan.FromMinutes(15);

    /// <summary>Free attempts at the start, so an honest typo never waits.</summary>
    public const int FreeAttempts = 5;

    /// <summary>The wait a source has earned after this many recorded failures.</summary>
    public static TimeSpan WaitAfter(int failures)
    {
        // Failures 0 to 4 never wait.
        if (failures < FreeAttempts) return TimeSpan.Zero;
        // The cap of 10 keeps Math.Pow small; the 15-minute ceiling is already reached at five
        // doublings, since 30 s × 32 = 16 min.
        int doublings = Math.Min(failures - FreeAttempts, 10);
        // 5 failures give 30 s, 6 give 1 min, 7 give 2 min, and 9 give 8 min.
        TimeSpan wait = FirstWait * Math.Pow(2, doublings);
        return wait > LongestWait ? LongestWait : wait;
    }

    /// <summary>The message that names the remaining time to the second.</summary>
    public static string DescribeWait(TimeSpan left)
    {
        // Rounds up so the box never reads 0:00 while time remains, and a negative remainder
        // counts as zero; 61.2 s reads "1:02".
        int seconds = (int)Math.Ceiling(Math.Max(0, left.TotalSeconds));
        return $"Demasiados intentos. Intenta de nuevo en {seconds / 60}:{seconds % 60:D2}";
    }
}
