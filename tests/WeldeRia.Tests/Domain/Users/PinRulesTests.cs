using WeldeRia.Domain.Users;

namespace WeldeRia.Tests.Domain.Users;

public class PinRulesTests
{
    // Job 2: a PIN is stored as a salted hash, and only the same PIN opens it again.
    [Fact]
    public void Sign_in_matches_only_the_PIN_that_was_hashed()
    {
        var salt = PinRules.NewSalt();
        var stored = PinRules.Hash("0427", salt);

        Assert.True(PinRules.Matches(stored, "0427", salt));
        Assert.False(PinRules.Matches(stored, "0428", salt));
        Assert.False(PinRules.Matches(stored, "0427", PinRules.NewSalt()));
    }

    [Theory]
    [InlineData("123", null, false, PinRules.WrongLengthError)]
    [InlineData("１２３４", null, false, PinRules.WrongLengthError)]
    [InlineData("1234", "1243", false, PinRules.MismatchError)]
    [InlineData("1234", "1234", true, PinRules.TakenError)]
    [InlineData("1234", null, false, null)]
    public void A_new_PIN_is_four_digits_repeated_and_nobody_elses(string pin, string? repeated, bool taken, string? error)
        => Assert.Equal(error, PinRules.Validate(pin, repeated, taken));

    [Fact]
    public void A_generated_PIN_avoids_taken_ones_and_gives_up_when_all_are()
    {
        var generated = PinRules.Generate(pin => string.CompareOrdinal(pin, "5000") < 0);

        Assert.True(PinRules.IsWellFormed(generated));
        Assert.True(string.CompareOrdinal(generated, "5000") >= 0);
        Assert.Null(PinRules.Generate(_ => true));
    }

    [Theory]
    [InlineData(4, 0)]
    [InlineData(5, 30)]
    [InlineData(6, 60)]
    [InlineData(10, 900)]
    [InlineData(40, 900)]
    public void Sign_in_waits_grow_after_five_misses_up_to_a_quarter_hour(int failures, int seconds)
        => Assert.Equal(TimeSpan.FromSeconds(seconds), SignInThrottle.WaitAfter(failures));
}
