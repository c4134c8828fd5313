/*
 * Checks that ProOffer.At picks the promotion, price and discount percent for a local time: the
 * last minute of October is still MesDeLocura, November opens BlackFriday and December has no
 * promotion.
 */
using WeldeRia.Domain.Licensing;

namespace WeldeRia.Tests.Domain.Licensing;

public class ProOfferTests
{
    // Job 10: the price offered follows the promotion calendar, each last day included.
    [Theory]
    [InlineData("2026-10-31 23:59", ProPromotion.MesDeLocura, 15, 50)]
    [InlineData("2026-11-01 00:00", ProPromotion.BlackFriday, 20, 33)]
    [InlineData("2026-12-01 00:00", ProPromotion.None, 30, 0)]
    public void The_Pro_offer_follows_the_promotion_calendar(string localNow, ProPromotion promotion, int price, int percent)
    {
        // Against the full price of 30, a price of 15 is 50 % off and 20 is 33 % off.
        var offer = ProOffer.At(DateTime.Parse(localNow));

        Assert.Equal((promotion, (decimal)price, percent), (offer.Promotion, offer.Price, offer.DiscountPercent));
    }
}
