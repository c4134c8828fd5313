/*
 * Tests the other-currency rates: when the daily rate prompt is due, which typed rates are valid,
 * and how saving or a daily answer changes rates and their author. Each case uses a fixed today
 * and now.
 */
using WeldeRia.Domain.Currencies;

namespace WeldeRia.Tests.Domain.Currencies;

public class ExchangeRatesTests
{
    static readonly DateOnly Today = new(2026, 3, 10);
    static readonly DateTime Now = new(2026, 3, 10, 9, 0, 0, DateTimeKind.Utc);

    // Job 8: the daily rate prompt shows once a day to someone who may update the rates.
    [Theory]
    [InlineData(true, 1, null, true, true)]
    [InlineData(true, 1, "2026-03-09", true, true)]
    [InlineData(true, 1, "2026-03-10", true, false)]
    [InlineData(true, 0, null, true, false)]
    [InlineData(true, 1, null, false, false)]
    [InlineData(false, 1, null, true, false)]
    public void The_rate_prompt_is_due_once_a_day(bool enabled, int currencies, string? answeredOn, bool mayUpdate, bool due)
        => Assert.Equal(due, ExchangeRates.PromptIsDue(enabled, currencies,
            answeredOn is null ? null : DateOnly.Parse(answeredOn), Today, mayUpdate));

    /// <summary>
    /// Zero is not positive, seven decimals are too many, and 0.000123 passes with six.
    /// </summary>
    [Theory]
    [InlineData(null, OtherCurrenciesForm.EmptyRateError)]
    [InlineData(0.0, OtherCurrenciesForm.NotPositiveRateError)]
    [InlineData(0.1234567, OtherCurrenciesForm.TooManyDecimalsError)]
    [InlineData(0.000123, null)]
    public void A_rate_is_positive_with_up_to_six_decimals(double? rate, string? error)
        => Assert.Equal(error, OtherCurrenciesForm.RateError((decimal?)rate));

    [Fact]
    public void Saving_rates_moves_the_author_only_for_a_changed_value_and_skips_the_main_currency()
    {
        var yesterday = Now.AddDays(-1);
        OtherCurrencyRate[] current = [new(10, 36.5m, yesterday, 1), new(1, 40m, yesterday, 1)];

        // The main currency 5 is skipped. For currency 1, typed twice, the first value, 41, is
        // saved. The new currency 3 is added after the existing ones.
        var saved = OtherCurrenciesForm.Save(current, [(10, 36.5m), (1, 41m), (1, 42m), (5, 1m), (3, 7.8m)], 5, Now, 2);

        // The unchanged 36.5 keeps yesterday and author 1. Only changed or new rates take now and
        // author 2.
        Assert.Equal(
            [new(10, 36.5m, yesterday, 1), new(1, 41m, Now, 2), new OtherCurrencyRate(3, 7.8m, Now, 2)],
            saved);
    }

    [Fact]
    public void A_daily_answer_changes_only_the_rates_typed_validly()
    {
        OtherCurrencyRate[] current = [new(10, 36.5m, null, null), new(1, 40m, null, null)];

        // A valid 36.6 replaces currency 10's rate with now and author 2. The rejected −1 leaves
        // currency 1 exactly as it was.
        var answered = OtherCurrenciesForm.ApplyDailyAnswer(current, new Dictionary<int, decimal> { [10] = 36.6m, [1] = -1m }, Now, 2);

        Assert.Equal([new(10, 36.6m, Now, 2), current[1]], answered);
    }
}
