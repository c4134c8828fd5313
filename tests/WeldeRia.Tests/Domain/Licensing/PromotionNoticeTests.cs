using WeldeRia.Domain.Licensing;

namespace WeldeRia.Tests.Domain.Licensing;

public class PromotionNoticeTests
{
    [Theory]
    // No promotion runs after Black Friday.
    [InlineData("2026-12-15", true, null, false, false, PromotionNoticeStep.Nothing)]
    // Pro already bought.
    [InlineData("2026-10-10", false, null, false, false, PromotionNoticeStep.Nothing)]
    // This run's notice was already seen.
    [InlineData("2026-10-10", true, "MesDeLocura-2026-10-31", false, false, PromotionNoticeStep.Nothing)]
    // A different promotion's notice was seen: this one is owed.
    [InlineData("2026-11-10", true, "MesDeLocura-2026-10-31", false, false, PromotionNoticeStep.Show)]
    // The tour or a trial notice showed the promotion this start.
    [InlineData("2026-10-10", true, null, true, false, PromotionNoticeStep.RecordAsSeen)]
    // Another notice was shown: the promotion waits.
    [InlineData("2026-10-10", true, null, false, true, PromotionNoticeStep.Nothing)]
    public void Next_decides_the_notice(
        string today, bool canBuyPro, string? seenKey, bool promotionShown, bool otherShown, PromotionNoticeStep expected)
    {
        var offer = ProOffer.At(DateTime.Parse(today));

        Assert.Equal(expected, PromotionNotice.Next(offer, canBuyPro, seenKey, promotionShown, otherShown));
        Assert.Equal(offer.Promotion == ProPromotion.None, PromotionNotice.Key(offer) is null);
    }
}
