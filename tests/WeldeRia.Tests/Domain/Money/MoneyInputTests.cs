using System.Globalization;
using WeldeRia.Domain.Currencies;
using WeldeRia.Domain.Money;

namespace WeldeRia.Tests.Domain.Money;

public class MoneyInputTests
{
    // Job 8 and 46: a rate box types with six places, and each digit lands as the smallest unit.
    [Fact]
    public void Typing_into_a_rate_stacks_the_digit_as_its_smallest_unit()
    {
        var rate = new MoneyFormat(CultureInfo.InvariantCulture, ForeignMoney.RateDecimals);

        Assert.Equal(0.000365m, MoneyInput.TypeDigit(0.000036m, '5', rate));
        Assert.Equal(3.65m, MoneyInput.Backspace(36.5m, rate));
    }
}
