namespace WeldeRia.Domain.Licensing;

/// <summary>
/// Decides, once per start, whether the notice of a running Pro promotion is owed.
/// </summary>
public static class PromotionNotice
{
    /// <summary>
    /// Names one run of a promotion, so its notice is shown once per run. Null when no promotion runs.
    /// </summary>
    public static string? Key(ProOffer offer)
        => offer.Promotion == ProPromotion.None
            ? null
            : $"{offer.Promotion}-{offer.LastDay:yyyy-MM-dd}";

    /// <summary>
    /// What this start does about the promotion's notice.
    /// </summary>
    /// <param name="active">The offer running now.</param>
    /// <param name="canBuyPro">Whether Pro can still be bought here.</param>
    /// <param name="seenKey">The key of the promotion whose notice was last recorded as seen.</param>
    /// <param name="promotionShownThisStart">Whether another notice already showed the promotion this start.</param>
    /// <param name="otherNoticeShownThisStart">Whether a notice unrelated to the promotion was shown this start.</param>
    public static PromotionNoticeStep Next(
        ProOffer active,
        bool canBuyPro,
        string? seenKey,
        bool promotionShownThisStart,
        bool otherNoticeShownThisStart)
    {
        var key = Key(active);

        // No promotion, Pro already bought, or this promotion's notice already seen.
        if (key is null || !canBuyPro || key == seenKey)
            return PromotionNoticeStep.Nothing;

        // The customer has already seen the promotion this start in another notice.
        if (promotionShownThisStart)
            return PromotionNoticeStep.RecordAsSeen;

        // Another notice already interrupted this start; the promotion waits for a later one.
        if (otherNoticeShownThisStart)
            return PromotionNoticeStep.Nothing;

        return PromotionNoticeStep.Show;
    }
}
